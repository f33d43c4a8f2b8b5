using Microsoft.UI.Xaml;
using Dalrenor.Core.IO;

namespace Dalrenor.App.Services;

/// <summary>Writes unhandled and reported errors to crash.log under the user's local app data, each with the time
/// and whether the main window had already closed.</summary>
internal static class CrashLog
{
    private static readonly object Gate = new();
    private static bool _windowClosed;

    private static string LogPath => Path.Combine(UserDataRoots.LocalAppDataRoot, "logs", "crash.log");

    /// <summary>Hooks the XAML, app-domain and unobserved-task error events; the XAML ones stay unhandled.</summary>
    public static void Install(Application app)
    {
        app.UnhandledException += (_, e) => Write("Application.UnhandledException", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write("AppDomain.UnhandledException", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) => Write("TaskScheduler.UnobservedTaskException", e.Exception);
    }

    public static void MarkWindowClosed() => _windowClosed = true;

    /// <summary>Appends one entry; a log that can't be written is given up silently.</summary>
    public static void Write(string context, Exception? exception)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath,
                    $"[{DateTimeOffset.Now:O}] {context}{(_windowClosed ? " (after the window closed)" : "")}{Environment.NewLine}" +
                    $"{exception?.ToString() ?? "(no exception)"}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
