using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HtsClient.ViewModels;

namespace HtsClient.Views;

/// <summary>
/// 지표 파라미터 설정 창. 입력값은 MainHtsViewModel의 파라미터 프로퍼티에 바로 들어가고,
/// 적용 버튼이 해당 지표의 Apply 커맨드를 실행한다.
/// </summary>
public partial class IndicatorSettingsWindow : Window
{
    private readonly string _indicatorName;
    private readonly MainHtsViewModel _vm;

    /// <param name="indicatorName">"MA", "Bollinger", "SAR" 또는 OscillatorType 이름 (RSI, MACD, ...)</param>
    public IndicatorSettingsWindow(string indicatorName, MainHtsViewModel vm)
    {
        InitializeComponent();
        _indicatorName = indicatorName;
        _vm = vm;
        DataContext = vm;
        Title = $"{indicatorName} 설정";
        foreach (var panel in ParamPanels.Children.OfType<FrameworkElement>())
            panel.Visibility = panel.Tag as string == indicatorName ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // Enter triggers the default button without moving focus, so the focused box is pushed first.
        (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // The price-pane indicators have their own commands; every other name is an oscillator
        // type, which ApplyOscParamsCommand parses from the parameter.
        ICommand command = _indicatorName switch
        {
            "MA" => _vm.ApplySmaParamsCommand,
            "Bollinger" => _vm.ApplyBollingerParamsCommand,
            "SAR" => _vm.ApplySarParamsCommand,
            _ => _vm.ApplyOscParamsCommand
        };
        command.Execute(_indicatorName);
        Close();
    }
}
