/*
 * Keeps an on/off flag that a global keyboard hook flips whenever one of the configured keys is
 * pressed, and reports that flag each time the task runs. Setup installs the hook and teardown
 * removes it. Between the two, key events arrive on the hook's callback independently of DoAsync.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Jalvivex.Workflows.Contracts;
using Jalvivex.Workflows.Contracts.Attributes;
using Jalvivex.Workflows.Tasks.Windows.Services;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Workflows.Tasks.Windows;

[WorkflowTaskCategory("Platform: Windows", "Environment & Operating System")]
[WorkflowTaskOutputDefinition(typeof(bool), Description = "Reflects the state of the toggle", IsDefault = true)]
[Description("A task that toggles the state of the task by a key stroke")]
public class KeyToggleTask : WorkflowTaskBase
{
    private GlobalKeyboardHook _globalKeyHook;
    private bool _isToggled;
    private string _keys;
    private bool _useSystemEnum;

    /// <summary>
    /// If true the key will be parsed as a system enum.
    /// </summary>
    [Category("0 - Task Specific")]
    [DisplayName("Use System Enum")]
    [Description("If true the key will be parsed as a system enum.")]
    public bool UseSystemEnum
    {
        get => _useSystemEnum;
        set => SetField(ref _useSystemEnum, value);
    }
    
    [Category("0 - Task Specific")]
    [DisplayName("Is Toggled")]
    [Description("If true the task is toggled.")]
    public bool IsToggled
    {
        get => _isToggled;
        set => SetField(ref _isToggled, value);
    }

    [Category("0 - Task Specific")]
    [DisplayName("Keys")]
    [Description("The keys to toggle the task")]
    public string Keys
    {
        get => _keys;
        set => SetField(ref _keys, value);
    }

    public KeyToggleTask()
    {
        Name = "Key Toggle Task";
    }

    /// <summary>
    /// Emits the current flag and returns the same value, so the task returns false while it is not
    /// toggled.
    /// </summary>
    protected override Task<bool> DoAsync(IWorkflowDataContext context)
    {
        if (IsToggled)
        {
            SetOutput(context, true);
            return Task.FromResult(true);
        }
        
        SetOutput(context, false);
        return Task.FromResult(false);
    }


    private void _globalKeyHook_KeyboardPressed(object sender, GlobalKeyboardHookEventArgs e)
    {
        // Key-up events are skipped, so one press and release flips the flag once, not twice.
        if (e.KeyboardState == GlobalKeyboardHook.KeyboardState.KeyUp)
            return;
        
        List<KeyStrokeService.VirtualKeys> keys;
        // Keys is parsed again on every key event, so a change to it takes effect on the next
        // press.
        if (!UseSystemEnum)
            keys = KeyStrokeService.Convert(Keys);
        else
        {
            keys = new List<KeyStrokeService.VirtualKeys>();
            // With UseSystemEnum set, Keys must be a single VirtualKeys member name, matched
            // ignoring case; Enum.Parse throws on a name it does not know.
            keys.Add((KeyStrokeService.VirtualKeys)System.Enum.Parse(typeof(KeyStrokeService.VirtualKeys), Keys, true));
        }
        
        foreach (var key in keys)
        {
            // The enum value is compared as a 16-bit code with the hook's virtual key code. The
            // first match toggles and returns, so a key listed twice still toggles only once.
            if ((ushort)key == e.KeyboardData.VirtualCode)
            {
                // Uses the property rather than the field, so the change goes through SetField
                // like any other property edit.
                IsToggled = !IsToggled;
                Logger.LogDebug("[{Task}] Key stroke received: {Keys} - Is active: {IsToggled}", this, Keys, IsToggled);
                return;
            }
        }
    }

    protected override async Task<bool> DoSetupAsync()
    {
        // A new hook is created on each setup and the handler is attached to it; teardown detaches
        // the handler and disposes the hook.
        _globalKeyHook = new GlobalKeyboardHook();
        _globalKeyHook.KeyboardPressed += _globalKeyHook_KeyboardPressed;
        return true;
    }

    protected override Task<bool> DoTearDownAsync()
    {
        // Guards against teardown without a prior setup, where the hook was never created.
        if (_globalKeyHook != null)
        {
            _globalKeyHook.KeyboardPressed -= _globalKeyHook_KeyboardPressed;
            _globalKeyHook.Dispose();
        }

        return Task.FromResult(true);
    }
}
