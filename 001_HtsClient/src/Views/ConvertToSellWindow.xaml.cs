using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HtsClient.Enums;
using HtsClient.Models.Strategy;

namespace HtsClient.Views;

/// <summary>
/// 매수완료된 실행 전략을 매도 전략으로 전환할 때 상단/하단 매도와 새 손절 슬롯을 입력받는 창.
/// 확인하면 DialogResult = true이고 세 목록이 채워진다.
/// </summary>
public partial class ConvertToSellWindow : Window
{
    private readonly StrategyExecution _exec;

    public string StockName => _exec.StockName;
    public string StockCode => _exec.StockCode;
    public double AvgBuyPrice => _exec.AvgBuyPrice;

    /// <summary>입력 중인 슬롯 (확인 시 ExecutionSlot으로 변환)</summary>
    public ObservableCollection<PriceSlot> SellUpInputs { get; } = new();
    public ObservableCollection<PriceSlot> SellDnInputs { get; } = new();
    public ObservableCollection<PriceSlot> StopLossInputs { get; } = new();

    public List<ExecutionSlot> SellUpSlots { get; private set; } = new();
    public List<ExecutionSlot> SellDnSlots { get; private set; } = new();
    public List<ExecutionSlot> NewStopLossSlots { get; private set; } = new();

    public ConvertToSellWindow(StrategyExecution exec)
    {
        _exec = exec;
        InitializeComponent();

        // 상단/하단 매도는 빈 3슬롯으로 시작한다 (자가전략 매도 전환과 같은 기본값).
        for (int i = 1; i <= 3; i++)
        {
            SellUpInputs.Add(new PriceSlot { Index = i, PercentSign = 1 });
            SellDnInputs.Add(new PriceSlot { Index = i, PercentSign = -1 });
        }
        // The engine clears the stop-loss slots on conversion, so the current ones are offered
        // here and kept unless the user removes them.
        foreach (var s in exec.StopLossSlots.Where(s => !s.IsOrderedOrFilled))
            StopLossInputs.Add(new PriceSlot
            {
                Index = StopLossInputs.Count + 1,
                IsMarket = s.ValueType == SplitValueType.Market,
                Price = s.Price,
                PercentSign = -1
            });

        DataContext = this;
    }

    private void AddSlot_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ObservableCollection<PriceSlot> slots) return;
        slots.Add(new PriceSlot { Index = slots.Count + 1 });
    }

    private void RemoveSlot_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.Tag is not ObservableCollection<PriceSlot> slots || fe.DataContext is not PriceSlot slot) return;
        slots.Remove(slot);
        for (int i = 0; i < slots.Count; i++)
            slots[i].Index = i + 1;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        // Enter triggers the default button without moving focus, so the focused box is pushed first.
        (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        // Only slots with a price or marked as market are passed on, as the main screen does when
        // it converts a self strategy.
        SellUpSlots = ToExecutionSlots(SellUpInputs, SplitType.SellUpSplit);
        SellDnSlots = ToExecutionSlots(SellDnInputs, SplitType.SellDnSplit);
        NewStopLossSlots = ToExecutionSlots(StopLossInputs, SplitType.Stop);
        DialogResult = true;
    }

    private static List<ExecutionSlot> ToExecutionSlots(IEnumerable<PriceSlot> slots, SplitType type) =>
        slots.Where(s => s.Price > 0 || s.IsMarket)
            .Select(s => ExecutionSlot.FromPriceSlot(s, type))
            .ToList();
}
