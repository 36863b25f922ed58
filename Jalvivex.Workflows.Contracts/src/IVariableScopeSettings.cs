/*
 * Read-only settings for custom input and output variable names and for whether input and output
 * use the global or parent variable scope.
 */
namespace Jalvivex.Workflows.Contracts
{
    public interface IVariableScopeSettings
    {
        string CustomInputVariableName { get; }
        string CustomOutputVariableName { get; }
        bool UseGlobalVariable { get; }
        bool UseParentVariable { get; }
        bool UseGlobalScopeForInput { get; }
        bool UseGlobalScopeForOutput { get; }
        bool UseParentScopeForInput { get; }
        bool UseParentScopeForOutput { get; }
    }
}
