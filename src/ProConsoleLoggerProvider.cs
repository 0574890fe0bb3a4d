/*
 * Hands out one ProConsoleLogger per category name, all sharing the configuration passed in, and
 * returns the cached instance when a category is asked for again.
 */
using HydraShared;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

public sealed class ProConsoleLoggerProvider :ILoggerProvider
{

    private readonly ProConsoleLoggerConfiguration _config;
    private readonly ConcurrentDictionary<string, ProConsoleLogger> _loggers = new ConcurrentDictionary<string, ProConsoleLogger>();


    public ProConsoleLoggerProvider(ProConsoleLoggerConfiguration config)
    {
        _config = config;
    }

    public ILogger CreateLogger(string categoryName)
    {
        // Under a race the factory can run more than once, but only one logger is stored and
        // returned.
        return _loggers.GetOrAdd(categoryName, name => new ProConsoleLogger(name, _config));
    }

    public void Dispose()
    {
        _loggers.Clear();
    }
}
