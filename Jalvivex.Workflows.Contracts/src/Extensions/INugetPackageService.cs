/*
 * Fetches a NuGet package as a list of strings and searches a feed for packages, which come back
 * as untyped objects. Both default to the public NuGet v3 feed, the same source that
 * ManagedWorkflowContainer.AddPackage records by default.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Contracts.Extensions
{
    public interface INugetPackageService
    {
        Task<IEnumerable<string>> GetNugetPackageAsync(string packageName, string version,
                                                       string targetFramework = null,
                                                       string packageSource =
                                                           "https://api.nuget.org/v3/index.json");
        
        Task<IEnumerable<object>> SearchForPackagesAsync(string id, string source = "https://api.nuget.org/v3/index.json", CancellationToken cancellationToken = default);

    }
}
