using HtsClient.ViewModels;

namespace HtsClient.Tests.MainScreen;

/// <summary>
/// MainHtsViewModel cannot even be loaded without WPF (its CCI colour fields are PresentationCore
/// structs), and StrategyAdminViewModel's constructor, validation and publish touch
/// CollectionViewSource/MessageBox, so of the main screen only the watchlist row is reached here.
/// </summary>
public class WatchlistRowTests
{
    [Fact]
    public void Profit_and_loss_keeps_cents_on_overseas_rows_and_whole_won_on_domestic_rows()
    {
        // 현재가 수신 전(0)이라 손익 = -(매입가 × 수량)
        var us = new WatchlistDisplayItem { Code = "AAPL", BuyPrice = 1.25, BuyQty = 2 };
        Assert.Equal("-2.50", us.ProfitLossText);

        var kr = new WatchlistDisplayItem { Code = "005930", BuyPrice = 70_000, BuyQty = 3 };
        Assert.Equal("-210,000", kr.ProfitLossText);
    }
}
