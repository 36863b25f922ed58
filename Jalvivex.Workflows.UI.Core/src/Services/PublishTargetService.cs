using System.Collections.Generic;
using System.Linq;
using Jalvivex.Workflows.Contracts.Services;
using Jalvivex.Workflows.UI.Core.Contracts.Services;
using Jalvivex.Workflows.UI.Core.ViewModels;
using Newtonsoft.Json;

namespace Jalvivex.Workflows.UI.Core.Services;

/// <summary>
/// Creates each publish target (every discovered virtual file system that is not a browsable local
/// one) once, so the publish dialog and the hosting pane share one configured instance. The values
/// of persisted options are kept per target in the settings' "publish" group.
/// </summary>
public class PublishTargetService(IGeneralSettingsService settingsService)
{
    private const string Group = "publish";

    private const string Extension = ".json";

    private readonly List<IVirtualFileSystem> _targets = [];

    /// <summary>
    /// Looks for targets again on each call, so assemblies loaded later add theirs; a target found
    /// before keeps its instance and options.
    /// </summary>
    public IReadOnlyList<IVirtualFileSystem> GetTargets()
    {
        foreach (var target in ProjectExplorerViewModel.GetFileSystems().Where(x => x.Type != VirtualFileSystemType.FileSystem))
        {
            if (_targets.Any(x => x.GetType() == target.GetType()))
                continue;

            if (target is IConfigurableVirtualFileSystem configurable)
            {
                var json = settingsService.GetValue(Group, target.GetType().FullName, Extension);
                var values = json == null ? [] : JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                foreach (var option in configurable.Options.Where(x => x.IsPersisted && values.ContainsKey(x.Key)))
                    option.Value = values[option.Key];
            }

            _targets.Add(target);
        }

        return _targets.ToList();
    }

    public IEnumerable<IWorkflowHostController> GetHostControllers() => GetTargets().OfType<IWorkflowHostController>();

    public void SaveOptions(IConfigurableVirtualFileSystem target)
    {
        var values = target.Options.Where(x => x.IsPersisted).ToDictionary(x => x.Key, x => x.Value);
        settingsService.SetValue(Group, target.GetType().FullName, JsonConvert.SerializeObject(values), Extension);
    }
}
