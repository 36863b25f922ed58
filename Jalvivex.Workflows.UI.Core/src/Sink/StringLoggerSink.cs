/*
 * Forwards every Serilog event to subscribers of NewLogHandler, wrapped in LogEventArgs, without
 * formatting or storing it.
 */
using Jalvivex.Workflows.UI.Core.ViewModels;
using Serilog.Core;
using Serilog.Events;
using System;

namespace Jalvivex.Workflows.UI.Core.Sink
{
    public class StringLoggerSink : ILogEventSink
    {
        public event EventHandler NewLogHandler;

        public void Emit(LogEvent logEvent)
        {
            // The sender is the sink type, not the instance; with no subscribers the event is
            // dropped.
            NewLogHandler?.Invoke(typeof(StringLoggerSink), new LogEventArgs() { Log = logEvent });
        }
    }
}
