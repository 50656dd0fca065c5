/*
 * Code-behind for the login screen. It reads the view model from DataContext on each use and
 * copies each PasswordBox's text into it. On load it fills in the saved password and runs one
 * pending auto-login.
 */
using System.Windows;
using System.Windows.Controls;
using HtsClient.ViewModels;

namespace HtsClient.Views;

/// <summary>
/// 로그인 화면 (LoginViewModel). PasswordBox는 바인딩할 수 없어 입력값을 여기서 ViewModel로 넘긴다.
/// </summary>
public partial class LoginView : UserControl
{
    public LoginView()
    {
        InitializeComponent();
    }

    private LoginViewModel? Vm => DataContext as LoginViewModel;

    private void LoginView_Loaded(object sender, RoutedEventArgs e)
    {
        // Without a LoginViewModel as data context, no password is filled in and no auto-login
        // runs.
        if (Vm is not { } vm) return;

        // 저장된 비밀번호(자동 로그인)를 입력란에 채운다
        PasswordBox.Password = vm.Password;

        // 자동 로그인: 저장된 아이디/비밀번호로 한 번 로그인한다
        if (vm.PendingAutoLogin)
        {
            // The flag is cleared before the command runs, so a later Loaded event, for example
            // after the view is attached again, does not log in a second time.
            vm.PendingAutoLogin = false;
            if (vm.LoginCommand.CanExecute(null))
                vm.LoginCommand.Execute(null);
        }
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.Password = PasswordBox.Password;
    }

    private void BrokerPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.BrokerPassword = BrokerPasswordBox.Password;
    }

    private void BrokerCertificatePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.BrokerCertificatePassword = BrokerCertificatePasswordBox.Password;
    }

    private void AccountPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (Vm is { } vm) vm.AccountPassword = AccountPasswordBox.Password;
    }
}
