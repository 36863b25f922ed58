namespace Jalvivex.Workflows.UI.Host.Updates;

/// <summary>An update notification rendered by the main window overlay.</summary>
public sealed class UpdateNotification(
    string title,
    string message,
    UpdateNotificationKind kind,
    TimeSpan expiration,
    string? actionLabel = null,
    Action? action = null)
{
    /// <summary>Headline of the overlay.</summary>
    public string Title { get; } = title;

    /// <summary>Body text describing what is happening.</summary>
    public string Message { get; } = message;

    /// <summary>Severity, used for the icon and color.</summary>
    public UpdateNotificationKind Kind { get; } = kind;

    /// <summary>How long the overlay stays on screen before disappearing on its own.</summary>
    public TimeSpan Expiration { get; } = expiration;

    /// <summary>Label of an optional action button.</summary>
    public string? ActionLabel { get; } = actionLabel;

    /// <summary>Callback of the optional action button.</summary>
    public Action? Action { get; } = action;

    /// <summary>
    /// Drives the action button's visibility in the overlay. A label without an action stays
    /// hidden.
    /// </summary>
    public bool HasAction => Action is not null;
}
