using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Nodify.Calculator;

/// <summary>
/// The project's editors: the main graph and one tab for each opened function. Nodes come from the
/// sidebar or the right-click menu; connectors are joined by clicking an output, then an input.
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        var main = new EditorViewModel { Name = ProjectManager.ProjectName };
        main.OnOpenInnerCalculator += OpenInnerCalculator;
        // The project's saved flow comes back into the main editor.
        GraphStore.Load(main.Calculator);
        Editors.Add(main);
        InitializeComponent();
    }

    private void Save_Click(object sender, RoutedEventArgs e) => GraphStore.Save(Editors[0].Calculator);

    public ObservableCollection<EditorViewModel> Editors { get; } = [];

    private EditorViewModel SelectedEditor => (EditorViewModel)EditorTabs.SelectedItem;

    private void OpenInnerCalculator(EditorViewModel parent, CalculatorViewModel calculator)
    {
        var editor = Editors.FirstOrDefault(x => x.Calculator == calculator);
        if (editor == null)
        {
            var function = parent.Calculator.Operations.OfType<FunctionOperationViewModel>().FirstOrDefault(x => x.InnerCalculator == calculator);
            editor = new EditorViewModel { Calculator = calculator, Parent = parent, Name = function?.FunctionName };
            editor.OnOpenInnerCalculator += OpenInnerCalculator;
            Editors.Add(editor);
        }
        EditorTabs.SelectedItem = editor;
    }

    private void Editor_Loaded(object sender, RoutedEventArgs e)
    {
        // One menu handler per editor control; the tab content is recreated when the tab changes.
        if (sender is NodifyEditor { Tag: null } editor)
        {
            editor.Tag = new OperationsMenuHandler(editor);
        }
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        LogBox.Items.Clear();
        var executor = new Executor(Editors[0]);
        executor.OnLogMe += (message, type) => Dispatcher.Invoke(() => LogBox.Items.Add($"[{type}] {message}"));
        if (string.IsNullOrEmpty(executor.PerformPreCheck()))
        {
            executor.Execute();
        }
    }

    private void Sidebar_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        var item = sender switch
        {
            ListBox listBox => listBox.SelectedItem,
            TreeView treeView => treeView.SelectedItem,
            _ => null
        };
        if (item is not OperationInfoViewModel info)
            return;

        var calculator = SelectedEditor.Calculator;
        var location = new Point(40, 40);
        if (info.IsModelNode && info.Title == info.ClassName)
            calculator.OpenGetSetVariable(location, info.ClassName);
        else if (info.IsSimpleVariable && info.Title != "GET" && info.Title != "SET")
            calculator.OpenGetSetForVariable(location, info);
        else
        {
            calculator.OperationsMenu.Location = location;
            calculator.OperationsMenu.CreateOperationCommand.Execute(info);
        }
    }

    private void Menu_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is ListBox { SelectedItem: OperationInfoViewModel info })
        {
            SelectedEditor.Calculator.OperationsMenu.CreateOperationCommand.Execute(info);
        }
    }

    private void Node_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: OperationViewModel node })
        {
            var selected = SelectedEditor.Calculator.SelectedOperations;
            if (!Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                foreach (var other in selected.ToList())
                    other.IsSelected = false;
                selected.Clear();
            }
            node.IsSelected = true;
            if (!selected.Contains(node))
                selected.Add(node);
        }
    }

    private void OpenFunction_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: FunctionOperationViewModel function })
        {
            SelectedEditor.OpenCalculatorCommand.Execute(function.InnerCalculator);
        }
    }

    private void Connector_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { DataContext: ConnectorViewModel connector })
            return;

        var calculator = SelectedEditor.Calculator;
        var pending = calculator.PendingConnection;
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Alt))
        {
            calculator.DisconnectConnectorCommand.Execute(connector);
        }
        else if (pending.IsVisible && pending.Source != null && pending.Source != connector)
        {
            pending.Target = connector;
            if (calculator.CreateConnectionCommand.CanExecute(connector))
                calculator.CreateConnectionCommand.Execute(connector);
            pending.IsVisible = false;
        }
        else if (calculator.StartConnectionCommand.CanExecute(connector))
        {
            pending.Source = connector;
            calculator.StartConnectionCommand.Execute(connector);
        }
    }
}
