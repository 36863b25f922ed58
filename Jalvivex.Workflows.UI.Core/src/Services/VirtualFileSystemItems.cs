using System;
using System.Collections.Generic;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Contracts.Services;

namespace Jalvivex.Workflows.UI.Core.Services
{
    /// <summary>A file of the editor's own file systems, addressed by its full path.</summary>
    public class VirtualFileSystemLeaf : ObservableObject, IVirtualFileSystemLeaf
    {
        private string _name;
        private string _resourceIdentifier;

        public string Name { get => _name; set => SetField(ref _name, value); }

        public string ResourceIdentifier { get => _resourceIdentifier; set => SetField(ref _resourceIdentifier, value); }

        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A folder of the editor's own file systems; Children stays empty unless it was listed recursively.</summary>
    public class VirtualFileSystemNode : ObservableObject, IVirtualFileSystemNode
    {
        private string _name;
        private string _resourceIdentifier;

        public string Name { get => _name; set => SetField(ref _name, value); }

        public string ResourceIdentifier { get => _resourceIdentifier; set => SetField(ref _resourceIdentifier, value); }

        public IEnumerable<IVirtualFileSystemItem> Children { get; set; } = [];
    }
}
