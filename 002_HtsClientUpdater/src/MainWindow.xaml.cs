using System.Windows;
using System.Windows.Input;

namespace HtsClientUpdater;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pixel width of the fill at 100 percent; SetProgress scales it by done/total.
    /// </summary>
    private double ProgressBarWidth => 404;

    public MainWindow()
    {
        InitializeComponent();
    }

    public void SetVersionInfo(string appVersion, string updaterVersion)
    {
        VersionText.Text = $"앱 v{appVersion}  ·  업데이터 v{updaterVersion}";
    }

    public void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    public void SetProgress(string fileName, int done, int total)
    {
        // A zero or negative total gives ratio 0 instead of dividing by zero; done 3 of total 4
        // gives 0.75, so the fill is 303 wide.
        double ratio = total > 0 ? (double)done / total : 0;
        ProgressFill.Width = ProgressBarWidth * ratio;
        FileNameText.Text = fileName;
        CounterText.Text = total > 0 ? $"{done} / {total}" : "";
    }

    private void OnHeaderDrag(object sender, MouseButtonEventArgs e)
    {
        // DragMove runs only while the left button is held, so the header moves the window.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }
}
