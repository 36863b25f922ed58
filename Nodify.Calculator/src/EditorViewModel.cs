/*
 * Holds one calculator under a generated id and name, with a settable parent link. It raises an
 * event when a calculator should be opened.
 */
namespace Nodify.Calculator;

public class EditorViewModel : ObservableObject
{
    public Guid Id { get; } = Guid.NewGuid();
    public event Action<EditorViewModel, CalculatorViewModel>? OnOpenInnerCalculator;

    private string _name;
    private CalculatorViewModel? _calculator = null;
    public EditorViewModel Parent { get; set; }

    public EditorViewModel()
    {
        Calculator = new CalculatorViewModel();
        // Forwards the command's calculator with this editor as sender; subscribers decide how to
        // show it.
        OpenCalculatorCommand = new DelegateCommand<CalculatorViewModel>(calculator =>
        {
            OnOpenInnerCalculator?.Invoke(this, calculator);
        });
    }

    public INodifyCommand OpenCalculatorCommand { get; }
    public CalculatorViewModel Calculator
    {
        get => _calculator;
        set => SetProperty(ref _calculator, value);
    }

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }
}
