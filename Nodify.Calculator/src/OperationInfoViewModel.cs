using System.Collections.Generic;

namespace Nodify.Calculator;

/// <summary>
/// An entry of the operations menu and sidebar: which kind of node it creates and what that node
/// is given (API method and parameters, system operation, model class, variable, function).
/// </summary>
public class OperationInfoViewModel
{
    public string Title { get; set; }
    public OperationType Type { get; set; }
    public SystemOperations sysOp { get; set; }

    /// <summary>HTTP method of an API node.</summary>
    public string OPType { get; set; }

    /// <summary>Names of the API node's inputs and outputs.</summary>
    public List<string> Input { get; } = [];
    public List<string> Output { get; } = [];

    public string ResponseModelClassName { get; set; }
    public string SwaggerGroup { get; set; }

    public bool IsModelNode { get; set; }
    public bool IsSimpleVariable { get; set; }
    public bool IsFlowNode { get; set; }
    public bool IsFunction { get; set; }

    /// <summary>The model class a GET/SET node reads or writes, or the variable's name.</summary>
    public string ClassName { get; set; }
    public string VariableType { get; set; }
    public string DefaultValue { get; set; }

    public List<FunctionParameterInfo> FunctionInputs { get; set; } = [];
    public List<FunctionParameterInfo> FunctionOutputs { get; set; } = [];

    public override string ToString() => Title;
}

/// <summary>The API operations of one swagger tag.</summary>
public class SwaggerGroupViewModel
{
    public string GroupName { get; set; }
    public NodifyObservableCollection<OperationInfoViewModel> Operations { get; set; }
}

/// <summary>An input or output parameter of a function; new rows start as strings.</summary>
public class FunctionParameterInfo
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "string";
}
