/*
 * A leaf item that adds a string metadata map to the inherited name and identifier.
 */
using Jalvivex.Workflows.Contracts.Services;
using System;
using System.Collections.Generic;

namespace Jalvivex.Workflows.Hosting.Publisher
{
    internal sealed class HostingDatabaseLeaf : HostingDatabaseItem, IVirtualFileSystemLeaf
    {
        /// <summary>
        /// Keys compare ordinally ignoring case, so "Size" and "size" refer to the same entry.
        /// </summary>
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
}
