/*
 * Wraps a workflow together with its ManagedWorkflowContainer. CreateNew builds a container from a
 * name or an existing IWorkflow, Load reads one from bytes and can restore its NuGet packages, and
 * Save writes it back to bytes, optionally leaving out referenced or embedded assemblies.
 * StartAsync, StopAsync and the status flags follow the IWorkflow lifecycle, and GetWorkflow
 * exposes the wrapped instance.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts.Dto;

namespace Jalvivex.Workflows.Contracts.Extensions
{
    public interface IManagedWorkflow
    {
        bool StopSignalReceived { get; }
        bool IsRunning { get; }
        bool HasError { get; }
        bool HasStarted { get; }
        string LastErrorMessage { get; }
        string Name { get; }
        System.Guid Id { get; }
        System.Guid InstanceId { get; }
        bool IsReady { get; }
        ManagedWorkflowContainer CreateNew(string name, string author = null, string description = null);
        ManagedWorkflowContainer CreateNew(IWorkflow workflow, string author = null, string description = null);
        ManagedWorkflowContainer Load(byte[] data, bool restoreNugetPackages = false, string nugetPackageFolder = null);
        byte[] Save(bool ignoreReferenceAssemblies = false, bool doNotEmbedAssemblies = false, bool addTimestamp = false, bool changeId = false);
        Task<IWorkflowDataContext> StartAsync(IWorkflowDataContext context = null, bool overrideDefaultGlobalVariableSpace = false);
        Task StopAsync();
        IWorkflow GetWorkflow();
        void Dispose();
        IEnumerable<string> LoadPackages(IEnumerable<ManagedWorkflowPackageInformation> packageInformations, string nugetPackageFolder = null);
    }
}
