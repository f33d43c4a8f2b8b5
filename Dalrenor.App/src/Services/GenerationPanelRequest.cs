using Dalrenor.Generation;

namespace Dalrenor.App.Services;

/// <summary>A request to pre-fill the editor's Generation panel — for example from the timeline's Extend-with-AI button — describing which operation and clip to prepare.</summary>
public sealed record GenerationPanelRequest(
    GenerationKind Kind = GenerationKind.Video,
    string? MediaRef = null,
    string? Operation = null,
    string? Prompt = null);

/// <summary>Lets other panes ask the Editor's right panel to create a new Generation workspace and pre-fill one operation.</summary>
public static class GenerationPanelRequests
{
    /// <summary>Raised whenever something asks to pre-fill the Generation panel.</summary>
    public static event Action<GenerationPanelRequest>? Requested;

    public static void Open(GenerationPanelRequest request)
    {
        // Handlers run synchronously on the caller's thread; with no subscriber the request is
        // silently dropped.
        Requested?.Invoke(request);
    }
}
