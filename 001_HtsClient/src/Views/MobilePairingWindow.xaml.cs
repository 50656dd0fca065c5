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
        Closed += (_, _) => (DataContext as MobilePairingViewModel)?.Dispose();
    }

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // With WindowStyle None this grid is the only drag handle; DragMove needs the left button
        // held.
        DragMove();
    }

    /// <summary>
    /// Disposes the view model at once; closing the window any other way disposes it on Closed.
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
