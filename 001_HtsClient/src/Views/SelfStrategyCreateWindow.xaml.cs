using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HtsClient.Models;
using HtsClient.Models.Strategy;
using HtsClient.ViewModels;

namespace HtsClient.Views;

/// <summary>
/// 자가전략 생성 창: 종목을 고르고 매수/손절/익절 슬롯을 입력한다.
/// 확인하면 DialogResult = true이고 CreatedStrategy에 새 전략이 담긴다.
/// </summary>
public partial class SelfStrategyCreateWindow : Window
{
    private StockItem? _stock;

    /// <summary>해외 시장 여부 (종목 검색 시장과 전략의 Market)</summary>
    public bool IsUSA { get; set; }

    public StrategyItem? CreatedStrategy { get; private set; }

    public ObservableCollection<PriceSlot> BuySlots { get; } = new();
    public ObservableCollection<PriceSlot> StopLossSlots { get; } = new();
    public ObservableCollection<PriceSlot> TakeProfitSlots { get; } = new();

    public SelfStrategyCreateWindow()
    {
        InitializeComponent();

        // 기본 슬롯: 매수 1차(시장가), 2차(지정가), 손절 1차, 익절 1차 — 메인 화면의 자가전략 생성과 같다.
        BuySlots.Add(new PriceSlot { Index = 1, IsMarket = true, PercentSign = -1 });
        BuySlots.Add(new PriceSlot { Index = 2, PercentSign = -1 });
        StopLossSlots.Add(new PriceSlot { Index = 1, PercentSign = -1 });
        TakeProfitSlots.Add(new PriceSlot { Index = 1, PercentSign = 1 });

        DataContext = this;
    }

    private void SearchStock_Click(object sender, RoutedEventArgs e)
    {
        var vm = new StockSearchViewModel(IsUSA ? MarketRegion.USA : MarketRegion.Korea);
        var win = new StockSearchWindow(vm) { Owner = this };
        if (win.ShowDialog() != true || vm.SelectedItem == null) return;
        _stock = vm.SelectedItem;
        StockText.Text = $"{_stock.Name} ({_stock.Code})";
    }

    private void AddSlot_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is not ObservableCollection<PriceSlot> slots) return;
        // New slots take the sign of the list they join: take-profit rises, buy and stop-loss fall.
        slots.Add(new PriceSlot { Index = slots.Count + 1, PercentSign = slots == TakeProfitSlots ? 1 : -1 });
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
        if (_stock == null)
        {
            AlertDialog.Show("종목을 선택하세요.", "자가전략 생성", AlertType.Warning);
            return;
        }

        var item = new StrategyItem
        {
            StockName = _stock.Name,
            StockCode = _stock.Code,
            Kind = "단기",
            Reason = string.Empty,
            Status = StrategyStatus.Pending,
            StrategyItemKind = StrategyKind.Self,
            ExpiryAt = DateTime.UtcNow.AddHours(6),
            Market = IsUSA ? MarketType.Overseas : MarketType.Domestic
        };
        foreach (var s in BuySlots) item.BuySlots.Add(s);
        foreach (var s in StopLossSlots) item.StopLossSlots.Add(s);
        foreach (var s in TakeProfitSlots) item.TakeProfitSlots.Add(s);

        CreatedStrategy = item;
        DialogResult = true;
    }
}
