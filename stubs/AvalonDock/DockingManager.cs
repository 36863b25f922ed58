// Stand-in for the AvalonDock docking library (Dirkster), which the registry does not serve: only
// the types and members the desktop host (012) uses. The docking manager shows its layout as plain
// nested panels: each panel stacks its children, each pane is a tab control of its visible
// anchorables or documents. Panes cannot be dragged, floated or auto-hidden. The layout serializer
// writes its own XML form of the tree and keeps each pane's content by its ContentId.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using AvalonDock.Layout;

[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock")]
[assembly: XmlnsDefinition("https://github.com/Dirkster99/AvalonDock", "AvalonDock.Layout")]

namespace AvalonDock
{
    public enum AnchorableShowStrategy
    {
        Most = 0,
        Left = 1,
        Right = 2,
        Top = 4,
        Bottom = 8
    }

    [ContentProperty(nameof(Layout))]
    public class DockingManager : ContentControl
    {
        private readonly List<ContentControl> _hosts = [];
        private LayoutRoot _layout;

        public LayoutRoot Layout
        {
            get => _layout;
            set
            {
                _layout = value;
                _layout.Manager = this;
                Refresh();
            }
        }

        /// <summary>Rebuilds the shown panels from the layout; content moves into the new tabs.</summary>
        internal void Refresh()
        {
            foreach (var host in _hosts)
                host.Content = null;
            _hosts.Clear();
            Content = _layout?.RootPanel == null ? null : Render(_layout.RootPanel);
        }

        private UIElement Render(LayoutElement element)
        {
            switch (element)
            {
                case LayoutPanel panel:
                    var grid = new Grid();
                    var horizontal = panel.Orientation == Orientation.Horizontal;
                    foreach (var child in panel.Children.Where(x => x.IsVisible).ToList())
                    {
                        var size = child is LayoutAnchorablePane pane ? (horizontal ? pane.DockWidth : pane.DockHeight) : new GridLength(1, GridUnitType.Star);
                        var view = Render(child);
                        if (horizontal)
                        {
                            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = size });
                            Grid.SetColumn(view, grid.ColumnDefinitions.Count - 1);
                        }
                        else
                        {
                            grid.RowDefinitions.Add(new RowDefinition { Height = size });
                            Grid.SetRow(view, grid.RowDefinitions.Count - 1);
                        }
                        grid.Children.Add(view);
                    }
                    return grid;
                case LayoutGroup group:
                    var tabs = new TabControl();
                    foreach (var content in group.ChildElements.OfType<LayoutContent>().Where(x => x.IsVisible).ToList())
                    {
                        var tab = new TabItem { Header = content.Title, Content = content.Content, IsSelected = content.IsActive };
                        _hosts.Add(tab);
                        tabs.Items.Add(tab);
                    }
                    return tabs;
                default:
                    return new ContentControl();
            }
        }
    }
}

namespace AvalonDock.Layout
{
    public abstract class LayoutElement
    {
        public LayoutElement Parent { get; internal set; }

        public LayoutRoot Root => this as LayoutRoot ?? Parent?.Root;

        public virtual bool IsVisible => true;

        internal virtual IEnumerable<LayoutElement> ChildElements => [];

        internal void Changed() => Root?.Manager?.Refresh();
    }

    /// <summary>A collection whose items know their parent and whose changes refresh the shown layout.</summary>
    public class LayoutCollection<T>(LayoutElement owner) : ObservableCollection<T> where T : LayoutElement
    {
        protected override void InsertItem(int index, T item)
        {
            item.Parent = owner;
            base.InsertItem(index, item);
            owner.Changed();
        }

        protected override void RemoveItem(int index)
        {
            this[index].Parent = null;
            base.RemoveItem(index);
            owner.Changed();
        }
    }

    public abstract class LayoutGroup : LayoutElement
    {
        public override bool IsVisible => ChildElements.Any(x => x.IsVisible);
    }

    [ContentProperty(nameof(RootPanel))]
    public class LayoutRoot : LayoutElement
    {
        private LayoutPanel _rootPanel;

        public LayoutRoot() => Hidden = new LayoutCollection<LayoutAnchorable>(this);

        internal DockingManager Manager { get; set; }

