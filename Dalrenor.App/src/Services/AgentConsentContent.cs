/*
 * Builds a consent dialog's body as a vertical panel: the given intro text, then one
 * label-over-value row for each request detail in the order Details yields them, then the note if
 * there is one. ExternalAgentConsent passes ExternalIntro and uses the returned panel as its
 * dialog content.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Dalrenor.App.Theme;
using Dalrenor.Core.Agent;

namespace Dalrenor.App.Services;

/// <summary>The body of a tool-call consent dialog: an intro line, each detail as a label over its value, and an optional note.</summary>
internal static class AgentConsentContent
{
    public const string InAppIntro = "The agent asked to do this. It runs only if you allow it, and only this once.";
    public const string ExternalIntro = "An agent connected over MCP asked to do this. It runs only if you allow it, and only this once.";

    public static StackPanel Build(AgentToolConsentRequest request, string intro)
    {
        ArgumentNullException.ThrowIfNull(request);
        // MaxWidth caps the panel at 304, so long text wraps instead of widening the dialog.
        var panel = new StackPanel { Spacing = 10, MaxWidth = 304 };
        panel.Children.Add(new TextBlock
        {
            Text = intro,
            FontSize = 12,
            Foreground = AppTheme.Text.SecondaryBrush,
            TextWrapping = TextWrapping.WrapWholeWords,
        });

        foreach (var (label, value) in request.Details)
        {
            var row = new StackPanel { Spacing = 2 };
            row.Children.Add(new TextBlock
            {
                Text = label,
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
            });
            // Values wrap, breaking long words if needed, and can be selected so long paths or
            // commands can be copied; labels do not wrap.
            row.Children.Add(new TextBlock
            {
                Text = value,
                FontSize = 12,
                Foreground = AppTheme.Text.PrimaryBrush,
                TextWrapping = TextWrapping.Wrap,
                IsTextSelectionEnabled = true,
            });
            panel.Children.Add(row);
        }

        string? note = request.Note;
        // A null or empty note adds nothing, so the panel ends at the last detail row.
        if (!string.IsNullOrEmpty(note))
        {
            panel.Children.Add(new TextBlock
            {
                Text = note,
                FontSize = 11,
                Foreground = AppTheme.Text.TertiaryBrush,
                TextWrapping = TextWrapping.WrapWholeWords,
            });
        }
        return panel;
    }
}
