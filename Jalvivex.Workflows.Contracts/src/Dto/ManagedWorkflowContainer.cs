/*
 * Holds a packaged workflow: serialized workflow bytes, optional designer bytes, metadata, NuGet
 * dependencies, referenced assembly files and extra blobs keyed by resource identifier. Most
 * property setters and the package methods call Update, which sets Modified to the current local
 * time. Each new instance gets fresh Id and ContainerId values and Created set to construction
 * time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvivex.Workflows.Contracts.Dto
{
    public sealed class ManagedWorkflowContainer
    {
        private byte[] _designerData;
        private string _author;
        private string _description;
        private string _name;
        private string _version;
        private byte[] _workflowData;
        private Version _containerVersion = CurrentContainerVersion;
        private DateTimeOffset _created = DateTimeOffset.Now;
        private Guid _id = Guid.NewGuid();
        private List<ManagedWorkflowPackageInformation> _packages = new List<ManagedWorkflowPackageInformation>();
        private Dictionary<string, string> _referencedAssemblies = new Dictionary<string, string>();
        private Dictionary<string, byte[]> _additionalData = new Dictionary<string, byte[]>();

        public static readonly Version CurrentContainerVersion = new(1, 1, 0, 0);

        public Guid Id { get => _id; set { _id = value; Update(); } }
        public Version ContainerVersion { get => _containerVersion; set { _containerVersion = value; Update(); } }
        public string Name { get => _name; set { _name = value; Update(); } }
        public string Description { get => _description; set { _description = value; Update(); } }
        public string Author { get => _author; set { _author = value; Update(); } }
        public DateTimeOffset Created { get => _created; set { _created = value; Update(); } }
        /// <summary>
        /// Not tracked by Update. Field initializers bypass the setters, so it stays
        /// default(DateTimeOffset) until a tracked setter or package method runs.
        /// </summary>
        public DateTimeOffset Modified { get; set; }
        public byte[] WorkflowData { get => _workflowData; set { _workflowData = value; Update(); } }
        public byte[] DesignerData { get => _designerData; set { _designerData = value; Update(); } }
        /// <summary>
        /// True only for a non-empty array; null and zero length both count as absent.
        /// </summary>
        public bool HasDesignerData => _designerData is not null && _designerData.Length > 0;
        public Dictionary<string, string> ReferencedAssemblies { get => _referencedAssemblies; set { _referencedAssemblies = value; Update(); } }
        public string Version { get => _version; set { _version = value; Update(); } }
        public Dictionary<string, byte[]> AdditionalData { get => _additionalData; set { _additionalData = value; Update(); } }
        public List<ManagedWorkflowPackageInformation> Packages { get => _packages; set { _packages = value; Update(); } }

        /// <summary>
        /// Separate from Id and not tracked by Update; each instance gets its own new Guid for
        /// both.
        /// </summary>
        public Guid ContainerId { get; set; } = Guid.NewGuid();

        private void Update()
        {
            Modified = DateTimeOffset.Now;
        }

        /// <summary>
        /// Without a targetFramework, the running app's AppContext.TargetFrameworkName is recorded;
        /// source and type default to the public NuGet v3 feed.
        /// </summary>
        public void AddPackage(string name, string version, string targetFramework = null, string source = "https://api.nuget.org/v3/index.json", string type = "nuget")
        {
            // Use the current runtime target framework
            targetFramework ??= AppContext.TargetFrameworkName;

            var nugetPackageInformation = new ManagedWorkflowPackageInformation
            {
                Name = name,
                Version = version,
                TargetFramework = targetFramework,
                Source = source,
                Type = type
            };

            AddPackage(nugetPackageInformation);
        }

        public void AddPackage(ManagedWorkflowPackageInformation packageInformation)
        {
            // There is no duplicate check, so adding the same name and version twice stores two
            // entries.
            _packages.Add(packageInformation);
            Update();
        }

        public void RemovePackage(string name, string version, string targetFramework = null)
        {
            // Same fallback as AddPackage, so an entry recorded under another framework is removed
            // only when that framework is passed explicitly.
            targetFramework ??= AppContext.TargetFrameworkName;
            // Removes every entry whose three fields match by ordinal string equality; Update runs
            // even when nothing matched.
            _packages.RemoveAll(x => x.Name == name && x.Version == version && x.TargetFramework == targetFramework);
            Update();
        }

        /// <summary>
        /// Returns an array copy, so callers can enumerate it while the list changes.
        /// </summary>
        public IEnumerable<ManagedWorkflowPackageInformation> GetPackages() => _packages.ToArray();

        public void AddReference(string resourceIdentifier, string assemblyFile)
        {
            // Adds or replaces the entry in place; changing the dictionary's contents does not
            // call Update, so Modified stays as it was.
            ReferencedAssemblies[resourceIdentifier] = assemblyFile;
        }

        public void RemoveReference(string resourceIdentifier)
        {
            if (ReferencedAssemblies.ContainsKey(resourceIdentifier))
            {
                ReferencedAssemblies.Remove(resourceIdentifier);
            }
        }

        public void Embed(string resourceIdentifier, byte[] bytes)
        {
            // Existing bytes under the same identifier are replaced.
            AdditionalData[resourceIdentifier] = bytes;
        }

        public void UnEmbed(string resourceIdentifier)
        {
            if (AdditionalData.ContainsKey(resourceIdentifier))
            {
                AdditionalData.Remove(resourceIdentifier);
            }
        }
    }
}
