// Stand-in for SciChart: the surface control a chart pane is shown on (SciChart.Charting.Visuals).
// It holds the series view models the view hands it; it draws nothing.
using System.Windows;
using System.Windows.Controls;
using SciChart.Charting.Model.ChartSeries;

namespace SciChart.Charting.Visuals
{
    public class SciChartSurface : Control
    {
        public static readonly DependencyProperty SeriesSourceProperty =
            DependencyProperty.Register(nameof(SeriesSource), typeof(IEnumerable<IRenderableSeriesViewModel>),
                typeof(SciChartSurface));

        /// <summary>The series of the pane shown on this surface.</summary>
        public IEnumerable<IRenderableSeriesViewModel>? SeriesSource
        {
            get => (IEnumerable<IRenderableSeriesViewModel>?)GetValue(SeriesSourceProperty);
            set => SetValue(SeriesSourceProperty, value);
        }
    }
}
