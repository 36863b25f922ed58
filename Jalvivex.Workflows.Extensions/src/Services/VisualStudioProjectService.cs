/*
 * Reads an MSBuild project file or a .nuspec manifest into a `VisualStudioProjectInformation`
 * listing its package dependencies. The root element's local name picks the parser. Versions left
 * open are filled from the nearest `Directory.Packages.props` found by walking up from the working
 * directory. For a project, that means a missing version; for a nuspec, a `$token$` placeholder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Jalvivex.Workflows.Contracts.Dto;
using Jalvivex.Workflows.Contracts.Extensions;

namespace Jalvivex.Workflows.Extensions.Services;

public class VisualStudioProjectService : IVisualStudioProjectService
{
    public async Task<VisualStudioProjectInformation> ReadAsync(string fileName,
        CancellationToken cancellationToken = default)
    {
        // The working path is the directory holding the file, made absolute first so relative file
        // names resolve against the current directory.
        return await ReadAsync(File.ReadAllBytes(fileName), Path.GetDirectoryName(Path.GetFullPath(fileName)),
            cancellationToken);
    }

    private static readonly XNamespace NuspecNamespace = "http://schemas.microsoft.com/packaging/2013/05/nuspec.xsd";

    public Task<VisualStudioProjectInformation> ReadAsync(byte[] projectData, string workingPath,
        CancellationToken cancellationToken = default)
    {
        // Any failure, including malformed XML, comes back as a faulted task instead of a
        // synchronous throw.
        try
        {
            // A null working path falls back to the application base directory, which is then used
            // both for the central-versions lookup and for the output paths.
            workingPath = workingPath ?? AppContext.BaseDirectory;

            using (var stream = new MemoryStream(projectData))
            {
                var xmlDoc = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
                var root = xmlDoc.Root;

                if (root != null && root.Name.LocalName == "package")
                {
                    // .nuspec file → handle NuGet package nuspec
                    return Task.FromResult(ReadNuspec(xmlDoc, workingPath));
                }

                // .csproj / project-style project file
                return Task.FromResult(ReadProject(xmlDoc, workingPath));
            }
        }
        catch (Exception exception)
        {
            return Task.FromException<VisualStudioProjectInformation>(exception);
        }
    }

    private VisualStudioProjectInformation ReadProject(XDocument xmlDoc, string workingPath)
    {
        // Names carry no XML namespace, so only elements without a namespace match; with no
        // `BaseOutputPath`, the default is "bin".
        var outputPath = xmlDoc.Descendants("BaseOutputPath").Select(x => x.Value).FirstOrDefault() ?? "bin";
        var packageVersionLookup = LoadDirectoryPackageVersions(workingPath);

        var packages = xmlDoc.Descendants("PackageReference")
            .Select(pr =>
            {
                var name = (string)pr.Attribute("Include");
                // The `Version` attribute wins over a nested `Version` element.
                var version =
                    (string)pr.Attribute("Version") ??
                    (string)pr.Element("Version");

                // Example: `<PackageReference Include="Foo" />` with `<PackageVersion
                // Include="foo" Version="1.2.3" />` in the central file gives version "1.2.3",
                // since the lookup ignores case.
                if (string.IsNullOrEmpty(version) && name != null &&
                    packageVersionLookup.TryGetValue(name, out var resolved))
                {
                    version = resolved;
                }

                return new ManagedWorkflowPackageInformation
                {
                    Name = name,
                    Version = version
                };
            })
            .ToList();

        return new VisualStudioProjectInformation
        {
            Packages = packages,
            OutputPath = Path.Combine(workingPath, outputPath),
            ProjectPath = workingPath,
            Name = Path.GetFileName(workingPath)
        };
    }

    private VisualStudioProjectInformation ReadNuspec(XDocument xmlDoc, string workingPath)
    {
        var packageVersionLookup = LoadDirectoryPackageVersions(workingPath);
        // Dependencies are matched in the root's own namespace, so both namespaced and plain
        // manifests work.
        var ns = xmlDoc.Root?.Name.Namespace ?? XNamespace.None;

        var packages = xmlDoc.Descendants(ns + "dependency")
            .Select(dep =>
            {
                var name = (string)dep.Attribute("id");
                var version = (string)dep.Attribute("version");

                // Only placeholder versions are replaced. Example: `id="Foo" version="$version$"`
                // takes Foo's central version, while a literal "2.0.0" is kept as is. An
                // unresolved placeholder stays as written.
                if (!string.IsNullOrEmpty(version) &&
                    version.StartsWith("$") && version.EndsWith("$") &&
                    name != null && packageVersionLookup.TryGetValue(name, out var resolved))
                {
                    version = resolved;
                }

                // Set when the dependency sits in a `<group targetFramework=...>`; null when the
                // dependency sits directly under `<dependencies>`.
                var targetFramework =
                    dep.Parent?.Attribute("targetFramework")?.Value;

                return new ManagedWorkflowPackageInformation
                {
                    Name = name,
                    Version = version,
                    TargetFramework = targetFramework
                };
            })
            .ToList();

        return new VisualStudioProjectInformation
        {
            Packages = packages,
            OutputPath = workingPath,
            ProjectPath = workingPath,
            Name = Path.GetFileName(workingPath)
        };
    }

    private Dictionary<string, string> LoadDirectoryPackageVersions(string startPath)
    {
        var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only the nearest central file is read; files further up are not merged.
        var centralPropsFile = FindFileUpwards(startPath, "Directory.Packages.props");

        if (centralPropsFile == null)
        {
            return dict;
        }

        try
        {
            var xml = XDocument.Load(centralPropsFile, LoadOptions.PreserveWhitespace);
            foreach (var el in xml.Descendants("PackageVersion"))
            {
                var id = (string)el.Attribute("Include");
                var version = (string)el.Attribute("Version");
                if (!string.IsNullOrEmpty(id) && !string.IsNullOrEmpty(version))
                {
                    // A repeated id keeps the last version listed.
                    dict[id] = version!;
                }
            }
        }
        catch
        {
            // non-fatal
        }

        return dict;
    }

    private static string? FindFileUpwards(string startPath, string fileName)
    {
        var dir = startPath;

        // Example: for "/a/b", it checks "/a/b", then "/a", then "/". The parent of the root is
        // null, which ends the loop; the equality check guards against a path that is its own
        // parent.
        while (!string.IsNullOrEmpty(dir))
        {
            var candidate = Path.Combine(dir, fileName);
            if (File.Exists(candidate))
            {
                return candidate;
            }

            var parent = Path.GetDirectoryName(dir);
            if (parent == dir)
            {
                break;
            }

            dir = parent;
        }

        return null;
    }
}
