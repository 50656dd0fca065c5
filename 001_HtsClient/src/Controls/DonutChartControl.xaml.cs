/*
 * Draws a ring chart from a collection of portfolio items, with one colored arc per item sized by
 * its share of the summed values, and shows the last item's percentage in the center. Changes to
 * ItemsSource, to the collection, to any item's properties, to the ring settings or to the canvas
 * size all lead to Render, which clears the canvas and rebuilds every arc. Render reads the
 * canvas's actual size, so nothing is drawn until layout gives it a non-zero width and height.
 * CenterLabel does not go through Render and writes its text block directly.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using HtsClient.Models.Chart;

namespace HtsClient.Controls;

public partial class DonutChartControl : UserControl
{
    public static readonly DependencyProperty ItemsSourceProperty =
        DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable<PortfolioDonutItem>), typeof(DonutChartControl),
            new PropertyMetadata(null, OnItemsSourceChanged));

    /// <summary>
    /// The default of 0.55 makes the hole's radius 55% of the outer radius, and any change triggers
    /// a full redraw.
    /// </summary>
    public static readonly DependencyProperty InnerRadiusRatioProperty =
        DependencyProperty.Register(nameof(InnerRadiusRatio), typeof(double), typeof(DonutChartControl),
            new PropertyMetadata(0.55, OnVisualPropertyChanged));

    /// <summary>
    /// The gap is measured in degrees and subtracted from each slice's sweep, not in pixels.
    /// </summary>
    public static readonly DependencyProperty SegmentGapProperty =
        DependencyProperty.Register(nameof(SegmentGap), typeof(double), typeof(DonutChartControl),
            new PropertyMetadata(2.0, OnVisualPropertyChanged));

    public static readonly DependencyProperty CenterLabelProperty =
        DependencyProperty.Register(nameof(CenterLabel), typeof(string), typeof(DonutChartControl),
            new PropertyMetadata(string.Empty, OnCenterLabelChanged));

    public IEnumerable<PortfolioDonutItem>? ItemsSource
    {
        get => (IEnumerable<PortfolioDonutItem>?)GetValue(ItemsSourceProperty);
        set => SetValue(ItemsSourceProperty, value);
    }

    /// <summary>
    /// Moves the subscriptions from the old source to the new one: collection notifications if the
    /// source raises them, and PropertyChanged on every item so that edits to existing items also
    /// redraw. Removing the old handlers first stops a replaced source from triggering further
    /// redraws.
    /// </summary>
    private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DonutChartControl ctrl)
            return;
        if (e.OldValue is INotifyCollectionChanged oldCollection)
            oldCollection.CollectionChanged -= ctrl.OnCollectionChanged;
        if (e.OldValue is IEnumerable<PortfolioDonutItem> oldList)
            foreach (var item in oldList)
                item.PropertyChanged -= ctrl.OnItemPropertyChanged;
        if (e.NewValue is INotifyCollectionChanged newCollection)
            newCollection.CollectionChanged += ctrl.OnCollectionChanged;
        if (e.NewValue is IEnumerable<PortfolioDonutItem> newList)
            foreach (var item in newList)
                item.PropertyChanged += ctrl.OnItemPropertyChanged;
        ctrl.Render();
    }

    /// <summary>
    /// Only the added and removed items gain or lose their handler, but the chart is still redrawn
    /// from the whole source.
    /// </summary>
    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems is not null)
            foreach (PortfolioDonutItem item in e.OldItems)
                item.PropertyChanged -= OnItemPropertyChanged;
        if (e.NewItems is not null)
            foreach (PortfolioDonutItem item in e.NewItems)
                item.PropertyChanged += OnItemPropertyChanged;
        Render();
    }

    /// <summary>
    /// Any property change on any item redraws the whole chart. A reset (Clear) lists no old
    /// items, so an item no longer in the source drops its handler here instead of redrawing.
    /// </summary>
    private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is PortfolioDonutItem item && ItemsSource?.Contains(item) != true)
        {
            item.PropertyChanged -= OnItemPropertyChanged;
            return;
        }
        Render();
    }

    public double InnerRadiusRatio
    {
        get => (double)GetValue(InnerRadiusRatioProperty);
        // Values outside the range are clamped, so 1.2 becomes 0.99 and the inner radius stays
        // below the outer one.
        set => SetValue(InnerRadiusRatioProperty, Math.Clamp(value, 0.0, 0.99));
    }

    public double SegmentGap
    {
        get => (double)GetValue(SegmentGapProperty);
        set => SetValue(SegmentGapProperty, value);
    }

    public string CenterLabel
    {
        get => (string)GetValue(CenterLabelProperty);
        set => SetValue(CenterLabelProperty, value);
    }

    private static void OnCenterLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DonutChartControl ctrl)
            ctrl.PART_CenterLabel.Text = e.NewValue as string ?? string.Empty;
    }

    private static void OnVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is DonutChartControl ctrl)
            ctrl.Render();
    }

    public DonutChartControl()
    {
        InitializeComponent();
    }

    private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e) => Render();

    private void Render()
    {
        // Because the canvas is cleared first, every early return below leaves an empty canvas
        // instead of stale arcs.
        PART_Canvas.Children.Clear();
        // ToList takes a snapshot, so the sum, the last-item lookup and the loop all see the same
        // items.
        var items = ItemsSource?.ToList();
        if (items is null || items.Count == 0)
        {
            PART_CenterPercent.Text = string.Empty;
            return;
        }

        double cw = PART_Canvas.ActualWidth;
        double ch = PART_Canvas.ActualHeight;
        // Before the first layout pass the size is zero, and the later SizeChanged event redraws
        // the chart.
        if (cw <= 0 || ch <= 0)
            return;

        double cx = cw / 2;
        double cy = ch / 2;
        // Keeps four pixels of margin inside the shorter side. For example, a 200 x 150 canvas
        // gives cx 100, cy 75, outerR 71 and, at ratio 0.55, innerR of about 39.05.
        double outerR = Math.Min(cx, cy) - 4;
        double innerR = outerR * InnerRadiusRatio;
        if (outerR <= 0)
            return;

        double total = items.Sum(x => x.Value);

        // 합계가 0 이하인 경우: 마지막 항목 색의 반투명 고리만 표시
        if (total <= 0)
        {
            PART_CenterPercent.Text = "-";
            var cashColor = items[items.Count - 1].Color;
            // The sweep is 359.9 rather than 360 because an arc whose start and end points
            // coincide is not drawn. The ring uses alpha 60 of the last item's color and has no
            // tooltip or hover effect.
            var cashSlice = new Path
            {
                Fill = new SolidColorBrush(Color.FromArgb(60, cashColor.R, cashColor.G, cashColor.B)),
                Stroke = Brushes.Transparent,
                StrokeThickness = 0,
                Data = CreateArcGeometry(cx, cy, outerR, innerR, -90, 359.9)
            };
            PART_Canvas.Children.Add(cashSlice);
            return;
        }

        // 중앙 % = 마지막 항목(미투자 현금) 비율
        int cashPct = (int)Math.Round(items[items.Count - 1].Value / total * 100);
        PART_CenterPercent.Text = $"{cashPct}%";

        // Screen y grows downward, so -90 degrees points straight up and increasing angles run
        // clockwise.
        double startAngle = -90;
        double gap = SegmentGap;

        foreach (var item in items)
        {
            // Each slice gives up gap degrees. With values 300 and 100 and a gap of 2, the first
            // slice sweeps 268 degrees from -90, and the next starts at -90 + 270 = 180 and sweeps
            // 88. An item whose share is no larger than the gap is skipped.
            double sweep = item.Value / total * 360.0 - gap;
            if (sweep <= 0)
                continue;

            var path = new Path
            {
                Fill = new SolidColorBrush(item.Color),
                Stroke = Brushes.Transparent,
                StrokeThickness = 0,
                Data = CreateArcGeometry(cx, cy, outerR, innerR, startAngle, sweep),
                ToolTip = BuildTooltip(item, total),
                Cursor = Cursors.Hand
            };
            AttachHoverEffect(path);
            PART_Canvas.Children.Add(path);
            startAngle += sweep + gap;
        }
    }

    private static PathGeometry CreateArcGeometry(double cx, double cy, double outerR, double innerR,
        double startDeg, double sweepDeg)
    {
        // ArcSegment has to be told to take the longer of its two possible arcs when the sweep
        // exceeds 180 degrees.
        bool large = sweepDeg > 180;
        var p1 = AngleToPoint(cx, cy, outerR, startDeg);
        var p2 = AngleToPoint(cx, cy, outerR, startDeg + sweepDeg);
        var p3 = AngleToPoint(cx, cy, innerR, startDeg + sweepDeg);
        var p4 = AngleToPoint(cx, cy, innerR, startDeg);

        // The outline runs along the outer arc clockwise from p1 to p2, in a straight line to p3,
        // and back along the inner arc counterclockwise to p4. IsClosed then adds the line from p4
        // to p1.
        var figure = new PathFigure { StartPoint = p1, IsClosed = true };
        figure.Segments.Add(new ArcSegment(p2, new Size(outerR, outerR), 0, large, SweepDirection.Clockwise, true));
        figure.Segments.Add(new LineSegment(p3, true));
        figure.Segments.Add(new ArcSegment(p4, new Size(innerR, innerR), 0, large, SweepDirection.Counterclockwise, true));

        return new PathGeometry(new[] { figure });
    }

    private static Point AngleToPoint(double cx, double cy, double r, double degrees)
    {
        // Converts degrees to radians. Because y grows downward, 0 degrees lies to the right and
        // 90 degrees lies straight down.
        double rad = degrees * Math.PI / 180.0;
        return new Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
    }

    private static void AttachHoverEffect(Path path)
    {
        // Dims the hovered slice to 75% opacity and restores full opacity when the pointer leaves.
        path.MouseEnter += (_, _) => path.Opacity = 0.75;
        path.MouseLeave += (_, _) => path.Opacity = 1.0;
    }

    private static ToolTip BuildTooltip(PortfolioDonutItem item, double total)
    {
        // A value of 100 out of a total of 400 reads "값: 100  (25.0%)", and N0 adds thousands
        // separators.
        double pct = total > 0 ? item.Value / total * 100.0 : 0;
        var panel = new StackPanel { Margin = new Thickness(4) };
        panel.Children.Add(new TextBlock
        {
            Text = item.Title ?? string.Empty,
            FontWeight = FontWeights.Bold,
            FontSize = 13
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"값: {item.Value:N0}  ({pct:F1}%)",
            FontSize = 12
        });
        return new ToolTip { Content = panel };
    }
}
