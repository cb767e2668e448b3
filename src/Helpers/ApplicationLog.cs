/*
 * Sets up process-wide Serilog logging. Initialize reads the retention setting, replaces the
 * sinkless startup Logger with one that writes daily rolling files plus the original console, and
 * redirects Console.Out and Console.Error through ConsoleLogWriter so plain console text is logged
 * too. The exception and process-exit handlers call Close, which acts once: it flushes partial
 * lines, restores the original writers and disposes the logger.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace ZenbeVo.Desktop.Helpers;

internal static class ApplicationLog
{
    /// <summary>
    /// Captured before Initialize redirects the console. The console sink and both writers write
    /// here, so mirrored text reaches the real console instead of looping back into the redirected
    /// writers.
    /// </summary>
    private static readonly TextWriter OriginalOut=Console.Out;
    private static readonly TextWriter OriginalError=Console.Error;
    internal static Logger Logger{get;private set;}=new LoggerConfiguration().CreateLogger();
    private static ConsoleLogWriter _output;
    private static ConsoleLogWriter _error;
    private static int _closed;

    internal static void Initialize(string environment)
    {
        var logDirectory=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenbeVo","Desktop","Logs");
        // Serilog's internal errors go to the real stderr and never into the redirected error
        // writer.
        Serilog.Debugging.SelfLog.Enable(TextWriter.Synchronized(OriginalError));

        int retentionDays=90;
        Exception configurationError=null;
        try
        {
            // Later sources override earlier ones, ending with environment variables such as
            // FileLogging__RetentionDays. Missing files are skipped; a malformed one throws, and
            // retention stays at 90 days.
            var configuration=new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory)
                .AddJsonFile("appsettings.json",optional:true)
                .AddJsonFile($"appsettings.{environment}.json",optional:true)
                .AddJsonFile("appsettings.Local.json",optional:true)
                .AddEnvironmentVariables().Build();
            using(configuration as IDisposable)
                retentionDays=ResolveRetentionDays(configuration["FileLogging:RetentionDays"]);
        }
        catch(Exception exception)
        {
            // Reported only after the new logger exists, because the current one has no sinks.
            configurationError=exception;
        }

        Logger.Dispose();
        Logger=CreateLogger(logDirectory,retentionDays:retentionDays,
            consoleOutput:OriginalOut,consoleError:OriginalError);
        _output=new ConsoleLogWriter(Logger,OriginalOut,LogEventLevel.Information);
        _error=new ConsoleLogWriter(Logger,OriginalError,LogEventLevel.Error);
        Console.SetOut(_output);
        Console.SetError(_error);

        // Serilog only knows about explicit logging calls. These handlers cover any path that escapes them.
        AppDomain.CurrentDomain.UnhandledException+=(_,args)=>
        {
            // If ExceptionObject is not an Exception, the cast gives null and no exception is
            // attached. Close then flushes before the process may end.
            Logger.Fatal(args.ExceptionObject as Exception,
                "Unhandled exception; terminating={Terminating}",args.IsTerminating);
            Close();
        };
        TaskScheduler.UnobservedTaskException+=(_,args)=>
            Logger.Error(args.Exception,"Unobserved task exception");
        // Handles normal exit. If the crash handler has already closed the log, the flag in Close
        // makes this call a no-op.
        AppDomain.CurrentDomain.ProcessExit+=(_,_)=>Close();
        Logger.Information("ZenbeVo {Version} started; logs in {LogDirectory}; retention={RetentionDays} days",
            typeof(ApplicationLog).Assembly.GetName().Version,logDirectory,retentionDays);
        if(configurationError is not null)
            Logger.Error(configurationError,"Could not read logging configuration; using 90-day retention");
    }

    /// <summary>
    /// Whole numbers from 1 to 36500 pass. Null, "0", "-5", "abc" or "40000" give 90.
    /// </summary>
    internal static int ResolveRetentionDays(string? value)=>
        int.TryParse(value,out var days)&&days is > 0 and <=36500 ? days : 90;

    internal static Logger CreateLogger(string directory,long fileSizeLimitBytes=10*1024*1024,
        int retentionDays=90,TextWriter consoleOutput=null,TextWriter consoleError=null)
    {
        // The HTTP client sources are raised to Information, and everything else keeps Verbose.
        // The positional file arguments end with buffered false and shared true, so several
        // processes may append to one file, and ProcessId tells their lines apart. Files roll
        // daily and at the size limit, have no count cap, and expire after retentionDays.
        var configuration=new LoggerConfiguration()
            .MinimumLevel.Verbose()
            .MinimumLevel.Override("System.Net.Http.HttpClient",LogEventLevel.Information)
            .MinimumLevel.Override("Microsoft.Extensions.Http.DefaultHttpClientFactory",LogEventLevel.Information)
            .Enrich.WithProperty("ProcessId",Environment.ProcessId)
            .WriteTo.File(
                Path.Combine(directory,"zenbevo-.log"),
                LogEventLevel.Verbose,
                "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [PID {ProcessId}] {SourceContext} {Message:lj}{NewLine}{Exception}",
                null,
                fileSizeLimitBytes,
                null,
                false,
                true,
                rollingInterval:RollingInterval.Day,
                rollOnFileSizeLimit:true,
                retainedFileCountLimit:null,
                retainedFileTimeLimit:TimeSpan.FromDays(retentionDays));

        // If only an output writer is given, error events go to it as well. If neither is given,
        // no console sink is added.
        if(consoleOutput is not null||consoleError is not null)
            configuration.WriteTo.Sink(new OriginalConsoleSink(
                consoleOutput??TextWriter.Null,consoleError??consoleOutput??TextWriter.Null));
        return configuration.CreateLogger();
    }

    internal static void Close()
    {
        // The first caller proceeds; every later or concurrent caller returns at once.
        if(Interlocked.Exchange(ref _closed,1)!=0)
            return;
        _output?.Flush();
        _error?.Flush();
        // Restored before disposal so later console writes don't go through writers bound to a
        // disposed logger.
        Console.SetOut(OriginalOut);
        Console.SetError(OriginalError);
        Logger.Information("ZenbeVo logging stopped");
        Logger.Dispose();
    }
}

// Line-buffers redirected console writes so they enter the same log file.
internal sealed class ConsoleLogWriter:TextWriter
{
    internal const string MirroredProperty="AlreadyMirroredToConsole";
    private readonly ILogger _logger;
    private readonly TextWriter _original;
    private readonly LogEventLevel _level;
    private readonly object _lock=new();
    /// <summary>
    /// Holds the text after the last newline until a '\n', the 16 KiB cap or Flush emits it.
    /// </summary>
    private readonly StringBuilder _pending=new();

    public ConsoleLogWriter(ILogger logger,TextWriter original,LogEventLevel level)
    {
        _logger=logger.ForContext(MirroredProperty,true);
        _original=original;
        _level=level;
    }
    public override Encoding Encoding=>_original.Encoding;
    public override void Write(char value)=>Write(value.ToString());
    public override void Write(char[] buffer,int index,int count)=>Write(new string(buffer,index,count));
    public override void Write(string value)
    {
        if(value is null)
            return;
        // One lock keeps the echo and buffering of concurrent writes from interleaving.
        lock(_lock)
        {
            _original.Write(value);
            foreach(var character in value)
            {
                // Write("a\r\nb") echoes all four characters and logs "a", because EmitLine trims
                // the '\r'. "b" stays pending.
                if(character=='\n')
                {
                    EmitLine();
                    continue;
                }
                // A 40,000-character line is logged as 16,384 and 16,384 characters, and the last
                // 7,232 wait for a newline or Flush.
                _pending.Append(character);
                // Runaway native output must not defeat the fixed-size guarantee inside one line.
                if(_pending.Length>=16*1024)
                    EmitLine();
            }
        }
    }
    public override void WriteLine(string value)=>Write(value+NewLine);
    public override void Flush()
    {
        lock(_lock)
        {
            if(_pending.Length>0)
                EmitLine();
            _original.Flush();
        }
    }
    private void EmitLine()
    {
        var message=_pending.ToString().TrimEnd('\r');
        _pending.Clear();
        // The text is passed as a property value, so braces in console output aren't read as
        // placeholders.
        _logger.Write(_level,"{ConsoleMessage}",message);
    }
}
