/*
 * Shows one of two fixed texts, the terms or the privacy notice, in a modal window: ShowTerms and
 * ShowPrivacy pass a TermsType to Open, the constructor picks the title and body from it, and Open
 * then blocks in ShowDialog until the window is closed.
 */
using System.Windows;

namespace HtsClient.Views;

/// <summary>이용약관 / 개인정보처리방침 창</summary>
public partial class TermsWindow : Window
{
    private const string TermsText =
        "제1조 (목적)\n이 약관은 회사가 제공하는 HTS 서비스(이하 \"서비스\")의 이용 조건과 절차, 회사와 이용자의 권리와 의무를 정합니다.\n\n" +
        "제2조 (서비스의 내용)\n서비스는 시세 조회, 주문 보조, 전략 알림 등 투자 판단을 돕는 기능을 제공합니다. 주문은 이용자가 연결한 증권사 계좌를 통해 이루어집니다.\n\n" +
        "제3조 (이용자의 책임)\n투자에 대한 최종 판단과 그 결과에 대한 책임은 이용자에게 있습니다. 이용자는 계정을 타인에게 양도하거나 공유할 수 없습니다.\n\n" +
        "제4조 (서비스의 변경 및 중단)\n회사는 점검, 장애 등 부득이한 사유가 있으면 서비스의 전부 또는 일부를 변경하거나 중단할 수 있습니다.\n\n" +
        "제5조 (면책)\n회사는 시세 지연, 통신 장애, 증권사 시스템 오류 등 회사의 책임이 없는 사유로 생긴 손해에 대하여 책임을 지지 않습니다.";

    private const string PrivacyText =
        "1. 수집 항목\n아이디, 비밀번호(암호화), 이름, 생년월일, 성별, 휴대폰 번호, 이메일, 본인인증 정보(CI/DI)\n\n" +
        "2. 수집 목적\n회원 식별과 가입 의사 확인, 아이디 찾기와 비밀번호 재설정, 서비스 공지 전달\n\n" +
        "3. 보유 기간\n회원 탈퇴 시까지 보관합니다. 관계 법령에 따라 보존이 필요한 경우 그 기간 동안 보관합니다.\n\n" +
        "4. 제3자 제공\n법령에 근거가 있는 경우를 제외하고 개인정보를 제3자에게 제공하지 않습니다.\n\n" +
        "5. 이용자의 권리\n이용자는 언제든지 자신의 개인정보를 조회하거나 수정할 수 있고, 삭제를 요청할 수 있습니다.";

    public TermsWindow(TermsType type)
    {
        InitializeComponent();
        // Any TermsType other than Terms takes the privacy title, and the same test on the next
        // line picks the matching body, so title and text always agree.
        Title = TitleText.Text = type == TermsType.Terms ? "이용약관" : "개인정보처리방침";
        BodyText.Text = type == TermsType.Terms ? TermsText : PrivacyText;
    }

    public static void ShowTerms() => Open(TermsType.Terms);

    public static void ShowPrivacy() => Open(TermsType.Privacy);

    private static void Open(TermsType type)
    {
        var window = new TermsWindow(type);
        // A visible main window becomes the owner, which keeps the dialog above it; with no main
        // window, or a hidden one, the dialog is centred on the screen instead.
        if (Application.Current?.MainWindow is { IsVisible: true } owner)
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowDialog();
    }
}
