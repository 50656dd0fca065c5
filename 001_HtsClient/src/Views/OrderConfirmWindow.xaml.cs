using System.Windows;
using HtsClient.Enums;

namespace HtsClient.Views;

/// <summary>수동 주문(매수/매도/정정) 전송 전 확인 창</summary>
public partial class OrderConfirmWindow : Window
{
    /// <summary>확인 버튼으로 닫혔을 때만 true</summary>
    public bool Confirmed { get; private set; }

    public OrderConfirmWindow(OrderType orderType, string accountNumber, string stockCode, string stockName,
        double price, double volume, bool isMarketOrder, string route)
    {
        InitializeComponent();

        string kind = orderType switch
        {
            OrderType.Buy => "매수",
            OrderType.Sell => "매도",
            _ => "정정"
        };
        // A code with letters is a US ticker: prices keep their cents and show a dollar sign.
        bool isUS = stockCode.Any(char.IsLetter);
        string Money(double v) => isUS ? $"${v:#,0.00##}" : $"{v:#,0}원";

        HeaderText.Text = $"{kind} 주문을 전송하시겠습니까?";
        AccountText.Text = accountNumber;
        StockText.Text = $"{stockName} ({stockCode})";
        RouteText.Text = route;
        PriceText.Text = isMarketOrder ? "시장가" : Money(price);
        VolumeText.Text = $"{volume:#,0}주";
        AmountText.Text = isMarketOrder ? "-" : Money(price * volume);
        ConfirmButton.Content = kind;
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        Confirmed = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
