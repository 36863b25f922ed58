/*
 * Loads assemblies by name or by file path, with optional extra hint paths, and manages hint paths
 * and a cache; AttachToResolver and DetachFromResolver form an attach and detach pair.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Contracts.Extensions
{
    public interface IAssemblyLoaderService
    {
        Task<Assembly> LoadAssemblyAsync(string assemblyName, IEnumerable<string> hintPaths = null);
        Task<Assembly> LoadAssemblyFileAsync(string assemblyFile, IEnumerable<string> hintPaths = null);
        void UpdateCache(IEnumerable<string> hintPaths = null);
        void AddHintPath(string hintPath);
        void AttachToResolver();
        void DetachFromResolver();
    }
}
