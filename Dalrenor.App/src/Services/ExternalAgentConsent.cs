using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.Core.Agent;

namespace Dalrenor.App.Services;

/// <summary>Asks about a tool call that arrived from an external MCP agent, as the application's own dialog.
///
/// These calls reach the application server on its worker thread, and a ContentDialog must both belong to a window that is already loaded and be shown from its dispatcher — a dialog created off the window's thread silently never opens. The ask is marshalled onto the interface thread and awaited from there; the worker thread carries on waiting inside the executor, which is where an unanswered ask has to be able to time out.
///
/// The window is found while the ask runs rather than once at startup: the main window is created long after the server, and is also replaced when a project is opened from a notification.</summary>
public sealed class ExternalAgentConsent : IAgentToolConsent
{
    // One ask at a time — this routes through the single application dialog seam (AppDialog). A call that arrives while one is open waits for it rather than failing.
    private readonly SemaphoreSlim _prompt = new(1, 1);

    public async Task<AgentToolApproval?> AskAsync(AgentToolConsentRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The wait is cancellable, so a caller that gives up while queued never holds the gate.
        await _prompt.WaitAsync(cancellationToken).ConfigureAwait(false);
        Task<AgentToolApproval?> answered;
        try
        {
            answered = Start(request, cancellationToken);
        }
        catch
        {
            // The dialog could not even be started, so no continuation will release the gate: release it here.
            _prompt.Release();
            throw;
        }
        // The gate is released only when the dialog itself finishes, not when this caller stops
        // waiting, so a cancelled ask keeps later asks out until its dialog has closed.
        _ = answered.ContinueWith(static (task, gate) =>
        {
            // Reading the exception marks a faulted dialog task as observed, so an abandoned
            // failure does not surface as an unobserved task exception.
            _ = task.Exception;
            ((SemaphoreSlim)gate!).Release();
        }, _prompt, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        // Lets this caller stop waiting on cancellation even if the dialog has not closed yet.
        return await answered.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    private static Task<AgentToolApproval?> Start(AgentToolConsentRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Read at ask time because the main window may not exist yet or may have been replaced.
        Window window = App.MainAppWindow ?? throw new InvalidOperationException("Dalrenor has no open window to ask in");
        DispatcherQueue queue = window.DispatcherQueue;
        if (queue.HasThreadAccess) return ShowAsync(window, request, cancellationToken);

        // RunContinuationsAsynchronously keeps the awaiting worker code off the UI thread when the
        // answer is set there.
        var answer = new TaskCompletionSource<AgentToolApproval?>(TaskCreationOptions.RunContinuationsAsynchronously);
        bool queued = queue.TryEnqueue(new DispatcherQueueHandler(async () =>
        {
            // ConfigureAwait(true) keeps the rest of this handler on the dispatcher thread that
            // owns the dialog.
            try { answer.TrySetResult(await ShowAsync(window, request, cancellationToken).ConfigureAwait(true)); }
            catch (Exception failure) { answer.TrySetException(failure); }
        }));
        // TryEnqueue fails once the queue is shutting down, and then nothing would ever complete
        // the answer.
        if (!queued) throw new InvalidOperationException("Dalrenor's window is closing");
        return answer.Task;
    }

    // The dialog goes through AppDialog.Create — the single application seam for ContentDialog. primaryButtonText is what is specific to this dialog: it is the request's own action, not a verb like Apply or Export.
    private static async Task<AgentToolApproval?> ShowAsync(Window window, AgentToolConsentRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A window whose content is not yet loaded has no XamlRoot, so the dialog has nothing to
        // attach to.
        XamlRoot? root = window.Content is FrameworkElement content ? content.XamlRoot : null;
        if (root is null) throw new InvalidOperationException("Dalrenor has no open window to ask in");

        ContentDialog dialog = AppDialog.Create(root);
        dialog.Title = request.Title;
        dialog.Content = AgentConsentContent.Build(request, AgentConsentContent.ExternalIntro);
        dialog.PrimaryButtonText = request.Action;
        dialog.CloseButtonText = "Don't allow";
        // The default button is the refusal, so pressing Enter never approves.
        dialog.DefaultButton = ContentDialogButton.Close;

        // A cancelled ask hides the dialog from its own dispatcher, which lets the awaited ShowAsync below finish; a dialog that opens after cancellation hides itself at once.
        DispatcherQueue queue = window.DispatcherQueue;
        using CancellationTokenRegistration stop = cancellationToken.Register(() => queue.TryEnqueue(dialog.Hide));
        dialog.Opened += (_, _) => { if (cancellationToken.IsCancellationRequested) dialog.Hide(); };

        FlashIfInBackground(window);
        ContentDialogResult result;
        try { result = await dialog.ShowAsync(); }
        catch (Exception failure) when (failure is not OperationCanceledException) { throw new InvalidOperationException("another dialog is open in Dalrenor", failure); }
        // An ask cancelled after the user pressed the action still yields no approval.
        return result == ContentDialogResult.Primary && !cancellationToken.IsCancellationRequested ? new AgentToolApproval(request.Id) : null;
    }

    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FlashWindowInfo info);
    [StructLayout(LayoutKind.Sequential)]
    private struct FlashWindowInfo { public uint Size; public nint Window; public uint Flags; public uint Count; public uint Timeout; }
    private const uint FlashUntilForeground = 0x0000000C, FlashAll = 0x00000003;

    // Flash the taskbar button when the asking window is not in front, so a call that arrives while it is minimised or behind another window is noticed before it expires.
    private static void FlashIfInBackground(Window window)
    {
        try
        {
            nint handle = WinRT.Interop.WindowNative.GetWindowHandle(window);
            if (handle == nint.Zero || GetForegroundWindow() == handle) return;
            // Count and Timeout of zero together with FlashUntilForeground keep the button
            // flashing until the user brings the window forward.
            var info = new FlashWindowInfo { Size = (uint)Marshal.SizeOf<FlashWindowInfo>(), Window = handle, Flags = FlashAll | FlashUntilForeground, Count = 0, Timeout = 0 };
            FlashWindowEx(ref info);
        }
        catch
        {
            // A window that cannot be borrowed for the flash must never keep the question from being asked.
        }
    }
}
