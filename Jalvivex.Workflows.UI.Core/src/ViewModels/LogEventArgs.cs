/*
 * Wraps one Serilog LogEvent so it can be passed as event arguments.
 */
using Serilog.Events;

namespace Jalvivex.Workflows.UI.Core.ViewModels;

public sealed class LogEventArgs : EventArgs
{
	public LogEvent Log { get; set; }
}
