using System.Diagnostics;

namespace Dalrenor.Core.Observability;

/// <summary>Warnings from background work that has no caller to report to, as trace lines by category.</summary>
public static class Logger
{
    public static void Warn(string category, string message) => Trace.TraceWarning($"[{category}] {message}");
}
