/*
 * A branch item that holds child items and starts with an empty sequence.
 */
using Jalvivex.Workflows.Contracts.Services;
using System.Collections.Generic;

namespace Jalvivex.Workflows.Hosting.Publisher
{
    internal sealed class HostingDatabaseNode : HostingDatabaseItem, IVirtualFileSystemNode
    {
        /// <summary>
        /// Replacing Children raises no PropertyChanged, unlike Name.
        /// </summary>
        public IEnumerable<IVirtualFileSystemItem> Children { get; set; } = [];
    }
}
