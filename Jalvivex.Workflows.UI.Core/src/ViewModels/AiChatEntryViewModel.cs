/*
 * Holds one chat message (its role, text and optional workflow plan) and the local time it was
 * created. It also keeps four notifying fields that record whether the plan was inserted or
 * pushed, and with what result. The role flags and plan counts are computed on each read and raise
 * no change events. Only the insert and push state goes through SetField, so bound views update
 * when those values are set.
 */
using System;
using Jalvivex.Workflows.Contracts.Extensions;
using Jalvivex.Workflows.UI.Core.Ai;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public sealed class AiChatEntryViewModel : ObservableObject {
    private bool _isInserted;
    private string? _insertResult;
    private bool _isPushed;
    private string? _pushResult;

    public AiChatEntryViewModel(AiChatRole role, string text, AiWorkflowPlan? plan = null) {
        this.Role      = role;
        this.Text      = text;
        this.Plan      = plan;
        this.Timestamp = DateTime.Now;
    }

    public AiChatRole Role { get; }

    public string Text { get; }

    public AiWorkflowPlan? Plan { get; }

    public DateTime Timestamp { get; }

    public bool IsUser => this.Role == AiChatRole.User;

    public bool IsAssistant => this.Role == AiChatRole.Assistant;

    public bool IsSystem => this.Role == AiChatRole.System;

    /// <summary>
    /// False both when Plan is null and when its HasChanges is false, because comparing with true
    /// turns a null into false.
    /// </summary>
    public bool HasPlan => this.Plan?.HasChanges == true;

    /// <summary>
    /// Gives 0 when either Plan or its Tasks list is null.
    /// </summary>
    public int TaskCount => this.Plan?.Tasks?.Count ?? 0;

    public bool IsInserted {
        get => this._isInserted;
        set => this.SetField(ref this._isInserted, value);
    }

    public string? InsertResult {
        get => this._insertResult;
        set => this.SetField(ref this._insertResult, value);
    }

    public bool IsPushed {
        get => this._isPushed;
        set => this.SetField(ref this._isPushed, value);
    }

    public string? PushResult {
        get => this._pushResult;
        set => this.SetField(ref this._pushResult, value);
    }
}
