using System.Windows;
using System.Windows.Input;

namespace HtsClient;

/// <summary>
/// 헤더와 현재 페이지(CurrentContent)를 보여 주는 메인 창. DataContext는 App이 넣는 MainViewModel.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    // WindowStyle=None이므로 헤더를 끌어 창을 옮긴다
    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
