/*
 * Describes one running host component: its identity, process and host details, health timestamp
 * and tags. Each concrete subclass sets ComponentType in its constructor, so a new instance
 * already has its kind.
 */
using System;
using Jalvivex.Workflows.Hosting.Contracts.Enums;

namespace Jalvivex.Workflows.Hosting.Contracts.Data;

public abstract class ComponentBaseEntity : BaseEntity
{
    public Guid Instance { get; set; }
    public ComponentType ComponentType { get; set; }
    public string Name { get; set; }
    public bool IsActive { get; set; }
    public int ProcessId { get; set; }
    public string HostName { get; set; }
    public string UserContext { get; set; }
    public int PerformanceScore { get; set; }
    public int Threads { get; set; }
    public DateTimeOffset LastHealthCheck { get; set; }
    public string Tags { get; set; }
    public string CustomTags { get; set; }
}
