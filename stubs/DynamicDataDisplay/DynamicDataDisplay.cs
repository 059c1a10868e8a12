// Stand-in for the DynamicDataDisplay chart library (not its code), compile-and-call only: the chart
// types the Line-Gene 9600 run window names. They keep what they are given and draw nothing.
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Research.DynamicDataDisplay.DataSources;

[assembly: XmlnsDefinition("http://research.microsoft.com/DynamicDataDisplay/1.0", "Microsoft.Research.DynamicDataDisplay")]

namespace Microsoft.Research.DynamicDataDisplay
{
    [ContentProperty("Children")]
    public class ChartPlotter : Control
    {
        public ObservableCollection<object> Children { get; } = new ObservableCollection<object>();

        public bool LegendVisible { get; set; }

        public LineGraph AddLineGraph(IPointDataSource dataSource, Color color)
        {
            var graph = new LineGraph { DataSource = dataSource, Color = color };
            Children.Add(graph);
            return graph;
        }
    }

    public class LineGraph : FrameworkElement
    {
        public IPointDataSource DataSource { get; set; }
        public Color Color { get; set; }
    }

    public class MarkerPointsGraph : FrameworkElement { }
}

namespace Microsoft.Research.DynamicDataDisplay.DataSources
{
    public interface IPointDataSource { }

    public class ObservableDataSource<T> : IPointDataSource
    {
        public ObservableCollection<T> Collection { get; } = new ObservableCollection<T>();

        public void AppendAsync(Dispatcher dispatcher, T item)
        {
            dispatcher.BeginInvoke(new Action(() => Collection.Add(item)));
        }
    }
}
