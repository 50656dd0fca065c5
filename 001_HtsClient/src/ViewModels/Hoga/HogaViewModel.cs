/*
 * Holds the order book for one screen: ask rows above bid rows, each padded to ten, plus a short
 * list of recent trades and a price summary, all as observable objects for data binding. Full
 * snapshots rebuild the rows. Partial updates either rebuild the rows or overwrite prices and
 * quantities in place. PushTrade adds single fills at the top. The IsOverseas flag is copied onto
 * every row when it changes and onto each row as it is added.
 */
using HtsClient.Helpers;
using HtsClient.Models.Chart;
using HtsClient.Models.Hoga;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace HtsClient.ViewModels.Hoga;

public class HogaViewModel : ObservableObject
{
    private bool _isOverseas;
    public bool IsOverseas
    {
        get => _isOverseas;
        set
        {
            // Returns early when the value is unchanged, so no notifications or row loops run.
            // IsDomestic is raised too because it is computed from this field.
            if (_isOverseas == value)
                return;

            _isOverseas = value;
            OnPropertyChanged(nameof(IsOverseas));
            OnPropertyChanged(nameof(IsDomestic));

            // 하위 모델들에도 상태 전파
            foreach (var row in AskRows)
                row.IsOverseas = value;
            foreach (var row in BidRows)
                row.IsOverseas = value;
            foreach (var row in Trades)
                row.IsOverseas = value;
        }
    }

    public bool IsDomestic => !_isOverseas;

    public ObservableCollection<AskBidRowModel> AskRows { get; } = new ObservableCollection<AskBidRowModel>();
    public ObservableCollection<AskBidRowModel> BidRows { get; } = new ObservableCollection<AskBidRowModel>();
    public ObservableCollection<TradeRowModel> Trades { get; } = new ObservableCollection<TradeRowModel>();

    public StockSummaryModel Summary { get; } = new StockSummaryModel();

    public HogaViewModel()
    {
    }

    /// <summary>
    /// Copies tick values straight into Summary. PreviousClose is only overwritten by a positive
    /// value, so a tick carrying zero keeps the last known close.
    /// </summary>
    public void UpdateStockPrice(StockPriceTickItem tick)
    {
        Summary.CurrentPrice = tick.Close;
        Summary.Compare = tick.Diff;
        Summary.Rate = tick.Rate;
        Summary.UpperLimit = tick.HighLimit;
        Summary.OpenPrice = tick.Open;
        Summary.HighPrice = tick.High;
        Summary.LowPrice = tick.Low;
        Summary.LowerLimit = tick.LowLimit;

        if (tick.PreviousClose > 0)
            Summary.PreviousClose = tick.PreviousClose;
    }

    /// <summary>
    /// Empties all rows and resets the live totals and time, but leaves the limits, open, high, low
    /// and previous close as they were.
    /// </summary>
    public void Clear()
    {
        AskRows.Clear();
        BidRows.Clear();
        Trades.Clear();
        Summary.CurrentPrice = 0;
        Summary.Compare = 0;
        Summary.Rate = 0;
        Summary.TotalAskQty = 0;
        Summary.TotalBidQty = 0;
        Summary.TotalAskChange = 0;
        Summary.TotalBidChange = 0;
        Summary.ServerTime = string.Empty;
    }

    public void UpdateFullHoga((List<AskBidRowModel> ask, List<AskBidRowModel> bid, List<TradeRowModel> trades, (double totalAsk, double totalBid, DateTime time) summary) hogaFullData)
    {
        AskRows.Clear();
        BidRows.Clear();
        Trades.Clear();

        // Reverse works in place, so the caller's lists come back reversed.
        hogaFullData.ask.Reverse();
        hogaFullData.bid.Reverse();

        // Ask (매도) 리스트를 순회하며 행을 추가
        foreach (var ask in hogaFullData.ask)
        {
            ask.IsOverseas = _isOverseas;
             AskRows.Add(ask);
        }


        // Ask가 10개 미만일 경우 빈 행 채우기 (위에서부터 추가)
        while (AskRows.Count < 10)
        {
            // Padding goes in at index 0 so the real asks stay at the bottom, next to the bids.
            // More than ten asks are kept without trimming.
            AskRows.Insert(0, new AskBidRowModel() { IsOverseas = _isOverseas });
        }

        // Bid (매수) 리스트를 순회하며 행을 추가
        foreach (var bid in hogaFullData.bid)
        {
            bid.IsOverseas = _isOverseas;
            BidRows.Add(bid);
        }

        // Bid가 10개 미만일 경우 빈 행 채우기 (아래에 추가)
        while (BidRows.Count < 10)
        {
            BidRows.Add(new AskBidRowModel() { IsOverseas = _isOverseas });
        }

        foreach (var trade in hogaFullData.trades)
        {
            trade.IsOverseas = _isOverseas;
            Trades.Add(trade);
            // Add appends, so once nine trades are held this removes the one just added. Of twelve
            // incoming trades, the first nine remain in their given order.
            if (Trades.Count > 9)
            {
                Trades.RemoveAt(Trades.Count() - 1);
            }
        }

        Summary.TotalAskQty = hogaFullData.summary.totalAsk;
        Summary.TotalBidQty = hogaFullData.summary.totalBid;
        // A snapshot carries no change totals, so they are reset.
        Summary.TotalAskChange = 0;
        Summary.TotalBidChange = 0;
        // HH gives a 24-hour clock, for example 14:05:09.
        Summary.ServerTime = hogaFullData.summary.time.ToString("HH:mm:ss");
    }

