/*
 * Code-behind for the workflow graph editor built on Nodify. On load it hooks mouse, drag-and-drop
 * and window-deactivation handlers and gives the EditorViewModel a callback that measures rendered
 * node sizes. On unload it removes every one of these and closes the operations menu, so the two
 * must stay paired. A right-button press captures the mouse for panning, and a release over empty
 * canvas opens the operations menu at the cursor. Toolbox drops create a node and prefab drops
 * paste a group, with the drop point mapped to canvas coordinates through the inverted viewport
 * transform.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using Nodify;
using Nodify.Events;
using Jalvivex.Workflows.UI.Core.ViewModels;
using Jalvivex.Workflows.UI.Core.ViewModels.ContextMenu;
using System.Windows.Threading;

namespace Jalvivex.Workflows.UI.Core.Controls;

public partial class WorkflowEditorControl : UserControl
{
    /// <summary>
    /// True while the right button is held for panning. It is cleared on button release and when
    /// the window loses activation.
    /// </summary>
    public static readonly DependencyProperty IsPanningProperty = DependencyProperty.Register(
        nameof(IsPanning), typeof(bool), typeof(WorkflowEditorControl), new PropertyMetadata(default(bool)));

    public bool IsPanning
    {
        get => (bool)GetValue(IsPanningProperty);
        set => SetValue(IsPanningProperty, value);
    }

    public WorkflowEditorControl()
    {
        InitializeComponent();
        // The flag is set on the type, so it applies to every NodifyEditor in the process, not
        // only this one.
        NodifyEditor.EnableDraggingContainersOptimizations = false;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Kept from load so unload detaches from the same window it subscribed to.
    /// </summary>
    private Window? _window;

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Editor.PreviewMouseRightButtonDown += Editor_PreviewMouseRightButtonDown;
        Editor.PreviewMouseRightButtonUp += Editor_PreviewMouseRightButtonUp;
        Editor.PreviewMouseLeftButtonDown += Editor_PreviewMouseLeftButtonDown;
        Editor.Drop += Editor_Drop;
        Editor.DragOver += Editor_DragOver;

        if (DataContext is EditorViewModel vm)
        {
            vm.RequestMeasureNodeSizes = MeasureNodeSizes;
            // Loaded can fire more than once in WPF, so removing the handler before adding it
            // keeps exactly one subscription.
            vm.FitToViewRequested -= OnFitToViewRequested;
            vm.FitToViewRequested += OnFitToViewRequested;
        }

        FitToView();

        _window = Window.GetWindow(this);
        if (_window is not null)
        {
            _window.Deactivated -= Window_Deactivated;
            _window.Deactivated += Window_Deactivated;
        }
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Editor.PreviewMouseRightButtonDown -= Editor_PreviewMouseRightButtonDown;
        Editor.PreviewMouseRightButtonUp -= Editor_PreviewMouseRightButtonUp;
        Editor.PreviewMouseLeftButtonDown -= Editor_PreviewMouseLeftButtonDown;
        Editor.Drop -= Editor_Drop;
        Editor.DragOver -= Editor_DragOver;

        if (DataContext is EditorViewModel vm)
        {
            // Clearing the callback stops the view model from measuring through a view that is no
            // longer loaded.
            vm.RequestMeasureNodeSizes = null;
            vm.FitToViewRequested -= OnFitToViewRequested;
        }

        if (_window is not null)
        {
            _window.Deactivated -= Window_Deactivated;
            _window = null;
        }

        CloseContextMenu();
    }

    private void OnFitToViewRequested(object? sender, EventArgs e)
    {
        FitToView();
    }
    
    private void FitToView()
    {
        // ContextIdle runs after layout and rendering, so ActualWidth and node sizes are
        // available. If the editor still has no size, nothing happens.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(() =>
        {
            if (DataContext is not EditorViewModel vm || Editor.ActualWidth <= 0 || Editor.ActualHeight <= 0)
            {
                return;
            }

            NodeViewModelBase? [] nodes = vm.Nodes.Where(x => x is not null).ToArray();
            if (nodes.Length == 0)
            {
                return;
            }

            Rect bounds = Rect.Empty;
            foreach (NodeViewModelBase node in nodes)
            {
                // Nodes that were never measured count as 200×100 so they still widen the bounds.
                double width = node.NodeWidth > 0 ? node.NodeWidth : 200;
                double height = node.NodeHeight > 0 ? node.NodeHeight : 100;
                bounds.Union(new Rect(node.Location, new Size(width, height)));
            }

            const double padding = 80; // adjust this to "zoom out a bit"

            // compute required zoom to fit the bounds + padding
            double boundsWidthWithPadding = bounds.Width + padding * 2;
            double boundsHeightWithPadding = bounds.Height + padding * 2;

            double zoomX = Editor.ActualWidth / boundsWidthWithPadding;
            double zoomY = Editor.ActualHeight / boundsHeightWithPadding;
            // Example: an editor of 1000×600 and bounds of 1840×440 pad to 2000×600. That gives
            // zoomX 0.5 and zoomY 1.0, so the zoom is 0.5. Small graphs are never enlarged past 1,
            // and the zoom never drops below MinViewportZoom.
            double zoom = Math.Min(1.0, Math.Min(zoomX, zoomY));

            zoom = Math.Max(zoom, Editor.MinViewportZoom);
            Editor.ViewportZoom = zoom;

            // This is the visible area in canvas units; at zoom 0.5 a 1000-pixel-wide editor shows
            // 2000 units.
            double viewportWidth = Editor.ActualWidth / zoom;
            double viewportHeight = Editor.ActualHeight / zoom;

            Point boundsCenter = new Point(
                bounds.X + bounds.Width / 2.0,
                bounds.Y + bounds.Height / 2.0);

            // ViewportLocation is the top-left corner of the visible canvas, so half the viewport
            // is subtracted from the bounds centre to centre the graph.
            Editor.ViewportLocation = new Point(
                boundsCenter.X - viewportWidth / 2.0,
                boundsCenter.Y - viewportHeight / 2.0);
        }));
    }

    private void Editor_DragOver(object sender, DragEventArgs e)
    {
        // Accept both toolbox operations and prefab files
        if (e.Data.GetDataPresent("ToolboxItem") || e.Data.GetDataPresent("PrefabItem"))
        {
            // Only the two recognised formats show a copy cursor. Anything else is refused.
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }

        e.Handled = true;
    }

    private void Editor_Drop(object sender, DragEventArgs e)
    {
        if (DataContext is not EditorViewModel vm)
            return;

        // Handle toolbox item drop
        if (e.Data.GetDataPresent("ToolboxItem"))
        {
            if (e.Data.GetData("ToolboxItem") is OperationInfoViewModel info)
            {
                // Creates a fresh instance of the toolbox template's runtime type, which needs a
                // public parameterless constructor. Its connections and task type are set up
                // before it is placed.
                var node = (NodeViewModelBase)Activator.CreateInstance(info.Operation.GetType())!;
                node.InitializeConnections();
                node.SetTaskType(info.Operation.TaskType, null);

                // Calculate drop position in canvas coordinates
                var dropPoint = e.GetPosition(Editor);
                // Inverse is null when the viewport transform cannot be inverted. The editor's own
                // mouse location is then used instead.
                var inverse = Editor.ViewportTransform.Inverse;
                if (inverse is not null)
                {
                    // Transform screen coords to canvas coords
                    var viewportPoint = inverse.Transform(dropPoint);
                    node.Location = viewportPoint;
                }
                else
                {
                    node.Location = Editor.MouseLocation;
                }

                vm.AddTask(node);

                e.Handled = true;
                return;
            }
        }

        // Handle prefab file drop
        if (e.Data.GetDataPresent("PrefabItem"))
        {
            // A prefab whose file no longer exists is ignored, and the drop is left unhandled.
            if (e.Data.GetData("PrefabItem") is PrefabItem prefabItem && File.Exists(prefabItem.FilePath))
            {
                // Set drop position so PasteSelectionAsGroup places nodes at the cursor
                var dropPoint = e.GetPosition(Editor);
                var inverse = Editor.ViewportTransform.Inverse;
                if (inverse is not null)
                {
                    vm.MousePosition = inverse.Transform(dropPoint);
                }
                else
                {
                    vm.MousePosition = Editor.MouseLocation;
                }

                string content = File.ReadAllText(prefabItem.FilePath);
                // A non-null result is error text. It is shown in a warning box, and the drop
                // still counts as handled.
                string? insertError = vm.PasteSelectionAsGroup(content, prefabItem.Name);
                if (insertError is not null)
                {
                    MessageBox.Show(
                        $"The prefab '{prefabItem.Name}' could not be inserted.\n\n" +
                        $"This usually means a required package or module (assembly) has not been loaded.\n\n" +
                        $"Details:\n{insertError}",
                        "Prefab Insert Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
                e.Handled = true;
            }
        }
    }

    private void Window_Deactivated(object? sender, EventArgs e)
    {
        // When the window loses activation, the right-button release may never arrive here.
        // Clearing the panning state and capture keeps the editor from staying stuck in pan mode.
        IsPanning = false;
        if (Editor.IsMouseCaptured)
        {
            Editor.ReleaseMouseCapture();
        }
        CloseContextMenu();
    }

    private void Editor_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is EditorViewModel viewModel)
        {
            // Clicks inside the open menu are left alone, and only clicks elsewhere close it.
            if (viewModel.OperationsMenu.IsVisible && !OperationsMenuView.IsMouseOver)
            {
                CloseContextMenu();
            }
        }
    }

    private void OpenOperationsMenu()
    {
        if (DataContext is EditorViewModel viewModel)
        {
            // The menu model gets the canvas-space position, while the view is placed by margin in
            // control pixels. Focusing the search box sends typing straight to it.
            viewModel.OperationsMenu.OpenAt(Editor.MouseLocation, null);
            var mouse = Mouse.GetPosition(Editor);
            OperationsMenuView.Margin = new Thickness(mouse.X, mouse.Y, 0, 0);
            OperationsMenuView.SearchText.Focus();
        }
    }

    private void Minimap_Zoom(object sender, ZoomEventArgs e)
    {
        Editor.ZoomAtPosition(e.Zoom, e.Location);
    }

    private void CloseContextMenu()
    {
        if (DataContext is EditorViewModel viewModel)
        {
            viewModel.OperationsMenu.Close();
        }
    }

    /// <summary>
    /// The preview event runs before the editor's own handling. Capturing the mouse makes sure the
    /// release arrives even if the pointer leaves the editor.
    /// </summary>
    private void Editor_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        IsPanning = true;
        Editor.CaptureMouse();
    }

    private void Editor_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        IsPanning = false;
        Editor.ReleaseMouseCapture();
        // A right click on the empty editor, not on a node, opens the task menu at the mouse.
        if (ItemsControl.ContainerFromElement(Editor, Editor.InputHitTest(e.GetPosition(Editor)) as DependencyObject) is null)
        {
            OpenOperationsMenu();
        }
    }

    /// <summary>
    /// As a preview event this reaches the control before the focused search box, so Escape closes
    /// the menu from anywhere inside it.
    /// </summary>
    private void WorkflowEditorControl_OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CloseContextMenu();
        }
    }

    /// <summary>
    /// Allows only one queued minimap refresh at a time. The queued work clears it in its finally
    /// block.
    /// </summary>
    private bool _isUpdatingMinimap = false;
    /// <summary>
    /// Throttles minimap refreshes to every fifth mouse move.
    /// </summary>
    private int _mouseMoveCounter = 0;

    private void UpdateMinimap()
    {
        // Skip the update entirely while the minimap is hidden — there is nothing it can render anyway.
        if (!Minimap.IsVisible) return;

        if (_isUpdatingMinimap) return;
        _isUpdatingMinimap = true;

        // Background priority defers the refresh until input and rendering work is done.
        Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // invoke private ItemsHost.ArrangeOverride() or MeasureOverride() via reflection
                    var canvasType = Minimap.GetType();
                    var hostProp = canvasType.GetProperty("ItemsHost", BindingFlags.Instance | BindingFlags.NonPublic);
                    // Returning inside try still runs the finally block, so the guard flag is
                    // reset on every early exit.
                    if (hostProp is null) return;

                    var hostType = hostProp.PropertyType;
                    var internalChildrenProp = hostType.GetProperty("InternalChildren",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    var arrangeMethod = hostType.GetMethod("ArrangeOverride",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    var measureMethod = hostType.GetMethod("MeasureOverride",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (internalChildrenProp is null)
                        return;

                    var host = hostProp.GetValue(Minimap);
                    if (host is null) return;

                    if (internalChildrenProp.GetValue(host) is IEnumerable children)
                    {
                        // Each child's Location is copied from its content's Location through
                        // runtime binding. A child lacking these members throws, and the finally
                        // block still clears the flag.
                        foreach (var child in children)
                        {
                            ((dynamic)child).Location = ((dynamic)child).Content.Location;
                        }

                        // The minimap's host is re-arranged and then re-measured at the minimap's
                        // desired size so the new locations take effect.
                        arrangeMethod?.Invoke(host, [Minimap.DesiredSize]);
                        measureMethod?.Invoke(host, [Minimap.DesiredSize]);
                    }
                }
                finally
                {
                    _isUpdatingMinimap = false;
                }
            },
            priority: DispatcherPriority.Background);
    }
    
    /// <summary>
    /// Copies each rendered node container's size into its view model for FitToView's bounds.
    /// Groups, items without a generated container and containers not yet laid out are skipped, so
    /// they keep their previous size.
    /// </summary>
    private void MeasureNodeSizes()
    {
        foreach (var item in Editor.Items)
        {
            if (item is not NodeViewModelBase node || item is NodeGroupViewModel)
            {
                continue;
            }

            if (Editor.ItemContainerGenerator.ContainerFromItem(item) is not FrameworkElement container)
            {
                continue;
            }

            if (container.ActualWidth <= 0 || container.ActualHeight <= 0)
            {
                continue;
            }

            node.NodeWidth = container.ActualWidth;
            node.NodeHeight = container.ActualHeight;
        }
    }

    private void Editor_OnMouseMove(object sender, MouseEventArgs e)
    {
        if (sender is NodifyEditor editor && DataContext is EditorViewModel vm)
        {
            // The view model tracks the cursor in canvas coordinates on every move, and paste and
            // menu placement rely on it.
            vm.MousePosition = editor.MouseLocation;
            _mouseMoveCounter++;
            if (_mouseMoveCounter >= 5)
            {
                _mouseMoveCounter = 0;
                UpdateMinimap();
            }
        }
    }
}
