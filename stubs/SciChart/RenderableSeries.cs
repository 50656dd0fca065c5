// Stand-in for SciChart: the series view models a chart pane binds (SciChart.Charting.Model.ChartSeries), the
// renderable series and the fill palette provider. They hold their data series and style; nothing draws them.
using System.Windows.Media;
using SciChart.Charting.Model.DataSeries;
using SciChart.Charting.Visuals.PaletteProviders;

namespace SciChart.Charting.Visuals.RenderableSeries
{
    /// <summary>A series as drawn on a surface; handed to palette providers.</summary>
    public interface IRenderableSeries
    {
    }
}

namespace SciChart.Charting.Visuals.PaletteProviders
{
    using SciChart.Charting.Visuals.RenderableSeries;

    /// <summary>Chooses the fill of each point of a series as it is drawn.</summary>
    public interface IFillPaletteProvider
    {
        void OnBeginSeriesDraw(IRenderableSeries rSeries);

        Brush OverrideFillBrush(IRenderableSeries rSeries, int index, IPointMetadata metadata);
    }
}

namespace SciChart.Charting.Model.ChartSeries
{
    /// <summary>A series of a pane: its data and how it looks.</summary>
    public interface IRenderableSeriesViewModel
    {
    }

    public class LineRenderableSeriesViewModel : IRenderableSeriesViewModel
    {
        public IDataSeries? DataSeries { get; set; }
        public Color Stroke { get; set; }
        public int StrokeThickness { get; set; } = 1;
        public double[]? StrokeDashArray { get; set; }
        public bool IsVisible { get; set; } = true;
    }

    public class ColumnRenderableSeriesViewModel : IRenderableSeriesViewModel
    {
        public IDataSeries? DataSeries { get; set; }
        public Brush? Fill { get; set; }
        public Color Stroke { get; set; }
        public IFillPaletteProvider? PaletteProvider { get; set; }
    }

    /// <summary>A band between the two Y values of an XyyDataSeries.</summary>
    public class BandRenderableSeriesViewModel : IRenderableSeriesViewModel
    {
        public IDataSeries? DataSeries { get; set; }
        public Color? Fill { get; set; }
        public Color? FillY1 { get; set; }
        public Color Stroke { get; set; }
        public Color? StrokeY1 { get; set; }
    }

    public class CandlestickRenderableSeriesViewModel : IRenderableSeriesViewModel
    {
        public IDataSeries? DataSeries { get; set; }
        public Brush? FillUp { get; set; }
        public Color StrokeUp { get; set; }
        public Brush? FillDown { get; set; }
        public Color StrokeDown { get; set; }
    }
}
