/*
 * Pair of host setup hooks: Bootstrap receives the builder before the host is built, and PostBuild
 * receives the built host.
 */
using Microsoft.Extensions.Hosting;

namespace Jalvivex.Workflows.Contracts.Hosting
{
    /// <summary>
    /// Allows contributing services before and after host build.
    /// </summary>
    public interface IHostBootstrapper
    {
        void Bootstrap(IHostApplicationBuilder builder);
        void PostBuild(IHost host);
    }
}
