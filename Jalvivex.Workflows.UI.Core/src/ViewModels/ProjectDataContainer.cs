/*
 * Holds a workflow project's nodes, connections, packages, tags, identifiers and trigger strategy
 * in one object that Newtonsoft.Json can serialize.
 */
using Jalvivex.Workflows.Contracts.Dto;
using Jalvivex.Workflows.Contracts.Enums;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Jalvivex.Workflows.UI.Core.ViewModels
{
    public class ProjectDataContainer
    {
        /// <summary>
        /// Unlike the other lists, this one has no initializer and stays null until it is assigned.
        /// </summary>
        public List<string> AssemblyFolders { get; set; }
        public List<NodeViewModelBase> Nodes { get; set; } = [];
        public List<ConnectionViewModel> Connections { get; set; } = [];
        public List<ManagedWorkflowPackageInformation> Packages { get; set; } = [];
        public List<string> Tags { get; set; } = [];

        public Guid Id { get; set; }
        public Guid WorkflowId { get; set; }
        public string Name { get; set; }
        public WorkflowTriggerStrategy TriggerStrategy { get; set; }

        /// <summary>
        /// JsonIgnore keeps this runtime flag out of saved data, so a deserialized container reads
        /// false.
        /// </summary>
        [JsonIgnore] public bool IsReconstructed { get; set; }

        public override string ToString() => $"'{Id}-{Name}' Nodes: {Nodes.Count}, Connections: {Connections.Count} WID {WorkflowId} TS: {TriggerStrategy}";
    }
}
