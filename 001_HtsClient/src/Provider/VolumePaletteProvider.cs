/*
 * Colors each volume bar of a SciChart series by comparing its tick's Volume with the previous
 * tick's Volume in the shared list. Equal or higher gets UpBrush; lower gets DownBrush.
 */
using HtsClient.Models.Chart;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PaletteProviders;
using SciChart.Charting.Visuals.RenderableSeries;
using System.Collections.Generic;
using System.Windows.Media;

namespace HtsClient.Provider
{
    // 거래량 색칠
    public class VolumePaletteProvider : IFillPaletteProvider
    {
        private static readonly Brush UpBrush;
        private static readonly Brush DownBrush;

        private readonly List<StockPriceTickItem> _ticks;

        static VolumePaletteProvider()
        {
            UpBrush = new SolidColorBrush(Color.FromRgb(213, 25, 9));
            DownBrush = new SolidColorBrush(Color.FromRgb(17, 91, 203));
            // Frozen brushes are immutable, so the static instances can be shared across threads
            // and provider instances.
            UpBrush.Freeze();
            DownBrush.Freeze();
        }

        public VolumePaletteProvider(List<StockPriceTickItem> ticks)
        {
            _ticks = ticks;
        }

        private Brush GetBrush(int index)
        {
            // Index 0 and out-of-range indices fall back to UpBrush. For example, volumes 100 then
            // 80 give DownBrush at index 1.
            return index <= 0 || index >= _ticks.Count ? UpBrush : (_ticks[index].Volume >= _ticks[index - 1].Volume ? UpBrush : DownBrush);
        }

        public void OnBeginSeriesDraw(IRenderableSeries rSeries)
        { }

        public Brush OverrideFillBrush(IRenderableSeries rSeries, int index, IPointMetadata metadata)
        {
            return GetBrush(index);
        }
    }
}
