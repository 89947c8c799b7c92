// Stand-in for the DevExpress WPF chart controls (not served here): the elements that
// Views/OutputConfigView.xaml names under the charts xmlns, as plain WPF elements that draw nothing.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/charts", "DevExpress.Xpf.Charts")]

namespace DevExpress.Xpf.Charts
{
    [ContentProperty(nameof(Diagram))]
    public class ChartControl : FrameworkElement
    {
        public XYDiagram2D Diagram { get; set; }
    }

    public class XYDiagram2D : FrameworkElement
    {
        public Pane DefaultPane { get; set; }
        public Collection<Pane> Panes { get; } = new Collection<Pane>();
        public AxisY2D AxisY { get; set; }
        public Collection<SecondaryAxisY2D> SecondaryAxesY { get; } = new Collection<SecondaryAxisY2D>();
    }

    public class Pane : FrameworkElement
    {
    }

    public class AxisY2D : FrameworkElement
    {
    }

    public class SecondaryAxisY2D : AxisY2D
    {
    }
}
