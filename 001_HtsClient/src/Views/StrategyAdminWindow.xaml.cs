using System.Windows;
using System.Windows.Controls;
using HtsClient.Models;
using HtsClient.Models.Strategy;
using HtsClient.Services;
using HtsClient.ViewModels;

namespace HtsClient.Views;

/// <summary>시스템 전략 관리 창 (시장별로 하나). StrategyAdminViewModel을 담는다.</summary>
public partial class StrategyAdminWindow : Window
{
    public StrategyAdminWindow(YuantaService yuantaService, StrategyDbService strategyDbService, MarketRegion market)
    {
        InitializeComponent();
        DataContext = new StrategyAdminViewModel(yuantaService, strategyDbService, market);
        Title = market == MarketRegion.USA ? "전략 관리 (해외)" : "전략 관리 (국내)";
    }

    // 가격 입력 완료 시 nn% → 실가격 변환
    private void SlotPrice_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb || tb.DataContext is not PriceSlot slot) return;
        if (DataContext is not StrategyAdminViewModel vm) return;
        // The typed text is pushed into the slot first, so the conversion reads the new entry.
        tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        vm.PercentConvertCommand.Execute(slot);
    }
}
