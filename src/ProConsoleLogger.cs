/*
 * Every log call is written as a colored, column-aligned line to the console and, if enabled,
 * appended to a size-capped text file. Calls whose state is a key-value sequence are also turned
 * into Log entries and queued for a background loop that posts batches to Log Analytics.
 * ProConsoleLoggerConfiguration fixes the file name and folder once, at construction, and each
 * logger reads it on every call. All logger instances share static state: the upload queue, one
 * write lock around console and file output, and one upload task. The first qualifying call starts
 * that task, and a later call starts a new one if it faulted.
 */
using HydraShared;
using Microsoft.Extensions.Logging;
using Azure.Core;
using Azure.Identity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Collections.Concurrent;
using System.Threading;

public class ProConsoleLoggerConfiguration
{
    public int EventId { get; set; }
    public string FilePath { get; set; }
    public ConsoleColor Color { get; set; } = ConsoleColor.Green;
    public bool LogToFile { get; set; } = true;
    public string FileName { get; set; } = "ApplicationLogger.exe";
    public bool LogToLogAnalytics { get; set; } = true;
    public string Source { get; set; } = "";
    /// <summary>
    /// Size limit in bytes. The file is rotated only once its current length is already above this
    /// value, about 20 MB.
    /// </summary>
    public int MaxFileSize = 20000000;
    public ProConsoleLoggerConfiguration()
    {
        // GetEntryAssembly can return null, and then the default name is kept.
        var entryModule = System.Reflection.Assembly.GetEntryAssembly()?.ManifestModule;
        if (entryModule != null)
        {
            FileName = entryModule.Name;
        }
        // Whatever four characters end the name are cut off, so an entry module called
        // "Worker.dll" becomes "Worker.log" as well.
        FileName = FileName[..^4] + ".log";  // removes ".exe" as a filename and replaces it with log

        try
        {
            try
            {
                // If the "home" variable is unset, Path.Combine gets null and throws. That
                // exception, like a failed CreateDirectory, falls back to the current directory.
                FilePath = HydraShared.Config.UseAppServiceLogFilePath ? Path.Combine(Environment.GetEnvironmentVariable("home"), "LogFiles") : Environment.CurrentDirectory;
                Directory.CreateDirectory(FilePath);

            }
            catch (Exception)
            {
                FilePath = Environment.CurrentDirectory;
            }
        }
        catch
        {
            // Reached only if the fallback in the inner catch throws too.
            FilePath = Path.GetTempPath();
        }


    }
}


public class ProConsoleLogger : ILogger
{
    private readonly string _name;
    private readonly ProConsoleLoggerConfiguration _config;

    /// <summary>
    /// Static, so one lock orders console and file writes across every category in the process.
    /// </summary>
    static readonly ReaderWriterLockSlim LockSlim = new();
    static ConcurrentQueue<HydraShared.Entities.Log> _logQueueDb = new ();
    static ConcurrentQueue<HydraShared.Entities.Log> _logQueueLa = new();

    /// <summary>
    /// Null until the first entry that qualifies for upload, and guarded by _logDataUploadLock.
    /// </summary>
    static Task _logDataUpload = null;
    static readonly object _logDataUploadLock = new();

    public ProConsoleLogger(string name, ProConsoleLoggerConfiguration config)
    {
        _name = name;
        _config = config;
    }

    public IDisposable BeginScope<TState>(TState state)
    {
        return null;
    }

