// Stand-in for the Fluent.Ribbon control library, which the registry does not serve: only the
// types and members the desktop host (012) uses. The ribbon is a tab control, a group box is a
// titled row of its items, and a button shows its Header as its content. There is no backstage,
// quick access toolbar, key tips or resizing of groups.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]

namespace Fluent
{
    public class Ribbon : TabControl;

    /// <summary>A tab whose groups stand side by side.</summary>
    [ContentProperty(nameof(Groups))]
    public class RibbonTabItem : TabItem
    {
        public RibbonTabItem()
        {
            Content = new ItemsControl { ItemsSource = Groups, ItemsPanel = RibbonGroupBox.Row };
        }

        public System.Collections.ObjectModel.ObservableCollection<RibbonGroupBox> Groups { get; } = [];
    }

    public class RibbonGroupBox : HeaderedItemsControl
    {
        internal static readonly ItemsPanelTemplate Row = CreateRow();

        static RibbonGroupBox()
        {
            ItemsPanelProperty.OverrideMetadata(typeof(RibbonGroupBox), new FrameworkPropertyMetadata(Row));
        }

        private static ItemsPanelTemplate CreateRow()
        {
            var row = new FrameworkElementFactory(typeof(StackPanel));
            row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            return new ItemsPanelTemplate(row);
        }

        /// <summary>Shows the items in a row inside a group box titled with the header.</summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            Template = (ControlTemplate)XamlReader.Parse(
                "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' TargetType='HeaderedItemsControl'>" +
                "<GroupBox Header='{TemplateBinding Header}' Margin='2'><ItemsPresenter /></GroupBox></ControlTemplate>");
        }
    }

    public class Button : System.Windows.Controls.Button
    {
        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register(
            nameof(Header), typeof(object), typeof(Button), new PropertyMetadata(null, (d, e) => ((Button)d).Content = e.NewValue));

        public object Header
        {
            get => GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }
    }
}
