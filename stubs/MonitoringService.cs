// Stand-in for the Jalvavik.Monitoring package: the interfaces that src/ calls.
using System;

namespace Jalvavik.Monitoring.Abstract;

/// <summary>
/// Logs, metrics and trace events of one part of the application.
/// </summary>
public interface IMonitoringService
{
    void LogInformation(string message, params object?[] args);
    void LogWarning(string message);
    void LogError(string message, params (string Key, string Value)[] properties);
    void LogException(Exception exception);
    void RecordCounter(string name, long value, string description, params (string Key, string Value)[] tags);
    void RecordDuration(string name, TimeSpan duration, params (string Key, string Value)[] tags);
    void AddTraceEvent(string name, params (string Key, string Value)[] tags);
}

/// <summary>
/// Monitoring whose category is the type T.
/// </summary>
public interface IMonitoringService<T> : IMonitoringService
{
}
