namespace Jalvivex.Workflows.UI.Core.Controls.ProjectBrowser.Enums;

/// <summary>Whether a shell icon is looked up for a file or a folder.</summary>
public enum ItemType
{
    File,
    Folder
}

/// <summary>Shell icon size: 16 or 32 pixels.</summary>
public enum IconSize
{
    Small,
    Large
}

/// <summary>Folder icon state; Undefined is used for files.</summary>
public enum ItemState
{
    Undefined,
    Normal,
    Open
}
