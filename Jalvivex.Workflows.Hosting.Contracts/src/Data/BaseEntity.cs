using System;

namespace Jalvivex.Workflows.Hosting.Contracts.Data;

/// <summary>
/// Columns every hosting record carries: its id and who created or last modified it, and when.
/// </summary>
public abstract class BaseEntity
{
    public Guid Id { get; set; }
    public DateTimeOffset CreatedOn { get; set; }
    public DateTimeOffset? ModifiedOn { get; set; }
    public Guid CreatedById { get; set; }
    public Guid? ModifiedById { get; set; }
}
