namespace Nodify.Calculator;

/// <summary>System operation-based node view model, providing information about the specific system operation.</summary>
public class SystemOperationViewModel  : OperationViewModel
{
    /// <summary>
    /// Holds the enum's zero value until SystemOperationType is assigned.
    /// </summary>
    private SystemOperations _systemOperation;
    
    /// <summary>The specific system operation for this node.</summary>
    public SystemOperations SystemOperationType
    {
        get => _systemOperation;
        set => SetProperty(ref _systemOperation, value);
    }
}