    public bool IsEnabled(LogLevel logLevel)
    {
        // Every level is reported as enabled, so the guard at the start of Log never returns
        // early.
        return true;
    }



    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }

        Dictionary<string, object> values = null;
        try
        {
            // ToDictionary throws on duplicate keys. That failure is caught and values stays null,
            // so the upload branch below is skipped for this call.
            values = (state as IEnumerable<KeyValuePair<string, object>>)?.ToDictionary(i => i.Key, i => i.Value);
        }
        catch (Exception e)
        {
            Console.WriteLine("LOGGING FUNCTION FAILED: " + e.Message + "\n" + e.StackTrace);
        }

        DateTime UtcNow = DateTime.UtcNow;

        // A "noDBLog" key in the state keeps the call out of the upload queue, while it is still
        // written to the console and file.
        if (_config.LogToLogAnalytics && values != null && !values.ContainsKey("noDBLog"))
        {
            // The text is formatted without the exception because the exception goes into its own
            // field below.
            var logMessage = formatter.Invoke(state, null);
            if (values.ContainsKey("CallerMethod"))
            {
                // Strips the caller prefix, so "[Run] started" with CallerMethod "Run" becomes
                // "started".
                logMessage = logMessage.Replace("[" + values["CallerMethod"].ToString() + "] ", "").Trim();
            }
            string uploadMessage = "";
            // Lines that begin with "[" are dropped: "a\n[x] b\nc" becomes "a\nc".
            foreach (string ln in logMessage.Split('\n'))
            {
                if (!ln.StartsWith("["))
                {
                    uploadMessage = uploadMessage + ln + "\n";
                }
            }

            logMessage = uploadMessage.TrimEnd('\n');

            // The ids are read from their text, so a value that is not a Guid gives Guid.Empty.
            HydraShared.Entities.Log log = new HydraShared.Entities.Log()
            {
                DateTimeUtc = UtcNow,
                CorrelationParentId = values.ContainsKey("CorrelationParentId") && Guid.TryParse(values["CorrelationParentId"]?.ToString(), out var correlationParentId) ? correlationParentId : Guid.Empty,
                CorrelationId = values.ContainsKey("CorrelationId") && Guid.TryParse(values["CorrelationId"]?.ToString(), out var correlationId) ? correlationId : Guid.Empty,
                Scene = values.ContainsKey("Scene") && Guid.TryParse(values["Scene"]?.ToString(), out var scene) ? scene : Guid.Empty,
                CallerMethod = values.ContainsKey("CallerMethod") ? values["CallerMethod"]?.ToString() : "",
                LogLevel = logLevel.ToString(),
                Message = logMessage,
                Source = this._config.Source,
                Exception = exception != null ? exception.Message + "\n" + exception.StackTrace : ""
            };

            // The lock makes sure concurrent calls start at most one loop, and a new one replaces
            // it only after the previous task has faulted.
            lock (_logDataUploadLock)
            {
                if (_logDataUpload == null || _logDataUpload.Status == TaskStatus.Faulted)
                {
                    _logDataUpload = Task.Run(() => LogsStoreAsync(this));

                }
            }

            // Trace entries are built and still start the loop, but they are never queued.
            if (logLevel > LogLevel.Trace)
            {
                _logQueueLa.Enqueue(log);
            }

        }

        string callerMethod = "";

        // Fallback text that is kept if the formatter throws.
        string mess = "Message is miss-formatted";
        try
        {
            mess = formatter.Invoke(state, exception);
        }
        catch { }
        // The inner exception message is added only to the console and file text, not to the
        // uploaded entry.
        if (!string.IsNullOrEmpty(exception?.InnerException?.Message))
        {
            mess = mess + "\nInner exception message: " + exception.InnerException.Message;
        }


        if (values != null && values.ContainsKey("CallerMethod"))
        {
            callerMethod = values["CallerMethod"].ToString();
            mess = mess.Replace("[" + callerMethod + "] ", "");
        }

        // Holding one lock across the color change, the write and the file append keeps lines from
        // different threads from interleaving or leaving the wrong color set.
        LockSlim.EnterWriteLock();
        try
        {
            // The format yields 23 characters, so the padding adds one space before the level
            // column.
            string msg = UtcNow.ToString("yyyy.MM.dd-HH:mm:ss:fff").PadRight(24);
            msg = msg + $"{logLevel.ToString().PadRight(11)} - {callerMethod,-33} - {mess}";
            if (exception != null)
            {
                msg = msg + " - Exception: " + exception.Message + "\n" + exception.StackTrace;
            }
            // The prefix is 24 + 11 + 3 + 33 + 3 = 74 characters wide. A newline followed by 74
            // spaces therefore indents continuation lines under the message column.
            msg = msg.Replace("\n", "\n".PadRight(75));

            ConsoleColor previousColor = Console.ForegroundColor;
            switch (logLevel)
            {
                case LogLevel.None:
                    Console.ForegroundColor = ConsoleColor.DarkGray;
                    break;
                case LogLevel.Critical:
                    Console.ForegroundColor = ConsoleColor.DarkMagenta;
                    break;
                case LogLevel.Error:
                    Console.ForegroundColor = ConsoleColor.Red;
                    break;
                case LogLevel.Warning:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    break;
                case LogLevel.Information:
                    Console.ForegroundColor = ConsoleColor.White;
                    break;
                case LogLevel.Debug:
                    Console.ForegroundColor = ConsoleColor.DarkGray;;
                    break;
                case LogLevel.Trace:
                    Console.ForegroundColor = ConsoleColor.DarkYellow;
                    break;
                default:
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    break;
            }
            Console.WriteLine(msg);
            Console.ForegroundColor = previousColor;


            if (_config.LogToFile)
            {
                try
                {
                    FileInfo logFile = new FileInfo(Path.Combine(_config.FilePath, _config.FileName));
                    // FileInfo.Length throws when the file doesn't exist yet. The empty catch
                    // swallows that, and the file is then created by the writer below.
                    if (logFile.Length > _config.MaxFileSize)
                    {
                        // Only one older generation is kept: the previous ".old" is deleted before
                        // the current file takes its name.
                        if (File.Exists(Path.Combine(_config.FilePath, _config.FileName) + ".old"))
                        {
                            File.Delete(Path.Combine(_config.FilePath, _config.FileName) + ".old");
                        }
                        File.Move(Path.Combine(_config.FilePath, _config.FileName), Path.Combine(_config.FilePath, _config.FileName) + ".old");
                    }
                }
                catch { }

                // Opening in append mode creates the file if it is missing. Errors here reach the
                // outer catch and are reported on the console.
                using (StreamWriter writer = new StreamWriter(Path.Combine(_config.FilePath, _config.FileName), append: true))
                {
                    string firstChar = "";
                    // Each piece between '\n' characters goes through WriteLine, so the file gets
                    // the platform's line ending.
                    foreach (string s in msg.Split(new char[] { '\n' }))
                    {
                        writer.WriteLine(firstChar + s);
                        firstChar = "".PadRight(0);
                    }
                }
            }
            // The finally block still runs after this return, so the lock is released.
            return;
        }
        catch (Exception e)
        {
            Console.WriteLine("ERROR WHILE WRITING THE LOG: " + e.Message + " " + e.StackTrace);
        }
        finally
        {
            LockSlim.ExitWriteLock();
        }
    }
    /// <summary>
    /// Drains the whole queue every 3 seconds and posts it as one JSON batch. Entries wait in the
    /// queue until the Log Analytics engine is set.
    /// </summary>
    static async Task LogsStoreAsync(ILogger logger)
    {
        // The loop never ends, so the task completes only if an exception escapes outside the try.
        while (true)
        {
            if (_logQueueLa.Count > 0 && HydraShared.LogAnalyticsData.Engine != null)
            {
                try
                {
                    List<HydraShared.Entities.Log> poppedLogs = new();
                    // Everything present at this moment is taken. Entries added during the drain
                    // go into this batch or wait for the next round.
                    while (_logQueueLa.TryDequeue(out var logEntry))
                    {
                        poppedLogs.Add(logEntry);
                    }
                    // The entries have already left the queue at this point, so a failed post
                    // loses this batch after the warning is logged. DateTimeUtc is passed as the
                    // name of the time field.
                    await HydraShared.LogAnalyticsData.Engine.PostDataAsync("Logs", Newtonsoft.Json.JsonConvert.SerializeObject(poppedLogs), nameof(HydraShared.Entities.Log.DateTimeUtc));
                }
                catch (Exception ex)
                {
                    // The {noDBLog} placeholder puts that key in the state, so this warning is
                    // written locally but never queued for upload again.
                    logger.LogWarning(ex, "A problem occurs while writing a log entry to Log Analytics {noDBLog}", "");
                }
            }
            // Batches go out at most every 3 seconds.
            await Task.Delay(3000);
        }
    }

}
