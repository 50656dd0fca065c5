namespace HtsClient.ViewModels.Chart;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using SciChart.Charting.Model.ChartSeries;
using SciChart.Charting.Model.DataSeries;
using SciChart.Data.Model;
using HtsClient.Models.Chart;

/// <summary>
/// RSI(Relative Strength Index) 차트 ViewModel.
/// RSI는 0~100 범위이므로 SciChart의 자동 Y축 계산(AutoRange) 대신
/// YAxisVIsualRangeLimit/VIsualRange를 0~100으로 수동 설정하여
/// 실제 RSI 밴드(70/30)가 차트 영역 상단·하단에 표시되도록 한다.
/// </summary>
public class RsiPaneViewModel : BaseChartPaneViewModel
{
    /// <summary>
    /// Holds one RSI point per tick from index _period onward; the 70 and 30 series get a point at
    /// every X the RSI series gets, so the three always share X values.
    /// </summary>
    private readonly XyDataSeries<DateTime, double> _rsiSeries;
    private readonly XyDataSeries<DateTime, double> _overboughtSeries;
    private readonly XyDataSeries<DateTime, double> _oversoldSeries;

    private int _period = 14;

    /// <summary>Wilder 스무딩으로 사용하는 이전 평균이익/평균손실</summary>
    private double _prevAvgGain;
    private double _prevAvgLoss;
    /// <summary>마지막 봉 직전까지의 평균이익/평균손실 (마지막 봉을 다시 받을 때 여기서 재계산)</summary>
    private double _baseAvgGain;
    private double _baseAvgLoss;

    /// <summary>
    /// Own copy of the closes, so SetParams can recompute and live ticks can extend the history
    /// without the caller's list.
    /// </summary>
    private readonly List<StockPriceTickItem> _priceTicks = new();

    public RsiPaneViewModel(StockChartViewModel parentViewModel) : base(parentViewModel)
    {
        _rsiSeries       = new XyDataSeries<DateTime, double> { SeriesName = "RSI" };
        _overboughtSeries = new XyDataSeries<DateTime, double> { SeriesName = "70" };
        _oversoldSeries   = new XyDataSeries<DateTime, double> { SeriesName = "30" };

        ChartSeriesViewModels.Add(new LineRenderableSeriesViewModel
        {
            DataSeries      = _rsiSeries,
            Stroke          = Color.FromArgb(0xFF, 0xE0, 0x57, 0x57),
            StrokeThickness = 2
        });
        ChartSeriesViewModels.Add(new LineRenderableSeriesViewModel
        {
            DataSeries      = _overboughtSeries,
            Stroke          = Color.FromArgb(0x80, 0x99, 0x99, 0x99),
            StrokeThickness = 1
        });
        ChartSeriesViewModels.Add(new LineRenderableSeriesViewModel
        {
            DataSeries      = _oversoldSeries,
            Stroke          = Color.FromArgb(0x80, 0x99, 0x99, 0x99),
            StrokeThickness = 1
        });
    }

    /// <summary>
    /// Changing the period invalidates every average, so the whole series is rebuilt from the
    /// stored ticks instead of only the tail.
    /// </summary>
    public void SetParams(int period)
    {
        _period = period;
        if (_priceTicks.Count > 0)
            OnFullUpdateTicks(new List<StockPriceTickItem>(_priceTicks));
    }

    public void OnFullUpdateTicks(List<StockPriceTickItem> ticks)
    {
        _priceTicks.Clear();
        _priceTicks.AddRange(ticks);

        using (_rsiSeries.SuspendUpdates())
        using (_overboughtSeries.SuspendUpdates())
        using (_oversoldSeries.SuspendUpdates())
        {
            _rsiSeries.Clear(false);
            _overboughtSeries.Clear(false);
            _oversoldSeries.Clear(false);

            // The first RSI needs _period changes, which means _period + 1 closes; with a period
            // of 14, 15 ticks give one point and 14 give an empty series.
            if (ticks.Count <= _period) return;

            double sumGain = 0, sumLoss = 0;
            // The seed is a plain average of the first _period changes, and an unchanged close
            // adds to neither sum.
            for (int i = 1; i <= _period; i++)
            {
                double change = ticks[i].Close - ticks[i - 1].Close;
                if (change > 0) sumGain += change;
                else            sumLoss -= change;
            }

            // Wilder 스무딩 초기값
            _prevAvgGain = sumGain / _period;
            _prevAvgLoss = sumLoss / _period;

            // With no losses RS is set to 100, which gives 100 - 100/101, about 99.0, instead of
            // dividing by zero.
            double rs  = _prevAvgLoss == 0 ? 100.0 : _prevAvgGain / _prevAvgLoss;
            double rsi = 100.0 - (100.0 / (1.0 + rs));
            _rsiSeries.Append(ticks[_period].DateTime, rsi);
            _overboughtSeries.Append(ticks[_period].DateTime, 70);
            _oversoldSeries.Append(ticks[_period].DateTime, 30);

            // 이후 봉에 Wilder 스무딩 적용
            for (int i = _period + 1; i < ticks.Count; i++)
            {
                double change = ticks[i].Close - ticks[i - 1].Close;
                double gain   = change > 0 ?  change : 0;
                double loss   = change < 0 ? -change : 0;

                // Wilder smoothing keeps (period - 1)/period of the old average; with period 14,
                // an average of 1.0 and a gain of 2.8 this gives (13 + 2.8) / 14 ≈ 1.13.
                _baseAvgGain = _prevAvgGain;
                _baseAvgLoss = _prevAvgLoss;
                _prevAvgGain = (_prevAvgGain * (_period - 1) + gain) / _period;
                _prevAvgLoss = (_prevAvgLoss * (_period - 1) + loss) / _period;

                rs  = _prevAvgLoss == 0 ? 100.0 : _prevAvgGain / _prevAvgLoss;
                rsi = 100.0 - (100.0 / (1.0 + rs));

                _rsiSeries.Append(ticks[i].DateTime, rsi);
                _overboughtSeries.Append(ticks[i].DateTime, 70);
                _oversoldSeries.Append(ticks[i].DateTime, 30);
            }
        }

        // RSI 축을 0~100으로 고정 (Limit과 Current를 모두 설정)
        YAxisVIsualRangeLimit = new DoubleRange(0, 100);
        YAxisVIsualRange      = new DoubleRange(0, 100);
    }

