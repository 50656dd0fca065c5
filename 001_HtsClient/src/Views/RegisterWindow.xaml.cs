/*
 * Code-behind for the sign-up window. It subscribes to its own view model's events to show or hide
 * the verification page, close the window, or announce a finished registration or account
 * migration. It also passes password boxes and email changes back to the view model.
 */
using System.ComponentModel;
using System.Windows;
using HtsClient.Globals;
using HtsClient.ViewModels;
using Microsoft.Web.WebView2.Core;

namespace HtsClient.Views;

/// <summary>
/// 회원가입 창 (RegisterViewModel). 본인인증 페이지를 WebView2로 띄워 결과 JSON을 CompleteVerification에 넘기고,
/// PasswordBox 입력과 이메일 검사를 ViewModel에 전달한다.
/// </summary>
public partial class RegisterWindow : Window
{
    private readonly RegisterViewModel _vm = new();

    public RegisterWindow()
    {
        InitializeComponent();
        DataContext = _vm;

        _vm.ShowWebViewRequested += ShowCertPage;
        // The panel is hidden only when the view model raises VerificationCompleted, not when a
        // web message arrives.
        _vm.VerificationCompleted += () => CertPanel.Visibility = Visibility.Collapsed;
        _vm.CloseRequested += Close;
        _vm.RegisterCompleted += () =>
        {
            // The alert is modal, so the window closes only after the user dismisses it.
            AlertDialog.Show("회원가입이 완료되었습니다.\n가입한 아이디로 로그인해 주세요.", "회원가입", AlertType.Success);
            Close();
        };
        _vm.LegacyMigrateCompleted += boss =>
        {
            // The message takes Username from the event argument; the window then closes the same
            // way as after registration.
            AlertDialog.Show($"계정 이관이 완료되었습니다.\n아이디: {boss.Username}", "계정 이관", AlertType.Success);
            Close();
        };
        _vm.PropertyChanged += OnViewModelPropertyChanged;
    }

    private void ShowCertPage()
    {
        CertPanel.Visibility = Visibility.Visible;
        CertWebView.Source = new Uri(ServerConfig.BaseUrl.TrimEnd('/') + "/cert");
    }

    private void CertWebView_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        _vm.CompleteVerification(e.TryGetWebMessageAsString());
    }

    private void CertCancel_Click(object sender, RoutedEventArgs e)
    {
        CertPanel.Visibility = Visibility.Collapsed;
    }

    // 이메일 입력이 바뀌면 setter가 검사 상태를 지운 뒤에 다시 검사한다
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // InvokeAsync queues ValidateEmail on the dispatcher, so it runs after the setter that
        // raised this event has returned. Changes to other properties do not start email
        // validation.
        if (e.PropertyName is nameof(RegisterViewModel.EmailLocal)
            or nameof(RegisterViewModel.SelectedEmailDomain)
            or nameof(RegisterViewModel.EmailDomainCustom))
            Dispatcher.InvokeAsync(_vm.ValidateEmail);
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.SetPassword(PasswordBox.Password);
        _vm.ValidatePassword();
    }

    private void PasswordConfirmBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.SetPasswordConfirm(PasswordConfirmBox.Password);
    }

    private void LegacyPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _vm.SetLegacyPassword(LegacyPasswordBox.Password);
    }
}
