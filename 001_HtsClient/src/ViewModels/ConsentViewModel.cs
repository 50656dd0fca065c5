/*
 * Exposes two commands for a consent screen: agreeing runs the caller-supplied action, while
 * disagreeing shuts down the whole WPF application.
 */
using HtsClient.Helpers;
using System.Windows.Input;

namespace HtsClient.ViewModels
{
    public class ConsentViewModel : ObservableObject
    {
        public ICommand AgreeCommand { get; }
        public ICommand DisagreeCommand { get; }

        public ConsentViewModel(Action acceptAction)
        {
            AgreeCommand = new RelayCommand(_ => acceptAction());
            DisagreeCommand = new RelayCommand(_ => System.Windows.Application.Current.Shutdown());
        }
    }
}
