/*
 * Creates an empty List<T> whose element type is chosen at run time and emits it as a non-generic
 * IList. The type comes first from the base class's ResolveType and otherwise from a System.Type
 * input. DoAsync throws if neither yields a type.
 */
using System.Collections;
using System.ComponentModel;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks;

/// <summary>
/// A task that creates a collection of a given type.
/// </summary>
[WorkflowTaskCategory("Core", "Basic")]
[WorkflowTaskInputDefinition(
    type: typeof(Type),
    Description = "Expects a System.Type object. Make use of the ResolveTypeTask in order to resolve a type.",
    IsDefault = true, IsRequired = false)]
[WorkflowTaskOutputDefinition(typeof(IList), Description = "Emits an IList<> collection of a given type.",
    IsDefault = true)]
[Description("A task that creates a collection of a given type.")]
public sealed class CreateCollectionTask : ResolveTypeTaskBase
{
    /// <summary>
    /// Initializes a new instance of <see cref="CreateCollectionTask"/>.
    /// </summary>
    public CreateCollectionTask()
    {
        Name = "Create Collection Task";
    }

    /// <inheritdoc />
    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        // ResolveType takes precedence; the input is read only when it returns null.
        var resolvedType = ResolveType(context) ?? GetInput<Type>(context);

        // Without an element type no list can be built, so the task fails with
        // ArgumentNullException instead of emitting null.
        if (resolvedType == null)
        {
            throw new ArgumentNullException(nameof(resolvedType), "Not type found, please make use of the ResolveTypeTaskBase to provide a eligible type.");
        }
        
        // For a resolved int this builds List<int>, and Activator calls its parameterless
        // constructor, giving an empty list with Count 0.
        var listType = typeof(List<>).MakeGenericType(resolvedType);
        
        // The list is exposed only through IList, so later tasks add items as object. List<T>
        // checks each item's type at run time and throws ArgumentException for a mismatch.
        var instance = Activator.CreateInstance(listType) as IList;
        SetOutput(context, instance, appendAsArrayIfNotExists: true);

        return Task.FromResult(true);
    }

    /// <inheritdoc />
    protected override Task<bool> DoSetupAsync()
    {
        return Task.FromResult(true);
    }

    /// <inheritdoc />
    protected override Task<bool> DoTearDownAsync()
    {
        return Task.FromResult(true);
    }
}
