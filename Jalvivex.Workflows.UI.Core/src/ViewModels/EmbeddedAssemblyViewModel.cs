/*
 * Holds an assembly's name, version, full name and file path for display, plus a selection flag
 * that change notification can bind to. Both factory methods return null instead of building an
 * instance when no usable path exists. Suggested assemblies start selected and report a different
 * origin label from manually added ones.
 */
using System.IO;
using System.Reflection;
using Jalvivex.Workflows.Contracts.Extensions;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public class EmbeddedAssemblyViewModel : ObservableObject
{
    private bool _isSelected;

    public string Name { get; }
    public string Version { get; }
    public string FullName { get; }
    public string Location { get; }
    public bool IsSuggested { get; }

    public string FileName => Path.GetFileName(Location);
    public string Origin => IsSuggested ? "Suggested (used by workflow)" : "Added manually";

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public EmbeddedAssemblyViewModel(AssemblyName assemblyName, string location, bool isSuggested)
    {
        Name = assemblyName.Name;
        // AssemblyName.Version can be null, so the text "n/a" is shown in its place.
        Version = assemblyName.Version?.ToString() ?? "n/a";
        FullName = assemblyName.FullName;
        Location = location;
        IsSuggested = isSuggested;
        // Writes the field directly, so the initial selection raises no change notification.
        _isSelected = isSuggested;
    }

    public static EmbeddedAssemblyViewModel FromAssembly(Assembly assembly, bool isSuggested)
    {
        var location = assembly.Location;
        // Assemblies loaded from bytes or built at runtime report an empty Location, so they are
        // skipped.
        if (string.IsNullOrWhiteSpace(location))
            return null;

        return new EmbeddedAssemblyViewModel(
            assembly.GetName(),
            location,
            isSuggested);
    }

    public static EmbeddedAssemblyViewModel FromFile(string file, bool isSuggested)
    {
        // AssemblyName.GetAssemblyName reads only metadata from the file and throws for files that
        // are not assemblies.
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file))
            return null;

        return new EmbeddedAssemblyViewModel(
            AssemblyName.GetAssemblyName(file),
            file,
            isSuggested);
    }
}
