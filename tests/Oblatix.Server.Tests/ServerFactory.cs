/*
 * Starts the whole program in memory for tests, on a fresh temporary data folder unless one is
 * given, with optional extra host settings. ConfigureWebHost hands the folder and settings to the
 * host and registers the factory itself as a logger provider, which returns itself as the logger.
 * Every message is then formatted into Logs, under a lock because messages can arrive from several
 * threads.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Oblatix.ManicTime.Server;

namespace Oblatix.Server.Tests;

/// <summary>
/// The program as its start wires it, on a data folder of its own, with its log lines kept.
/// </summary>
public class ServerFactory : WebApplicationFactory<Program>, ILoggerProvider, ILogger
{
    public ServerFactory(params (string Key, string Value)[] settings)
    {
        Settings = settings;
    }

    /// <summary>
    /// Because DataDir is init-only, a second factory can be pointed at an earlier factory's folder
    /// to start on its stored data.
    /// </summary>
    public string DataDir { get; init; } = Directory.CreateTempSubdirectory("oblatix-").FullName;

    public List<string> Logs { get; } = [];

    private (string Key, string Value)[] Settings { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("DataDir", DataDir);
        // These are applied after DataDir, so a "DataDir" entry here replaces the default folder.
        foreach (var (key, value) in Settings)
        {
            builder.UseSetting(key, value);
        }

        builder.ConfigureLogging(a => a.AddProvider(this));
    }

    ILogger ILoggerProvider.CreateLogger(string categoryName) => this;

    IDisposable ILogger.BeginScope<TState>(TState state) => NullLogger.Instance.BeginScope(state)!;

    bool ILogger.IsEnabled(LogLevel logLevel) => true;

    void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        lock (Logs)
        {
            Logs.Add(formatter(state, exception));
        }
    }
}
