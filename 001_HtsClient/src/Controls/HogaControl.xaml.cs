/*
 * Passes the price of a clicked row in the ask and bid lists to whatever command is bound to
 * PriceSelectedCommand.
 */
using System.Windows;
using System.Windows.Input;
using HtsClient.Models.Hoga;

namespace HtsClient.Controls;

public partial class HogaControl : System.Windows.Controls.UserControl
{
    public HogaControl() => InitializeComponent();

    public static readonly DependencyProperty PriceSelectedCommandProperty =
        DependencyProperty.Register(
            nameof(PriceSelectedCommand),
            typeof(ICommand),
            typeof(HogaControl));

    public ICommand? PriceSelectedCommand
    {
        get => (ICommand?)GetValue(PriceSelectedCommandProperty);
        set => SetValue(PriceSelectedCommandProperty, value);
    }

    /// <summary>
    /// Each Border's DataContext is the row item from the AskRows or BidRows template.
    /// </summary>
    private void PriceCell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe &&
            fe.DataContext is AskBidRowModel row)
        {
            // Nothing happens when no command is bound or CanExecute rejects the price, and the
            // click event is not marked handled either way.
            if (PriceSelectedCommand?.CanExecute(row.Price) == true)
                PriceSelectedCommand.Execute(row.Price);
        }
    }
}
