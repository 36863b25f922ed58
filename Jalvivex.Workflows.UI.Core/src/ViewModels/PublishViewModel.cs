using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.Contracts.Services;
using Jalvivex.Workflows.UI.Core.Services;
using Jalvivex.Workflows.UI.Core.Shared;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

/// <summary>
/// View model of the publish popup: compiles the editor's workflow and saves it into the chosen
/// publish target, after the target's options are filled in.
/// </summary>
public sealed class PublishViewModel : ObservableObject
{
    private readonly ILogger<PublishViewModel> _logger;
    private readonly PublishTargetService _targetService;
    private IWorkflow _workflow;
    private IReadOnlyList<IVirtualFileSystem> _targets = [];
    private IVirtualFileSystem _selectedTarget;
    private bool _isPublishPopupOpen;
    private string _statusText;

    public PublishViewModel(ILoggerFactory loggerFactory, PublishTargetService targetService)
    {
        _logger = loggerFactory.CreateLogger<PublishViewModel>();
        _targetService = targetService;
        PublishCommand = new DelegateCommand(Publish, () => _workflow != null && SelectedTarget != null);
        CloseCommand = new DelegateCommand(() => IsPublishPopupOpen = false);
    }

    public EditorViewModel EditorViewModel { get; set; }

    public IReadOnlyList<IVirtualFileSystem> Targets
    {
        get => _targets;
        private set => SetField(ref _targets, value);
    }

    public IVirtualFileSystem SelectedTarget
    {
        get => _selectedTarget;
        set
        {
            if (SetField(ref _selectedTarget, value))
            {
                OnPropertyChanged(nameof(Options));
                PublishCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public IReadOnlyList<IVirtualFileSystemOption> Options => (SelectedTarget as IConfigurableVirtualFileSystem)?.Options ?? [];

    public string WorkflowName => _workflow?.Name;

    public bool IsPublishPopupOpen
    {
        get => _isPublishPopupOpen;
        set => SetField(ref _isPublishPopupOpen, value);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value);
    }

    public INodifyCommand PublishCommand { get; }

    public INodifyCommand CloseCommand { get; }

    /// <summary>Takes the workflow to publish and lists the targets found so far; the first is chosen when none is yet.</summary>
    public void Update(IWorkflow workflow)
    {
        _workflow = workflow;
        StatusText = null;
        Targets = _targetService.GetTargets();
        SelectedTarget ??= Targets.FirstOrDefault();
        OnPropertyChanged(nameof(WorkflowName));
        PublishCommand.RaiseCanExecuteChanged();
    }

    private void Publish()
    {
        var target = SelectedTarget;
        var configurable = target as IConfigurableVirtualFileSystem;
        var errors = configurable?.Validate()?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? [];
        if (errors.Count > 0)
        {
            StatusText = string.Join(Environment.NewLine, errors);
            return;
        }

        try
        {
            var tags = EditorViewModel.Tags.ToArray();
            var data = EditorViewModel.GetCompiledWorkflow(true, null, tags);
            var leaf = new VirtualFileSystemLeaf { Name = _workflow.Name + ".awfc", ResourceIdentifier = _workflow.Id.ToString() };
            leaf.Metadata[VirtualFileSystemMetadataKeys.WorkflowId] = _workflow.Id.ToString();
            leaf.Metadata[VirtualFileSystemMetadataKeys.WorkflowName] = _workflow.Name;
            leaf.Metadata[VirtualFileSystemMetadataKeys.Tags] = string.Join(";", tags);

            // Saved on the UI thread: local targets ask for the file name in a dialog.
            target.Save(leaf, data);
            if (configurable != null)
                _targetService.SaveOptions(configurable);

            _logger.LogInformation("Workflow '{Workflow}' published to '{Target}'", _workflow.Name, target.Name);
            IsPublishPopupOpen = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Publishing workflow '{Workflow}' to '{Target}' failed", _workflow.Name, target.Name);
            StatusText = ex.Message;
        }
    }
}
