namespace Jalvivex.Workflows.UI.Host.Updates;

/// <summary>Severity of an update notification.</summary>
public enum UpdateNotificationKind
{
    Info,
    Success,
    Warning,
    Error
}
