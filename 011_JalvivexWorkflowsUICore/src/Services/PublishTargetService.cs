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

    private List<IVirtualFileSystem> _targets;

    public IReadOnlyList<IVirtualFileSystem> GetTargets()
    {
        if (_targets == null)
        {
            _targets = ProjectExplorerViewModel.GetFileSystems().Where(x => x.Type != VirtualFileSystemType.Local).ToList();
            foreach (var target in _targets.OfType<IConfigurableVirtualFileSystem>())
            {
                var json = settingsService.GetValue(Group, target.GetType().FullName, Extension);
                var values = json == null ? [] : JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                foreach (var option in target.Options.Where(x => x.IsPersisted && values.ContainsKey(x.Key)))
                    option.Value = values[option.Key];
            }
        }

        return _targets;
    }

    public IEnumerable<IWorkflowHostController> GetHostControllers() => GetTargets().OfType<IWorkflowHostController>();

    public void SaveOptions(IConfigurableVirtualFileSystem target)
    {
        var values = target.Options.Where(x => x.IsPersisted).ToDictionary(x => x.Key, x => x.Value);
        settingsService.SetValue(Group, target.GetType().FullName, JsonConvert.SerializeObject(values), Extension);
    }
}
