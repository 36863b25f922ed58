using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Nodify.Calculator;

/// <summary>A node that calls an API endpoint with the HTTP method in OperationType.</summary>
public class APIOperationViewModel : OperationViewModel
{
    public string OperationType { get; set; }

    /// <summary>The model class of the response, "List&lt;T&gt;" for arrays; empty when none was generated.</summary>
    public string ResponseModelClassName { get; set; }
}

/// <summary>The node that configures the API client; its values win over its connector titles' inputs.</summary>
public class AuthOperationViewModel : OperationViewModel
{
    public string BaseUrl { get; set; }
    public string AuthType { get; set; }
}

/// <summary>The Begin node inside a function: its outputs after the flow output carry the function's inputs.</summary>
public class CalculatorInputOperationViewModel : SystemOperationViewModel
{
}

/// <summary>A titled frame drawn behind a group of nodes.</summary>
public class OperationGroupViewModel : OperationViewModel
{
    private Size _groupSize;

    public Size GroupSize
    {
        get => _groupSize;
        set => SetProperty(ref _groupSize, value);
    }
}

/// <summary>
/// A function call: its inputs after the flow input are the parameters, passed to the Begin node of
/// its own inner calculator, which runs to its End node; End's inputs become the function's outputs.
/// </summary>
public class FunctionOperationViewModel : SystemOperationViewModel
{
    public FunctionOperationViewModel(string functionName, IEnumerable<FunctionParameterInfo> inputs, IEnumerable<FunctionParameterInfo> outputs)
    {
        FunctionName = functionName;
        InputParameters = inputs.ToList();
        OutputParameters = outputs.ToList();
        SystemOperationType = SystemOperations.FUNCTION;

        var begin = new CalculatorInputOperationViewModel { Title = "Begin", SystemOperationType = SystemOperations.BEGIN, Location = new Point(0, 0) };
        begin.Output.Add(OperationFactory.Flow("Out"));
        InputParameters.ForEach(p => begin.Output.Add(OperationFactory.Value(p.Name, p.Type)));

        var end = new SystemOperationViewModel { Title = "End", SystemOperationType = SystemOperations.END, Location = new Point(400, 0) };
        end.Input.Add(OperationFactory.Flow("In"));
        OutputParameters.ForEach(p => end.Input.Add(OperationFactory.Value(p.Name, p.Type)));

        InnerCalculator.Operations.Add(begin);
        InnerCalculator.Operations.Add(end);
    }

    public string FunctionName { get; }
    public List<FunctionParameterInfo> InputParameters { get; }
    public List<FunctionParameterInfo> OutputParameters { get; }
    public CalculatorViewModel InnerCalculator { get; } = new();

    /// <summary>Copies each parameter input's value onto the inner Begin node's matching output.</summary>
    public void PropagateInputsToInner()
    {
        var begin = InnerCalculator.Operations.OfType<CalculatorInputOperationViewModel>().FirstOrDefault();
        if (begin == null)
            return;

        for (int i = 1; i < Input.Count && i < begin.Output.Count; i++)
        {
            begin.Output[i].Value = Input[i].Value;
        }
    }
}