    public void UpdatePartialHoga((List<AskBidRowModel> ask, List<AskBidRowModel> bid, (double totalAsk, double totalBid, double totalAskChange, double totalBidChange, DateTime time) summary) hogaPartialData)
    {
        hogaPartialData.ask.Reverse();
        hogaPartialData.bid.Reverse();

        // When both lists are empty, only the summary is refreshed.
        if (hogaPartialData.ask.Count > 0 || hogaPartialData.bid.Count > 0)
        {
            // Rebuilds when the current rows cannot hold the update, for example after Clear has
            // left zero rows. Trades are not touched on this path.
            if (AskRows.Count < hogaPartialData.ask.Count || BidRows.Count < hogaPartialData.bid.Count)
            {
                AskRows.Clear();
                BidRows.Clear();
                foreach (var ask in hogaPartialData.ask)
                {
                    ask.IsOverseas = _isOverseas;
                    AskRows.Add(ask);
                }
                
                while (AskRows.Count < 10)
                {
                    AskRows.Insert(0, new AskBidRowModel() { IsOverseas = _isOverseas });
                }

                foreach (var bid in hogaPartialData.bid)
                {
                    bid.IsOverseas = _isOverseas;
                    BidRows.Add(bid);
                }
                while (BidRows.Count < 10)
                {
                    BidRows.Add(new AskBidRowModel() { IsOverseas = _isOverseas });
                }
            }
            else
            {
                // Ask updates align to the bottom: with 10 rows and 3 updates they land on indices
                // 7, 8 and 9. Values are copied onto the existing row objects instead of replacing
                // them.
                int askStartIndex = AskRows.Count - hogaPartialData.ask.Count;
                for (int i = 0; i < hogaPartialData.ask.Count; i++)
                {
                    AskRows[askStartIndex + i].Change = hogaPartialData.ask[i].Change;
                    AskRows[askStartIndex + i].Qty = hogaPartialData.ask[i].Qty;
                    AskRows[askStartIndex + i].Price = hogaPartialData.ask[i].Price;
                }
                // Bid updates align to the top, starting at index 0.
                for (int i = 0; i < hogaPartialData.bid.Count; i++)
                {
                    BidRows[i].Change = hogaPartialData.bid[i].Change;
                    BidRows[i].Qty = hogaPartialData.bid[i].Qty;
                    BidRows[i].Price = hogaPartialData.bid[i].Price;
                }
            }




        }

        Summary.TotalAskQty = hogaPartialData.summary.totalAsk;
        Summary.TotalBidQty = hogaPartialData.summary.totalBid;
        Summary.TotalAskChange = hogaPartialData.summary.totalAskChange;
        Summary.TotalBidChange = hogaPartialData.summary.totalBidChange;
        Summary.ServerTime = hogaPartialData.summary.time.ToString("HH:mm:ss");
    }

    public void PushTrade(double price, double quantity, bool isUp)
    {
        // The newest trade goes first, and the trim below drops the oldest one at the end, so a
        // full list of nine stays at nine.
        Trades.Insert(0, new TradeRowModel
        {
            Price = price,
            Quantity = quantity,
            IsUp = isUp,
            IsOverseas = _isOverseas
        });
        if (Trades.Count > 9)
        {
            Trades.RemoveAt(Trades.Count() - 1);
        }
    }
}
