/*
 * Code-behind for the main docking window: it restores and saves the AvalonDock layout as XML
 * under the local application data folder, and makes sure the workflow context, workflow hosting
 * and AI assistant panes exist after every load. Loading runs once the window has loaded, and
 * saving runs when the window closes. The four output list boxes auto-scroll to the bottom
 * whenever their item collections change, using ScrollViewers found lazily in their visual trees.
 * Update notifications are routed to the bound UpdateCoordinator. A reset command overwrites or
 * deletes the layout file and then restarts the process.
 */
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using AvalonDock;
using AvalonDock.Layout;
using AvalonDock.Serializer.Xml;
using Forms = System.Windows.Forms;
using System.Windows.Controls;
using Jalvivex.Workflows;

namespace Jalvivex.Workflows.UI.Host;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using Jalvivex.Workflows.UI.Host.Updates;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>
    /// ContentIds used to find panes in the layout tree; they must match the ContentIds saved in
    /// layout.xml and the string Tags that TogglePane_Click reads from its buttons.
    /// </summary>
    private const string WorkflowContextContentId = "ID_WorkflowContext";
    private const string WorkflowHostContentId = "ID_WorkflowHost";
    private const string AiAssistantContentId = "ID_AiAssistant";
    /// <summary>
    /// ScrollViewers taken from the templates of the output boxes; each stays null until that box
    /// has generated its visual children.
    /// </summary>
    private ScrollViewer? _debugOutputBoxScrollViewer;
    private ScrollViewer? _errorOutputBoxScrollViewer;
    private ScrollViewer? _eventsBoxScrollViewer;
    private ScrollViewer? _generalOutputBoxScrollViewer;
    /// <summary>
    /// Set only once all four viewers are found; after that UpdateScrollViewers returns at once.
    /// </summary>
    private bool _scrollViewersCached;

    /// <summary>
    /// Bindable from XAML; with no value set it is null, and the click handlers then do nothing.
    /// </summary>
    public static readonly DependencyProperty UpdateCoordinatorProperty =
        DependencyProperty.Register(nameof(UpdateCoordinator), typeof(UpdateCoordinator), typeof(MainWindow), new PropertyMetadata(null));

    public UpdateCoordinator UpdateCoordinator
    {
        get => (UpdateCoordinator)GetValue(UpdateCoordinatorProperty);
        set => SetValue(UpdateCoordinatorProperty, value);
    }

    /// <summary>
    /// The button sits in a notification template, so the notification is read from the sender's
    /// DataContext rather than passed in.
    /// </summary>
    private void UpdateNotificationAction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is UpdateNotification notification)
        {
            UpdateCoordinator?.Invoke(notification);
        }
    }

    /// <summary>
    /// Same lookup as the action handler, but asks the coordinator to remove the notification.
    /// </summary>
    private void UpdateNotificationDismiss_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element && element.DataContext is UpdateNotification notification)
        {
            UpdateCoordinator?.Dismiss(notification);
        }
    }

    //Layout filse save under /[User]/AppData/Local/ultimate jalveNor/JALVIVEX Workflows directory
    private readonly string _layoutXml = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ultimate jalveNor",
        "JALVIVEX Workflows",
        "layout.xml"
    );

    public MainWindow()
    {
        InitializeComponent();

        // Echoes the full command line, arguments included, to the console.
        Console.WriteLine(Environment.CommandLine);

        // Layout loading waits for Loaded because the DockingManager and the window handle used
        // for the title bar must exist first.
        Loaded += MainWindow_OnLoaded;

        ((INotifyCollectionChanged)DebugOutputBox.Items.SourceCollection).CollectionChanged += DebugOutput_CollectionChanged;
        ((INotifyCollectionChanged)ErrorOutputBox.Items.SourceCollection).CollectionChanged += ErrorOutput_CollectionChanged;
        ((INotifyCollectionChanged)GeneralOutputBox.Items.SourceCollection).CollectionChanged += GeneralOutput_CollectionChanged;
        ((INotifyCollectionChanged)EventsOutputBox.Items.SourceCollection).CollectionChanged += Events_CollectionChanged;
    }


    private void Events_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Retries the viewer lookup because a collection can change before the box has built its
        // template; if no viewer is found yet, the scroll is skipped.
        UpdateScrollViewers();
        _eventsBoxScrollViewer?.ScrollToBottom();
    }

    private void DebugOutput_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateScrollViewers();
        _debugOutputBoxScrollViewer?.ScrollToBottom();
    }

    private void ErrorOutput_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateScrollViewers();
        _errorOutputBoxScrollViewer?.ScrollToBottom();
    }

    private void GeneralOutput_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        UpdateScrollViewers();
        _generalOutputBoxScrollViewer?.ScrollToBottom();
    }

    private void MainWindow_OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        SaveLayout();
    }

    private void SaveLayout()
    {
        // The directory part of the layout path is never null here, because the path is built from
        // fixed folder names.
        string layoutDir = Path.GetDirectoryName(_layoutXml)!;
        if (!Directory.Exists(layoutDir))
        {
            Directory.CreateDirectory(layoutDir);
        }

        // The StreamWriter overwrites any earlier layout.xml, and the file is closed at the end of
        // the method.
        XmlLayoutSerializer serializer = new(DockingManager);
        using StreamWriter writer = new(_layoutXml);
        serializer.Serialize(writer);
    }

    private void MainWindow_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Called on the UI thread, so Invoke runs LoadLayout at once, before the title bar color,
        // the maximized state and the scroll viewer lookup.
        DockingManager.Dispatcher.Invoke(LoadLayout);
        SetTitleBarColor();
        WindowState = WindowState.Maximized;
        UpdateScrollViewers();
    }

    private void UpdateScrollViewers()
    {
        // Skips the visual tree walk on every later collection change once all four viewers are
        // cached.
        if (_scrollViewersCached)
        {
            return;
        }

        try
        {
            // Debug output scroll viewer
            if (_debugOutputBoxScrollViewer == null && VisualTreeHelper.GetChildrenCount(DebugOutputBox) > 0)
            {
                // Assumes the ListBox template's first child is a Border whose first child is the
                // ScrollViewer; if the cast fails, the exception is swallowed by the catch below
                // and the field stays null.
                Border? debugBorderChild = VisualTreeHelper.GetChild(DebugOutputBox, 0) as Border;
                _debugOutputBoxScrollViewer = VisualTreeHelper.GetChild(debugBorderChild!, 0) as ScrollViewer;
            }

            // Error output scroll viewer
            if (_errorOutputBoxScrollViewer == null && VisualTreeHelper.GetChildrenCount(ErrorOutputBox) > 0)
            {
                Border? errorBorderChild = VisualTreeHelper.GetChild(ErrorOutputBox, 0) as Border;
                _errorOutputBoxScrollViewer = VisualTreeHelper.GetChild(errorBorderChild!, 0) as ScrollViewer;
            }

            // General output scroll viewer
            if (_generalOutputBoxScrollViewer == null && VisualTreeHelper.GetChildrenCount(GeneralOutputBox) > 0)
            {
                Border? generalBorderChild = VisualTreeHelper.GetChild(GeneralOutputBox, 0) as Border;
                _generalOutputBoxScrollViewer = VisualTreeHelper.GetChild(generalBorderChild!, 0) as ScrollViewer;
            }
            // Events output scroll viewer
            if (_eventsBoxScrollViewer == null && VisualTreeHelper.GetChildrenCount(EventsOutputBox) > 0)
            {
                Border? eventsBorderChild = VisualTreeHelper.GetChild(EventsOutputBox, 0) as Border;
                _eventsBoxScrollViewer = VisualTreeHelper.GetChild(eventsBorderChild!, 0) as ScrollViewer;
            }

            // Mark scrollviewers cached only when all required viewers are found to avoid permanent null caching
            if (_debugOutputBoxScrollViewer is not null
                && _errorOutputBoxScrollViewer is not null
                && _generalOutputBoxScrollViewer is not null
                && _eventsBoxScrollViewer is not null)
            {
                _scrollViewersCached = true;
            }
        }
        catch
        {
            //ignored
        }
    }

    // Win11 titlebar color instead of menu bg color
    private void SetTitleBarColor()
    {
        // The handle is valid only after the window has been shown, which holds in both callers,
        // Loaded and StateChanged.
        var hwnd = new WindowInteropHelper(this).Handle;

        // DWMWA_USE_IMMERSIVE_DARK_MODE; 19, < win11, 20 >= win11
        var res = Core.NativeMethods.DwmApi.DwmSetWindowAttribute(hwnd, 19, [1], 4); 
        if (res != 0)
            Core.NativeMethods.DwmApi.DwmSetWindowAttribute(hwnd, 20, [1], 4); 

        // Widens the window by one and narrows it back with a forced layout pass in between, so
        // the frame is redrawn and the final size stays the same.
        Width += 1;
        UpdateLayout();
        Width -= 1;
    }

    private void LoadLayout()
    {
        try
        {
            // A missing file still runs the finally block, so a first start gets the default XAML
            // layout plus the ensured panes.
            if (!File.Exists(_layoutXml))
            {
                return;
            }

            XmlLayoutSerializer serializer = new(DockingManager);
            using StreamReader reader = new(_layoutXml);

            // A corrupt or incompatible file is ignored and leaves whatever layout the
            // deserializer had produced so far.
            serializer.Deserialize(reader);
        }
        catch (Exception)
        {
            //ignored
        }
        finally
        {
            // Runs in finally so the three panes are checked after every load path: missing file,
            // success, or exception.
            EnsureWorkflowContextPane();
            EnsurePane(WorkflowHostContentId, "Workflow Hosting", () => new Core.Controls.WorkflowHostView(), "WorkflowHostViewModel");
            EnsurePane(AiAssistantContentId, "AI Assistant", () => new Core.Controls.AiAssistantView(), "AiAssistantViewModel");
        }
    }

    private void EnsurePane(string contentId, string title, Func<FrameworkElement> createView, string dataContextPath)
    {
        try
        {
            // Finds the first anchorable in the whole layout tree, docked, floating or hidden,
            // whose ContentId matches.
            var anchorable = DockingManager.Layout
                .Descendents()
                .OfType<LayoutAnchorable>()
                .FirstOrDefault(a => a.ContentId == contentId);

            if (anchorable is null)
            {
                anchorable = new LayoutAnchorable
                {
                    Title = title,
                    ContentId = contentId,
                    CanHide = true,
                    CanMove = true,
                    CanAutoHide = true
                };
                // New panes are docked and then hidden right away, so they exist for the toggle
                // buttons but are not shown on first start.
                DockWorkflowContextPane(anchorable);
                anchorable.Hide();
            }

            // A deserialized layout restores the anchorable but not its content, so the view is
            // created here. Content already present is kept.
            if (anchorable.Content is null)
            {
                FrameworkElement view = createView();
                // The view's DataContext is bound to the given property path on the window's
                // current DataContext, for example "AiAssistantViewModel".
                view.SetBinding(DataContextProperty, new System.Windows.Data.Binding(dataContextPath) { Source = DataContext });
                anchorable.Content = view;
            }
        }
        catch
        {
            // pane is a convenience; never break startup over a missing optional layout item
        }
    }

    private void EnsureWorkflowContextPane()
    {
        try
        {
            LayoutAnchorable? anchorable = FindWorkflowContextAnchorable();
            if (anchorable is null)
            {
                anchorable = new LayoutAnchorable
                {
                    Title = "Workflow Context",
                    ContentId = WorkflowContextContentId,
                    CanHide = true,
                    CanMove = true,
                    CanAutoHide = true
                };

                DockWorkflowContextPane(anchorable);
                anchorable.Hide();
            }

            // Unlike EnsurePane, any content that is not a WorkflowContextView is replaced, and
            // the view is bound to EditorViewModel.
            if (anchorable.Content is not Core.Controls.WorkflowContextView)
            {
                var view = new Core.Controls.WorkflowContextView();
                view.SetBinding(DataContextProperty, new System.Windows.Data.Binding("EditorViewModel")
                {
                    Source = DataContext
                });
                anchorable.Content = view;
            }
        }
        catch
        {
            // context pane is a convenience; never break startup over a missing optional layout item
        }
    }

    private LayoutAnchorable? FindWorkflowContextAnchorable()
    {
        return DockingManager.Layout
            .Descendents()
            .OfType<LayoutAnchorable>()
            .FirstOrDefault(a => a.ContentId == WorkflowContextContentId);
    }

    private void DockWorkflowContextPane(LayoutAnchorable anchorable)
    {
        // Takes the anchorable out of the hidden list and out of its current pane first, so it is
        // never a child of two places once it is added below.
        DockingManager.Layout.Hidden.Remove(anchorable);
        (anchorable.Parent as LayoutAnchorablePane)?.Children.Remove(anchorable);

        // Prefers the pane that holds the "ID_Prefabs" anchorable, then the first anchorable pane
        // in the tree. With no pane at all, AddToLayout places it with
        // AnchorableShowStrategy.Most.
        var target = DockingManager.Layout
            .Descendents()
            .OfType<LayoutAnchorablePane>()
            .FirstOrDefault(p => p.Children.Any(c => c.ContentId == "ID_Prefabs"))
            ?? DockingManager.Layout.Descendents().OfType<LayoutAnchorablePane>().FirstOrDefault();

        if (target is not null)
        {
            target.Children.Add(anchorable);
        }
        else
        {
            anchorable.AddToLayout(DockingManager, AnchorableShowStrategy.Most);
        }
    }

    // Win11 titlebar color instead of menu bg color
    private void MainWindow_OnStateChanged(object? sender, EventArgs e)
    {
        // Re-applies the title bar attribute after maximize, restore or minimize, then repeats the
        // width nudge.
        SetTitleBarColor();
    }

    // Restart
    private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(
                this,
                "Do you really want to reset the current layout and restart?",
                "JALVIVEX Workflows",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            // With Shift held, the layout file is deleted and the next start builds the default
            // XAML layout. Otherwise the embedded default.xml overwrites layout.xml. If that
            // resource is missing, the file is left as it is.
            if (Keyboard.Modifiers == ModifierKeys.Shift)
            {
                if (File.Exists(_layoutXml))
                {
                    File.Delete(_layoutXml);
                }
            }
            else
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Jalvivex.Workflows.UI.Host.Assets.Layouts.default.xml");
                if (stream != null)
                {
                    var layoutDir = Path.GetDirectoryName(_layoutXml)!;
                    if (!Directory.Exists(layoutDir))
                    {
                        Directory.CreateDirectory(layoutDir);
                    }
                    using var fileStream = new FileStream(_layoutXml, FileMode.Create, FileAccess.Write);
                    stream.CopyTo(fileStream);
                }
            }

            // Restart launches a new instance, and Exit then ends this one at once.
            Forms.Application.Restart();

            Environment.Exit(0);
        }
    }

    private void OutputListBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+C and similar chords are not
        // handled.
        if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control)
        {
            if (sender is ListBox listBox && listBox.SelectedItems.Count > 0)
            {
                var selectedText = new System.Text.StringBuilder();

                foreach (var selectedItem in listBox.SelectedItems)
                {
                    // One line per selected item, in SelectedItems order; a null item adds an
                    // empty line.
                    selectedText.AppendLine(selectedItem?.ToString());
                }

                Clipboard.SetDataObject(selectedText.ToString());
                // Marks the key as handled so the ListBox does not run its own copy as well.
                e.Handled = true;
            }
        }
    }

    private void TogglePane_Click(object sender, RoutedEventArgs e)
    {
        // The pane to toggle is named by the sender's string Tag; other senders are ignored.
        if (sender is not FrameworkElement { Tag: string contentId }) return;

        var anchorable = DockingManager.Layout
            .Descendents()
            .OfType<LayoutAnchorable>()
            .FirstOrDefault(a => a.ContentId == contentId);

        if (anchorable is null) return;

        if (anchorable.IsVisible)
        {
            anchorable.Hide();
        }
        else
        {
            anchorable.Show();
            // Show can leave the pane invisible when it has no place in the layout. For the three
            // ensured panes it is then re-docked into a pane and activated.
            if (!anchorable.IsVisible &&
                contentId is WorkflowContextContentId or WorkflowHostContentId or AiAssistantContentId)
            {
                DockWorkflowContextPane(anchorable);
                anchorable.IsActive = true;
            }
        }
    }
}
