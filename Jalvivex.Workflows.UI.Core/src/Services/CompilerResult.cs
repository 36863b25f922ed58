using System;
using System.Collections.Generic;
using Jalvivex.Workflows.Contracts.Dto;

namespace Jalvivex.Workflows.UI.Core.Services;

/// <summary>A workflow compiled by <see cref="ProjectContainerService.DirectCompile"/>: its saved bytes and what they hold.</summary>
public class CompilerResult
{
    public byte[] Data { get; set; }

    public Guid WorkflowId { get; set; }

    public string Name { get; set; }

    public List<string> AdditionalDataKeys { get; set; }

    public List<ManagedWorkflowPackageInformation> Packages { get; set; }

    public List<string> ReferencedAssemblies { get; set; }
}
