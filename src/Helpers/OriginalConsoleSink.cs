using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace ZenbeVo.Desktop.Helpers;

/// <summary>
/// Writes log events to the real console, errors and above to the error writer. Events that
/// ConsoleLogWriter marks as coming from the console are skipped, since they were printed already.
/// </summary>
internal sealed class OriginalConsoleSink : ILogEventSink
{
    private readonly MessageTemplateTextFormatter _formatter =
        new("{Timestamp:HH:mm:ss} [{Level:u3}] {SourceContext} {Message:lj}{NewLine}{Exception}");

    private readonly TextWriter _output;
    private readonly TextWriter _error;
    private readonly object _lock = new();

    public OriginalConsoleSink(TextWriter output, TextWriter error)
    {
        _output = output;
        _error = error;
    }

    public void Emit(LogEvent logEvent)
    {
        if (logEvent.Properties.ContainsKey(ConsoleLogWriter.MirroredProperty))
        {
            return;
        }

        var writer = logEvent.Level >= LogEventLevel.Error ? _error : _output;
        lock (_lock)
        {
            _formatter.Format(logEvent, writer);
            writer.Flush();
        }
    }
}
