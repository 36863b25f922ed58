/*
 * Runs a garbage collection when the workflow reaches this step, passing the three editable
 * settings straight to GC.Collect. The data context is neither read nor written, so the step hands
 * nothing to later tasks, and setup and teardown have no work and report success.
 */
using System.ComponentModel;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;

namespace Jalvivex.Workflows.Tasks;

/// <summary>
/// A task that collects garbage.
/// </summary>
[WorkflowTaskCategory("Core Extensions", "Runtime")]
[Description("A task that collects garbage.")]
public sealed class CollectGarbageTask : WorkflowTaskBase
{
    /// <summary>
    /// The generation of objects to collect.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Generation")]
    [Description("The generation of objects to collect.")]
    public int Generation { get; set; } = 2;

    /// <summary>
    /// The garbage collection mode.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Mode")]
    [Description("The garbage collection mode.")]
    public GCCollectionMode Mode { get; set; } = GCCollectionMode.Forced;

    /// <summary>
    /// Whether the garbage collection should block the calling thread.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Blocking")]
    [Description("Whether the garbage collection should block the calling thread.")]
    public bool Blocking { get; set; } = true;

    /// <summary>
    /// Initializes a new instance of <see cref="CollectGarbageTask"/>.
    /// </summary>
    public CollectGarbageTask()
    {
        // The defaults set on the properties apply from construction: generation 2, Forced mode
        // and blocking, which together request a full collection.
        Name = "Collect Garbage Task";
    }

    /// <inheritdoc />
    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        // With blocking true the collection is finished before this call returns. A negative
        // Generation makes GC.Collect throw ArgumentOutOfRangeException, which leaves DoAsync as
        // an exception rather than a false result.
        GC.Collect(Generation, Mode, Blocking);
        // The collection has already run on the calling thread, so the task is returned completed
        // with success.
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
