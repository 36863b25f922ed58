// Stand-in for the Nodify node-editor controls (WPF), which the registry does not serve: only the
// types and members the editor (011) and the calculator (002) use. The editor is a plain list box
// that draws its items through its viewport (a zoom and a top-left location); it draws no
// connections and offers no dragging or connection gestures of its own.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Nodify.Events;

namespace Nodify
{
    public enum ConnectorPosition
    {
        Left,
        Top,
        Right,
        Bottom
    }

    /// <summary>A list of nodes; clicking selects them (Ctrl and Shift add to the selection).</summary>
    public class NodifyEditor : ListBox
    {
        public NodifyEditor()
        {
            SelectionMode = SelectionMode.Extended;
            // The items are drawn through the viewport, so the picture agrees with MouseLocation.
            var items = new FrameworkElementFactory(typeof(ItemsPresenter));
            items.SetValue(RenderTransformProperty, new TemplateBindingExtension(ViewportTransformProperty));
            var root = new FrameworkElementFactory(typeof(Border));
            root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            root.SetValue(ClipToBoundsProperty, true);
            root.AppendChild(items);
            Template = new ControlTemplate(typeof(NodifyEditor)) { VisualTree = root };
        }

        public static new readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register(
            nameof(SelectedItems), typeof(IList), typeof(NodifyEditor), new PropertyMetadata(null));

        /// <summary>A list the editor keeps in step with its selection.</summary>
        public new IList SelectedItems
        {
            get => (IList)GetValue(SelectedItemsProperty);
            set => SetValue(SelectedItemsProperty, value);
        }

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItems is not { } selected) return;
            foreach (var item in e.RemovedItems) selected.Remove(item);
            foreach (var item in e.AddedItems) if (!selected.Contains(item)) selected.Add(item);
        }

        public static bool EnableDraggingContainersOptimizations { get; set; } = true;

        public static readonly DependencyProperty ViewportZoomProperty = DependencyProperty.Register(
            nameof(ViewportZoom), typeof(double), typeof(NodifyEditor), new PropertyMetadata(1d, OnViewportChanged));

        public static readonly DependencyProperty MinViewportZoomProperty = DependencyProperty.Register(
            nameof(MinViewportZoom), typeof(double), typeof(NodifyEditor), new PropertyMetadata(0.1d));

        public static readonly DependencyProperty ViewportLocationProperty = DependencyProperty.Register(
            nameof(ViewportLocation), typeof(Point), typeof(NodifyEditor), new PropertyMetadata(default(Point), OnViewportChanged));

        public double ViewportZoom
        {
            get => (double)GetValue(ViewportZoomProperty);
            set => SetValue(ViewportZoomProperty, value);
        }

        public double MinViewportZoom
        {
            get => (double)GetValue(MinViewportZoomProperty);
            set => SetValue(MinViewportZoomProperty, value);
        }

        public Point ViewportLocation
        {
            get => (Point)GetValue(ViewportLocationProperty);
            set => SetValue(ViewportLocationProperty, value);
        }

        private static readonly DependencyPropertyKey ViewportTransformPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(ViewportTransform), typeof(Transform), typeof(NodifyEditor), new PropertyMetadata(Transform.Identity));

        public static readonly DependencyProperty ViewportTransformProperty = ViewportTransformPropertyKey.DependencyProperty;

        /// <summary>Maps canvas coordinates to editor pixels.</summary>
        public Transform ViewportTransform => (Transform)GetValue(ViewportTransformProperty);

        /// <summary>The mouse position in canvas coordinates.</summary>
        public Point MouseLocation { get; private set; }

        /// <summary>Zooms to the given factor, keeping the canvas point under the given location.</summary>
        public void ZoomAtPosition(double zoom, Point location)
        {
            var factor = Math.Max(zoom, MinViewportZoom) / ViewportZoom;
            ViewportLocation = location - (location - ViewportLocation) / factor;
            ViewportZoom *= factor;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            MouseLocation = ViewportTransform.Inverse?.Transform(e.GetPosition(this)) ?? e.GetPosition(this);
            base.OnMouseMove(e);
        }

        private static void OnViewportChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var editor = (NodifyEditor)d;
            var zoom = editor.ViewportZoom;
            editor.SetValue(ViewportTransformPropertyKey, new MatrixTransform(zoom, 0, 0, zoom, -editor.ViewportLocation.X * zoom, -editor.ViewportLocation.Y * zoom));
        }
    }

    public delegate void ZoomEventHandler(object sender, ZoomEventArgs e);

    /// <summary>An overview of the editor's items that asks the editor to zoom when the wheel turns over it.</summary>
    public class Minimap : ItemsControl
    {
        public event ZoomEventHandler Zoom;

        // The editor's viewport properties, without the editor's own change handling.
        public static readonly DependencyProperty ViewportLocationProperty =
            NodifyEditor.ViewportLocationProperty.AddOwner(typeof(Minimap), new PropertyMetadata(default(Point)));

        public static readonly DependencyProperty ViewportZoomProperty =
            NodifyEditor.ViewportZoomProperty.AddOwner(typeof(Minimap), new PropertyMetadata(1d));

        /// <summary>The shown editor's top-left canvas point, which stays in place when zooming.</summary>
        public Point ViewportLocation
        {
            get => (Point)GetValue(ViewportLocationProperty);
            set => SetValue(ViewportLocationProperty, value);
        }

        public double ViewportZoom
        {
            get => (double)GetValue(ViewportZoomProperty);
            set => SetValue(ViewportZoomProperty, value);
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            Zoom?.Invoke(this, new ZoomEventArgs(ViewportZoom * (e.Delta > 0 ? 1.1 : 1 / 1.1), ViewportLocation));
            e.Handled = true;
        }
    }
}

namespace Nodify.Events
{
    public class ZoomEventArgs(double zoom, Point location) : RoutedEventArgs
    {
        public double Zoom { get; } = zoom;

        public Point Location { get; } = location;
    }
}

namespace Nodify.Interactivity
{
    public class MouseGesture(MouseAction action) : System.Windows.Input.MouseGesture(action);

    /// <summary>Receives the mouse buttons pressed and released over its element.</summary>
    public class InputElementState<TElement> where TElement : UIElement
    {
        public InputElementState(TElement element)
        {
            Element = element;
            element.AddHandler(UIElement.MouseDownEvent, new MouseButtonEventHandler((_, e) => { if (!e.Handled || ProcessHandledEvents) OnMouseDown(e); }), true);
            element.AddHandler(UIElement.MouseUpEvent, new MouseButtonEventHandler((_, e) => { if (!e.Handled || ProcessHandledEvents) OnMouseUp(e); }), true);
        }

        public TElement Element { get; }

        /// <summary>Whether events another handler already handled still reach this one.</summary>
        public bool ProcessHandledEvents { get; set; }

        protected virtual void OnMouseDown(MouseButtonEventArgs e)
        {
        }

        protected virtual void OnMouseUp(MouseButtonEventArgs e)
        {
        }
    }
}
