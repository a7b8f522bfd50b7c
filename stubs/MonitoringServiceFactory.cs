// Stand-in for the Jalvavik.Monitoring package: log lines to standard output, counters and
// durations through System.Diagnostics.Metrics, trace events on Activity.Current.
using Jalvavik.Monitoring.Abstract;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Text.RegularExpressions;

namespace Jalvavik.Monitoring.Factory;

/// <summary>
/// Gives the monitoring of a category type.
/// </summary>
public static class MonitoringServiceFactory
{
    public static IMonitoringService<T> GetInstance<T>()
    {
        return new MonitoringService<T>();
    }
}

internal sealed class MonitoringService<T> : IMonitoringService<T>
{
    private static readonly Meter _meter = new(typeof(T).FullName ?? typeof(T).Name);
    private static readonly ConcurrentDictionary<string, Counter<long>> _counters = new();
    private static readonly ConcurrentDictionary<string, Histogram<double>> _durations = new();

    public void LogInformation(string message, params object?[] args)
    {
        // Each {placeholder} takes the next argument, as in a log template.
        var index = 0;
        Write("INFO", Regex.Replace(message, @"\{[^{}]+\}",
            match => index < args.Length ? $"{args[index++]}" : match.Value));
    }

    public void LogWarning(string message)
    {
        Write("WARN", message);
    }

    public void LogError(string message, params (string Key, string Value)[] properties)
    {
        Write("ERROR", string.Join(" ", properties.Select(p => $"{p.Key}={p.Value}").Prepend(message)));
    }

    public void LogException(Exception exception)
    {
        Write("ERROR", exception.ToString());
    }

    public void RecordCounter(string name, long value, string description, params (string Key, string Value)[] tags)
    {
        _counters.GetOrAdd(name, _ => _meter.CreateCounter<long>(name, description: description))
            .Add(value, ToTags(tags));
    }

    public void RecordDuration(string name, TimeSpan duration, params (string Key, string Value)[] tags)
    {
        _durations.GetOrAdd(name, _ => _meter.CreateHistogram<double>(name, "ms"))
            .Record(duration.TotalMilliseconds, ToTags(tags));
    }

    public void AddTraceEvent(string name, params (string Key, string Value)[] tags)
    {
        Activity.Current?.AddEvent(new ActivityEvent(name, tags: new ActivityTagsCollection(ToTags(tags))));
    }

    private static void Write(string level, string text)
    {
        Console.WriteLine($"{DateTime.UtcNow:O} {level} [{typeof(T).Name}] {text}");
    }

    private static KeyValuePair<string, object?>[] ToTags((string Key, string Value)[] tags)
    {
        return tags.Select(t => new KeyValuePair<string, object?>(t.Key, t.Value)).ToArray();
    }
}