    /// <summary>
    /// The base averages only move forward when a new bar is appended, so repeated updates to the
    /// last bar are each computed from the averages as they stood before that bar.
    /// </summary>
    public void OnPartialUpdateTicks(StockPriceTickItem tick)
    {
        // 같은 시각의 틱 찾기
        int idx = _priceTicks.FindIndex(t => t.DateTime == tick.DateTime);
        if (idx >= 0)
        {
            _priceTicks[idx].Close = tick.Close;
        }
        else
        {
            // A tick older than the last stored bar with no matching time is dropped, because
            // inserting it mid-history would break the running averages.
            if (_priceTicks.Count > 0 && tick.DateTime <= _priceTicks[_priceTicks.Count - 1].DateTime)
                return;
            _priceTicks.Add(new StockPriceTickItem { DateTime = tick.DateTime, Close = tick.Close });
            // 직전 봉이 확정되었으므로 그 봉까지의 평균이 새 봉의 기준이 된다
            _baseAvgGain = _prevAvgGain;
            _baseAvgLoss = _prevAvgLoss;
        }

        int i = _priceTicks.Count - 1;
        // The same ticks.Count <= _period rule as the full rebuild: below it there is no seeded
        // average to smooth from.
        if (i < _period) return; // 아직 RSI 계산 불가
        // The first RSI bar is the seed itself, so it is seeded exactly as the full load does it,
        // from the stored closes.
        if (i == _period)
        {
            OnFullUpdateTicks(new List<StockPriceTickItem>(_priceTicks));
            return;
        }

        double change = _priceTicks[i].Close - _priceTicks[i - 1].Close;
        double gain   = change > 0 ?  change : 0;
        double loss   = change < 0 ? -change : 0;

        double newGain = (_baseAvgGain * (_period - 1) + gain) / _period;
        double newLoss = (_baseAvgLoss * (_period - 1) + loss) / _period;

        double rs  = newLoss == 0 ? 100.0 : newGain / newLoss;
        double rsi = 100.0 - (100.0 / (1.0 + rs));

        var tickDateTime = tick.DateTime;
        using (_rsiSeries.SuspendUpdates())
        {
            // If the last RSI point has the same time as this tick, it is overwritten and the
            // base averages stay as they were, so a bar that keeps changing is not counted more
            // than once.
            if (_rsiSeries.Count > 0 && _rsiSeries.XValues[_rsiSeries.Count - 1] == tickDateTime)
            {
                _rsiSeries.Update(tickDateTime, rsi);
                _prevAvgGain = newGain;
                _prevAvgLoss = newLoss;
            }
            else if (_rsiSeries.Count == 0 || tickDateTime > _rsiSeries.XValues[_rsiSeries.Count - 1])
            {
                _rsiSeries.Append(tickDateTime, rsi);
                _overboughtSeries.Append(tickDateTime, 70);
                _oversoldSeries.Append(tickDateTime, 30);
                _prevAvgGain = newGain;
                _prevAvgLoss = newLoss;
            }
        }
    }

    /// <summary>
    /// Scrolling and zooming never rescale this pane, so the 70/30 bands always stay at the same
    /// height.
    /// </summary>
    public override void UpdateYRangeForXRange(DateRange xRange)
    {
        // RSI 축은 데이터와 무관하게 항상 0~100 고정
        YAxisVIsualRange = new DoubleRange(0, 100);
    }
}