        public LayoutPanel RootPanel
        {
            get => _rootPanel;
            set
            {
                _rootPanel = value;
                _rootPanel.Parent = this;
                Changed();
            }
        }

        /// <summary>Anchorables that are hidden; they keep their place in no pane.</summary>
        public ObservableCollection<LayoutAnchorable> Hidden { get; }

        internal override IEnumerable<LayoutElement> ChildElements => _rootPanel == null ? Hidden : Hidden.Prepend<LayoutElement>(_rootPanel);
    }

    [ContentProperty(nameof(Children))]
    public class LayoutPanel : LayoutGroup
    {
        public LayoutPanel() => Children = new LayoutCollection<LayoutElement>(this);

        public Orientation Orientation { get; set; }

        public ObservableCollection<LayoutElement> Children { get; }

        internal override IEnumerable<LayoutElement> ChildElements => Children;
    }

    [ContentProperty(nameof(Children))]
    public class LayoutAnchorablePane : LayoutGroup
    {
        public LayoutAnchorablePane() => Children = new LayoutCollection<LayoutAnchorable>(this);

        public GridLength DockWidth { get; set; } = new(1, GridUnitType.Star);

        public GridLength DockHeight { get; set; } = new(1, GridUnitType.Star);

        public ObservableCollection<LayoutAnchorable> Children { get; }

        internal override IEnumerable<LayoutElement> ChildElements => Children;
    }

    [ContentProperty(nameof(Children))]
    public class LayoutDocumentPane : LayoutGroup
    {
        public LayoutDocumentPane() => Children = new LayoutCollection<LayoutContent>(this);

        public ObservableCollection<LayoutContent> Children { get; }

        internal override IEnumerable<LayoutElement> ChildElements => Children;

        /// <summary>An empty document pane still holds its place.</summary>
        public override bool IsVisible => true;
    }

    [ContentProperty(nameof(Content))]
    public abstract class LayoutContent : LayoutElement
    {
        private object _content;
        private bool _isActive;

        public string Title { get; set; }

        public string ContentId { get; set; }

        public object Content
        {
            get => _content;
            set { _content = value; Changed(); }
        }

        public bool IsActive
        {
            get => _isActive;
            set { _isActive = value; Changed(); }
        }
    }

    public class LayoutDocument : LayoutContent;

    public class LayoutAnchorable : LayoutContent
    {
        public bool CanHide { get; set; } = true;

        public bool CanMove { get; set; } = true;

        public bool CanAutoHide { get; set; } = true;

        /// <summary>Hidden anchorables sit in the root's hidden list, the pane they left is kept to show them again.</summary>
        public override bool IsVisible => Parent is not null and not LayoutRoot;

        internal LayoutAnchorablePane PreviousPane { get; set; }

        public void Hide()
        {
            if (!CanHide || Parent is not LayoutAnchorablePane pane)
                return;
            var root = Root;
            PreviousPane = pane;
            pane.Children.Remove(this);
            root.Hidden.Add(this);
        }

        /// <summary>Shows a hidden anchorable in the pane it left, or else in the first anchorable pane of the layout.</summary>
        public void Show()
        {
            if (Parent is not LayoutRoot root)
                return;
            var pane = PreviousPane?.Root == root ? PreviousPane : root.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
            if (pane == null)
                return;
            root.Hidden.Remove(this);
            pane.Children.Add(this);
        }

        /// <summary>Docks the anchorable into the first anchorable pane, or a new pane beside the root panel's content.</summary>
        public void AddToLayout(DockingManager manager, AnchorableShowStrategy strategy)
        {
            var root = manager.Layout;
            var pane = root.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();
            if (pane == null)
            {
                pane = new LayoutAnchorablePane();
                root.RootPanel ??= new LayoutPanel();
                root.RootPanel.Children.Add(pane);
            }
            pane.Children.Add(this);
        }
    }

    public static class LayoutElementExtensions
    {
        /// <summary>Every element below the given one, depth first.</summary>
        public static IEnumerable<LayoutElement> Descendents(this LayoutElement element)
        {
            foreach (var child in element.ChildElements)
            {
                yield return child;
                foreach (var descendent in child.Descendents())
                    yield return descendent;
            }
        }
    }
}
