/*
 * Code-behind for the account recovery window, which owns its view model. It reacts to the view
 * model's events by showing the verification web page, focusing the password box or closing. Web
 * messages and password input go back to the view model.
 */
using System.Windows;
using HtsClient.Globals;
using HtsClient.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace HtsClient.Views;

/// <summary>
/// 아이디 찾기 / 비밀번호 재설정 창 (FindAccountViewModel). 본인인증 페이지를 WebView2로 띄워
/// 결과 JSON을 CompleteVerification에 넘기고, PasswordBox 입력을 ViewModel에 전달한다.
/// </summary>
public partial class FindAccountWindow : Window
{
    private readonly FindAccountViewModel _vm = new();

    public FindAccountWindow()
    {
        InitializeComponent();
        DataContext = _vm;

        _vm.ShowWebViewRequested += ShowCertPage;
        _vm.PasswordFormRequested += () => PasswordBox.Focus();
        _vm.CloseRequested += Close;
    }

    private void ShowCertPage()
    {
        CertPanel.Visibility = Visibility.Visible;
        // Trailing slashes are trimmed from the base URL so that no double slash comes before
        // cert.
        CertWebView.Source = new Uri(ServerConfig.BaseUrl.TrimEnd('/') + "/cert");
    }

    private void CertWebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The panel is hidden before the message is handed on, whatever the message holds.
        CertPanel.Visibility = Visibility.Collapsed;
        _vm.CompleteVerification(e.TryGetWebMessageAsString());
    }

    private void CertCancel_Click(object sender, RoutedEventArgs e)
    {
        CertPanel.Visibility = Visibility.Collapsed;
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.SetPassword(PasswordBox.Password);
        // The password is stored first so that the check sees the new value.
        _vm.ValidatePassword();
    }

    private void PasswordConfirmBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.SetPasswordConfirm(PasswordConfirmBox.Password);
    }
}
