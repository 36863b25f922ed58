/*
 * Bindable key, value and type-name triple for one workflow context entry. The parameterless
 * constructor leaves all three null. The other constructor writes the fields directly, so it
 * raises no change notifications.
 */
using Jalvivex.Workflows.Contracts.Extensions;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public sealed class WorkflowContextEntryViewModel : ObservableObject
{
    private string _key;
    private string _typeName;
    private string _value;

    public WorkflowContextEntryViewModel()
    {
    }

    public WorkflowContextEntryViewModel(string key, string value, string typeName = null)
    {
        _key = key;
        _value = value;
        _typeName = typeName;
    }

    public string Key
    {
        get => _key;
        set => SetField(ref _key, value);
    }

    public string Value
    {
        get => _value;
        set => SetField(ref _value, value);
    }

    public string TypeName
    {
        get => _typeName;
        set => SetField(ref _typeName, value);
    }
}
