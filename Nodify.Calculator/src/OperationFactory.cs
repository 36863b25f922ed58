using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Nodify.Calculator;

/// <summary>
/// Creates the nodes the menu offers. Flow runs through triangle connectors (the first input and
/// the first output of a flow node); data runs through circles, and a model object through squares.
/// The executor recognises nodes by these titles: Begin, End, Auth, Debug, Parse Json, Create Model,
/// "GET x"/"SET x" and, for variables, "GET name(default)"/"SET name(default)".
/// </summary>
public static class OperationFactory
{
    private static readonly (string Title, SystemOperations Operation)[] SystemNodes =
    [
        ("Begin", SystemOperations.BEGIN),
        ("End", SystemOperations.END),
        ("Auth", SystemOperations.AUTH),
        ("Debug", SystemOperations.DEBUG),
        ("Parse Json", SystemOperations.PARSEJSON),
        ("Debug & Create Model", SystemOperations.DEBUG_AND_CREATE_MODEL),
        ("If", SystemOperations.IF),
        ("Copy", SystemOperations.COPY),
        ("Take", SystemOperations.TAKE),
        ("Split", SystemOperations.SPLIT)
    ];

    public static List<OperationInfoViewModel> GetSystemNodes() =>
        SystemNodes.Select(x => new OperationInfoViewModel { Title = x.Title, Type = OperationType.System, sysOp = x.Operation, IsFlowNode = true }).ToList();

    public static OperationViewModel GetOperation(OperationInfoViewModel info)
    {
        if (info.Type == OperationType.API)
        {
            var api = new APIOperationViewModel { Title = info.Title, OperationType = info.OPType, ResponseModelClassName = info.ResponseModelClassName };
            api.Input.Add(Flow("In"));
            info.Input.ForEach(name => api.Input.Add(Value(name, "string")));
            api.Output.Add(Flow("Out"));
            info.Output.ForEach(name => api.Output.Add(string.IsNullOrEmpty(info.ResponseModelClassName)
                ? Value(name, "string")
                : Model(name, info.ResponseModelClassName)));
            return api;
        }

        switch (info.sysOp)
        {
            case SystemOperations.FUNCTION:
                var function = new FunctionOperationViewModel(info.Title, info.FunctionInputs, info.FunctionOutputs) { Title = info.Title };
                function.Input.Add(Flow("In"));
                function.InputParameters.ForEach(p => function.Input.Add(Value(p.Name, p.Type)));
                function.Output.Add(Flow("Out"));
                function.OutputParameters.ForEach(p => function.Output.Add(Value(p.Name, p.Type)));
                return function;
            case SystemOperations.AUTH:
                var auth = new AuthOperationViewModel { Title = info.Title };
                auth.Input.Add(Flow("In"));
                foreach (var title in new[] { "Base URL", "Auth Type", "Token", "API Key", "Username", "Password" })
                    auth.Input.Add(Value(title, "string"));
                auth.Output.Add(Flow("Out"));
                return auth;
            case SystemOperations.TAKE:
                var take = new TakeOperationViewModel { Title = info.Title, SystemOperationType = SystemOperations.TAKE };
                take.Input.Add(new ConnectorViewModel { Title = "List", Shape = ConnectorShape.Circle, ConnectorColor = Color.White, IsCopyConnector = true, IsTakeListConnector = true });
                take.NthConnector = Value("Nth", "int");
                take.Input.Add(take.NthConnector);
                return take;
        }

        var node = new SystemOperationViewModel { SystemOperationType = info.sysOp, Title = info.Title };
        switch (info.sysOp)
        {
            case SystemOperations.BEGIN:
                node.Output.Add(Flow("Out"));
                break;
            case SystemOperations.END:
                node.Input.Add(Flow("In"));
                break;
            case SystemOperations.DEBUG:
            case SystemOperations.DEBUG_AND_CREATE_MODEL:
                node.Input.Add(Flow("In"));
                node.Input.Add(Value("Value", "string"));
                node.Output.Add(Flow("Out"));
                break;
            case SystemOperations.PARSEJSON:
                node.Input.Add(Flow("In"));
                node.Input.Add(Value("Json", "string"));
                node.Output.Add(Flow("Out"));
                node.Output.Add(Value("Object", "object"));
                break;
            case SystemOperations.IF:
                node.Input.Add(Flow("In"));
                node.Input.Add(Value("Condition", "bool"));
                node.Output.Add(Flow("True"));
                node.Output.Add(Flow("False"));
                break;
            case SystemOperations.COPY:
                node.Input.Add(new ConnectorViewModel { Title = "Value", Shape = ConnectorShape.Circle, ConnectorColor = Color.White, IsCopyConnector = true });
                break;
            case SystemOperations.SPLIT:
                node.Input.Add(new ConnectorViewModel { Title = "Object", Shape = ConnectorShape.Square, ConnectorColor = Color.MediumPurple });
                node.Output.Add(Flow("Out"));
                break;
            case SystemOperations.GET_SET:
                var isSet = info.Title == "SET";
                var type = info.IsModelNode ? info.ClassName : info.VariableType ?? "string";
                node.Title = info.IsSimpleVariable ? $"{info.Title} {info.ClassName}({info.DefaultValue})" : $"{info.Title} {info.ClassName}";
                if (isSet)
                {
                    node.Input.Add(Flow("In"));
                    node.Input.Add(info.IsModelNode ? Model("Value", type) : Value("Value", type));
                    node.Output.Add(Flow("Out"));
                }
                node.Output.Add(info.IsModelNode ? Model("Value", type) : Value("Value", type));
                break;
        }

        return node;
    }

    internal static ConnectorViewModel Flow(string title) =>
        new() { Title = title, Shape = ConnectorShape.Triangle, ConnectorColor = Color.White };

    internal static ConnectorViewModel Value(string title, string type) =>
        new() { Title = title, Shape = ConnectorShape.Circle, ConnectorColor = ConnectorViewModel.GetColorForType(type), DataType = type };

    private static ConnectorViewModel Model(string title, string className) =>
        new() { Title = title, Shape = ConnectorShape.Square, ConnectorColor = Color.MediumPurple, DataType = className };

    /// <summary>The public properties of the classes in C# source, with their declared types.</summary>
    public static List<ModelPropertyInfo> GetPropertiesFromClassPublic(string code) =>
        CSharpSyntaxTree.ParseText(code).GetRoot().DescendantNodes().OfType<PropertyDeclarationSyntax>()
            .Where(p => p.Modifiers.Any(SyntaxKind.PublicKeyword))
            .Select(p => new ModelPropertyInfo { Name = p.Identifier.Text, Type = p.Type.ToString() })
            .ToList();
}
