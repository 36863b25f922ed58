using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Dto;
using Jalvivex.Workflows.UI.Core.ViewModels;

namespace Jalvivex.Workflows.UI.Core.Contracts.Services;

/// <summary>
/// Turns the editor's nodes and connections into stored project containers and workflows, and back.
/// </summary>
public interface IProjectContainerService
{
    (ObservableCollection<NodeViewModelBase>, ObservableCollection<ConnectionViewModel>) Load(
        ProjectDataContainer container, IWorkflow workflow = null,
        ObservableCollection<NodeViewModelBase> nodes = null,
        ObservableCollection<ConnectionViewModel> connections = null);

    IWorkflow Compile(IEnumerable<NodeViewModelBase> nodes, IEnumerable<ConnectionViewModel> connections, IWorkflow workflow);

    IEnumerable<Assembly> PrepareAppDomain(byte[] data, string nugetFolder = null);

    byte[] BuildProjectContainerData(Workflow workflow, IEnumerable<NodeViewModelBase> nodes, IEnumerable<ConnectionViewModel> connection,
        IEnumerable<ManagedWorkflowPackageInformation> packages = null, IEnumerable<string> tags = null);

    byte[] BuildCompiledContainerData(Workflow workflow, IEnumerable<NodeViewModelBase> nodes, IEnumerable<ConnectionViewModel> connection,
        IEnumerable<ManagedWorkflowPackageInformation> packages = null, IEnumerable<string> tags = null);

    ProjectDataContainer LoadProjectContainer(byte[] data);
}
