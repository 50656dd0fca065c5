/*
 * Shows a self-closing toast whose colours, glyph and default title come from a per-type table.
 * Loading the window starts the FadeIn storyboard and a 50 ms timer that shrinks a progress bar
 * across displaySeconds; when time runs out, or OnClose is triggered, the window fades out over
 * 250 ms, raises Dismissed and closes.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
 
namespace HtsClient.Views
{
    public partial class ToastNotificationWindow : Window
    {
        private readonly int _displaySeconds;
        private DispatcherTimer? _timer;
        private double _elapsed;

        // 타입별 색상/텍스트 구성
        private static readonly (Color accent, Color badge, Color icon, string iconGlyph, string label)[] _config =
        [
            (Color.FromRgb(37,  99,  235), Color.FromRgb(30, 58, 138),  Color.FromRgb(147, 197, 253), "i",  "알림"),
            (Color.FromRgb(34,  197,  94), Color.FromRgb(20, 83, 45),   Color.FromRgb(134, 239, 172), "✓",  "체결"),
            (Color.FromRgb(245, 158, 11),  Color.FromRgb(120, 53,  0),  Color.FromRgb(252, 211, 77),  "!",  "경고"),
            (Color.FromRgb(239,  68,  68), Color.FromRgb(127, 29, 29), Color.FromRgb(252, 165, 165), "!",  "손절"),
        ];
 
        /// <summary>NotificationService에 닫힘을 알리는 콜백</summary>
        public event Action? Dismissed;
 
        public ToastNotificationWindow(string title, string body, ToastType type, int displaySeconds = 5)
        {
            InitializeComponent();
 
            _displaySeconds = displaySeconds;
            // The table is indexed by the enum's integer value, so its four rows must stay in
            // ToastType order; a value outside 0 to 3 throws IndexOutOfRangeException.
            var cfg = _config[(int)type];
 
            // 악센트 바
            var accentBrush = new SolidColorBrush(cfg.accent);
            AccentBar.Background    = accentBrush;
            IconBadge.Background    = new SolidColorBrush(cfg.badge);
            IconText.Foreground     = new SolidColorBrush(cfg.icon);
            IconText.Text           = cfg.iconGlyph;
            // A blank or whitespace title falls back to the row's label text.
            TitleText.Text          = string.IsNullOrWhiteSpace(title) ? cfg.label : title;
            BodyText.Text           = body;
            ProgressBar.Background  = accentBrush;
 
            Loaded += OnLoaded;
        }
 
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // FadeIn 애니메이션
            var fadeIn = (Storyboard)Resources["FadeIn"];
            fadeIn.Begin(this);
 
            // 프로그레스 바 초기 너비 = 부모 너비
            var parentWidth = ((FrameworkElement)ProgressBar.Parent).ActualWidth;
            ProgressBar.Width = parentWidth;
 
            // 카운트다운 타이머
            _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _timer.Tick += OnTick;
            _timer.Start();
        }
 
        private void OnTick(object? sender, EventArgs e)
        {
            // Elapsed time counts ticks at the nominal 0.05 s rather than wall-clock time, so a
            // delayed timer lengthens the display; with displaySeconds 5 the bar is half width
            // after 50 ticks and the toast closes after about 100.
            _elapsed += 0.05;
            var ratio = 1.0 - (_elapsed / _displaySeconds);
 
            // With displaySeconds 0 the ratio becomes negative infinity and is clamped here, and
            // the window closes on the first tick.
            if (ratio < 0)
            {
                ratio = 0;
            }
 
            // The parent width is re-read on each tick so the bar tracks window resizing.
            var parentWidth = ((FrameworkElement)ProgressBar.Parent).ActualWidth;
 
            ProgressBar.Width = parentWidth * ratio;
 
            if (_elapsed >= _displaySeconds)
            {
                CloseWithFade();
            }
        }
 
        private void CloseWithFade()
        {
            _timer?.Stop();
 
            // FadeOut 후 닫기
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250));
            fadeOut.Completed += (_, _) => {
                // NotificationService is told before Close runs, while the window still exists.
                Dismissed?.Invoke();
                Close();
            };

            BeginAnimation(OpacityProperty, fadeOut);
        }
 
        private void OnClose(object sender, RoutedEventArgs e) => CloseWithFade();
    }
}
