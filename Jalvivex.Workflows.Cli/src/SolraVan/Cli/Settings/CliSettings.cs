namespace SolraVan.Cli.Settings;

/// <summary>
/// Holds keystroke, interval and process id values.
/// </summary>
public class CliSettings
{
	public string? KeyStrokes { get; set; }

	public int Interval { get; set; }

	public int ProcessId { get; set; }
}
