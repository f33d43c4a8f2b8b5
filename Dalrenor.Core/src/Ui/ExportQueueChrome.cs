namespace Dalrenor.Core.Ui;

/// <summary>
/// What an export batch's one cancel control says about how many exports are waiting.
///
/// Presentation only: it never cancels anything itself.
/// </summary>
public static class ExportQueueChrome
{
    /// <summary>
    /// Whether the queue's single cancel control has anything to cancel.
    /// </summary>
    public static bool CanCancel(int pendingCount) => pendingCount > 0;

    /// <summary>
    /// The label for the queue's single cancel control.
    /// It names what that control actually cancels: one pending export,
    /// or every pending export in the queue.
    /// </summary>
    public static string CancelButtonLabel(int pendingCount) => pendingCount switch
    {
        <= 1 => "Cancel export",
        _ => $"Cancel all {pendingCount} exports",
    };

    /// <summary>
    /// Every pending export the queue's one cancel control should act on, in queue order.
    /// </summary>
    public static IReadOnlyList<string> JobsToCancel(IReadOnlyList<string> pendingIdsInQueueOrder) => pendingIdsInQueueOrder.Count switch
    {
        <= 0 => [],
        1 => [pendingIdsInQueueOrder[0]],
        _ => [.. pendingIdsInQueueOrder],
    };
}
