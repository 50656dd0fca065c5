// Stand-in for SciChart: the viewport manager a chart pane is given (SciChart.Charting.ViewportManagers).
// A viewport manager decides how a surface fits its axes when it redraws; this stand-in draws nothing,
// so there is nothing for it to decide.
namespace SciChart.Charting.ViewportManagers
{
    public interface IViewportManager
    {
    }

    public class DefaultViewportManager : IViewportManager
    {
    }
}
