/*
 * Groups order rows under one titled badge whose title and brushes are set only at initialization,
 * while the Items collection is fixed but reports its own row additions and removals.
 */
using System.Collections.ObjectModel;
using System.Windows.Media;
using HtsClient.Helpers;

namespace HtsClient.Models.Order
{
    public class OrderLevelGroup : ObservableObject
    {
        public string Title { get; init; } = string.Empty;
        public SolidColorBrush BadgeBackground { get; init; } =
            new SolidColorBrush(Colors.Gray);
        public SolidColorBrush BadgeForeground { get; init; } =
            new SolidColorBrush(Colors.White);

        public ObservableCollection<OrderLevelItem> Items { get; } = new();
    }
}
