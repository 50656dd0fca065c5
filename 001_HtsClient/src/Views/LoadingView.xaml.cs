using System.Windows.Controls;

namespace HtsClient.Views;

/// <summary>로그인 후 데이터 로딩 화면 (LoadingViewModel)</summary>
public partial class LoadingView : UserControl
{
    public LoadingView()
    {
        InitializeComponent();
    }
}
