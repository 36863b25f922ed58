/*
 * Pairs a workflow host controller with one workflow it hosts.
 */
using Jalvivex.Workflows.Contracts.Services;

namespace Jalvivex.Workflows.UI.Core.ViewModels
{
    public sealed record HostedWorkflowSource(IWorkflowHostController Host, HostedWorkflowInfo Workflow);
}
