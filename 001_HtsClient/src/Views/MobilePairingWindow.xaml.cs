using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HtsClient.ViewModels;
using HtsClient.Services;

namespace HtsClient.Views;

public partial class MobilePairingWindow : Window
{
    public MobilePairingWindow(MobilePairingService pairingService)
    {
        InitializeComponent();
        DataContext = new MobilePairingViewModel(pairingService);
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With WindowStyle None this grid is the only drag handle; DragMove needs the left button
        // held.
        DragMove();
    }

    /// <summary>
    /// Only this button disposes the view model; closing the window any other way skips it.
    /// </summary>
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Dispose ViewModel to close pairing session
        if (DataContext is MobilePairingViewModel vm)
        {
            vm.Dispose();
        }
        
        Close();
    }
}
