/*
 * Reads a project's name, paths and package references into VisualStudioProjectInformation, either
 * from a file name or from raw bytes plus a working path.
 */
using Jalvivex.Workflows.Contracts.Dto;
using System.Threading;
using System.Threading.Tasks;

namespace Jalvivex.Workflows.Contracts.Extensions
{
    public interface IVisualStudioProjectService
    {
        Task<VisualStudioProjectInformation> ReadAsync(string fileName, CancellationToken cancellationToken = default);
        Task<VisualStudioProjectInformation> ReadAsync(byte[] projectData, string workingPath, CancellationToken cancellationToken = default);
    }
}
