/*
 * Decides, for one provider call, which images in a conversation are actually attached, and builds
 * the text notes that stand in for the rest. For walks the messages from newest to oldest,
 * spending at most eight image slots and a shared allowance of base64 characters. It records each
 * kept image object by reference. The send path then asks Keeps about each user attachment or
 * tool-result image, and Note or Omitted phrase what was dropped. NoImages keeps nothing because
 * its set stays empty, and its TextOnly flag switches the note's wording.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalrenor.Core.Agent;

/// <summary>
/// The image slots the wire protocol grants one provider call: what this call's
/// content may carry. A history holds many more images than that. Keep only the
/// most recent under the caps and leave the rest as text the assistant can still
/// read, describing what was there. Applied alike to conversations Dalrenor keeps
/// and to ACP sessions the client does.
/// </summary>
public sealed class AgentImageBudget
{
    /// <summary>
    /// Compared by reference, not by value, so two identical attachments in different messages are
    /// tracked separately, and Keeps is true only for the exact instance For saw.
    /// </summary>
    private readonly HashSet<object> _kept = new(ReferenceEqualityComparer.Instance);

    /// <summary>A budget that keeps nothing - applied when the provider takes no images at all, so a hosted client's history can never replay an image.</summary>
    public static AgentImageBudget NoImages { get; } = new() { TextOnly = true };

    /// <summary>True when the provider this serves images to rejects them outright: every one is withheld and the turn is told so.</summary>
    public bool TextOnly { get; private init; }

    /// <summary>The most recent images that still fit the caps, taken newest first while walking back.</summary>
    public static AgentImageBudget For(IReadOnlyList<AgentMessage> messages)
    {
        var budget = new AgentImageBudget();
        var sent = 0;
        // Base64 characters still allowed across every kept image; each kept image subtracts its
        // string length.
        long left = 2097152L;

        // What may still ride the user prompt - the one slot the protocol is certain
        // it carries. Only the current turn's prompt qualifies; once an assistant reply
        // follows, the user message has left that slot.
        int newSlot = messages.Count - 1;
        while (newSlot >= 0 && messages[newSlot].Role == AgentMessageRole.system) newSlot--;

        // Newest first, so when the caps run out it is the older images that turn into text.
        // Example: nine small images, one per message, means the eight newest are kept and the
        // oldest is skipped.
        for (var i = messages.Count - 1; i >= 0; i--)
        {
            var message = messages[i];
            if (message.Role == AgentMessageRole.system) continue;

            // Whether this message may still spend a slot at all. Anywhere past the
            // eight slots it can only be sent as text, however small it is.
            bool slotFree = i == newSlot && message.Role == AgentMessageRole.user;

            // Images may be null. Attachments on the current prompt skip both caps, yet they still
            // raise sent and lower left, which can fall below zero so that every older image is
            // then skipped.
            foreach (var image in message.Images ?? new List<AgentImageAttachment>())
            {
                var size = image.Base64?.Length ?? 0;
                // An empty or missing payload is never kept and spends nothing.
                if (string.IsNullOrEmpty(image.Base64)) continue;
                // A skipped image does not stop the walk: a smaller, older image can still fit
                // what remains of the allowance, as long as fewer than eight are kept.
                if (!slotFree && (sent >= 8 || size > left)) continue;

                budget._kept.Add(image);
                sent++;
                left -= size;
            }
            // Tool-result images never get the current-prompt exemption; they always face both
            // caps.
            foreach (var result in message.Blocks.Where(b => b.Kind == "toolResult"))
            foreach (var image in (result.Content ?? new List<AgentToolResultBlock>()).Where(c => c.Kind == "image" && !string.IsNullOrEmpty(c.Base64)))
            {
                var size = image.Base64!.Length;
                if (sent >= 8 || size > left) continue;

                budget._kept.Add(image);
                sent++;
                left -= size;
            }
        }

        return budget;
    }

    /// <summary>True when this call spends a slot on the image.</summary>
    public bool Keeps(AgentImageAttachment image) => _kept.Contains(image);

    /// <summary>True when this call spends a slot on the tool result's image.</summary>
    public bool Keeps(AgentToolResultBlock image) => _kept.Contains(image);

    /// <summary>The note that stands where an image now sits, naming what was there.</summary>
    public static string? Note(IReadOnlyList<int> omitted, int total, string where)
        => omitted.Count == 0
            ? null
            : $"[Dalrenor: {HostedImages.Positions(omitted, total)} {where} {(omitted.Count == 1 ? "is" : "are")} no longer attached.]";

    /// <summary>Like <see cref="Note"/>, but names the real reason when the provider takes no images at all: "no longer attached" would not be true, it was never sent.</summary>
    public string? Omitted(IReadOnlyList<int> omitted, int total, string where)
        => TextOnly
            ? omitted.Count == 0
                ? null
                : $"[Dalrenor: {HostedImages.Positions(omitted, total)} {where} {(omitted.Count == 1 ? "was" : "were")} not sent: this model does not take images.]"
            : Note(omitted, total, where);
}
