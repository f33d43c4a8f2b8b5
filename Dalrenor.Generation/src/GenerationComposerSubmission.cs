/*
 * Turns a composer draft into a backend method name and JSON body, in two shapes. The hosted shape
 * carries a quote id and credit cap and leaves settings out. The legacy shape checks the prompt
 * and copies chosen settings and references for each kind. Neither call sends anything; both only
 * return the pair.
 */
using System.Text.Json.Nodes;
using Dalrenor.Core.Models;

namespace Dalrenor.Generation
{
    /// <summary>Builds hosted-backend submit outputs for a composer draft (model + settings → command + JSON body).</summary>
    public static class GenerationComposerSubmission
    {
        public static (string Method, JsonObject Body) BuildHostedMediaSubmit(
            GenerationKind kind,
            string quoteId,
            int maxCredits,
            string modelId,
            string operation,
            string prompt,
            bool acceptsPrompt)
        {
            var method = kind switch
            {
                GenerationKind.Video => "generate_video",
                GenerationKind.Audio => "generate_audio",
                GenerationKind.Upscale => "upscale_media",
                _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Hosted media submit supports video, audio, and upscale only."),
            };

            var body = new JsonObject
            {
                ["quoteId"]    = quoteId,
                ["maxCredits"] = maxCredits,
                ["model"]      = modelId,
                ["operation"]  = operation,
            };
            // Upscale bodies never get a prompt, and other kinds get it only when the model takes
            // one; the prompt is sent untrimmed here.
            if (method != "upscale_media" && acceptsPrompt)
                body["prompt"] = prompt;

            return (method, body);
        }

        public static (string Method, JsonObject Body) BuildLegacySubmit(
            GenerationKind kind,
            string modelId,
            string prompt,
            JsonObject settings,
            IReadOnlyList<string> references,
            ClipType? firstReferenceType)
        {
            var trimmed = prompt.Trim();
            // A blank or whitespace-only prompt is refused for every kind but upscale, which works
            // from its source alone.
            if (trimmed.Length == 0 && kind != GenerationKind.Upscale)
                throw new InvalidOperationException("Enter a prompt.");

            var body = new JsonObject { ["model"] = modelId };
            if (kind != GenerationKind.Upscale)
                body["prompt"] = trimmed;
            if ((kind == GenerationKind.Video || kind == GenerationKind.Audio)
                && settings["duration"] is { } durNode)
            {
                // The setting's text must be a whole positive number: 8 gives 8, while 0, -3 or
                // 2.5 throw.
                if (!int.TryParse(durNode.ToString(), out var dur) || dur <= 0)
                    throw new InvalidOperationException("Duration must be a positive number of seconds.");
                body["duration"] = dur;
            }
            if ((kind == GenerationKind.Image || kind == GenerationKind.Video)
                && settings["aspect_ratio"] is { } ratioNode)
            {
                body["aspectRatio"] = ratioNode.ToString();
            }
            if (kind == GenerationKind.Audio)
            {
                foreach (var key in new[] { "voice", "lyrics" })
                {
                    // The node already belongs to settings and a JsonNode can have only one
                    // parent, so a copy goes into the body.
                    if (settings[key] is { } n) body[key] = n.DeepClone();
                }
            }
            if (kind == GenerationKind.Video && references.Count > 0)
                body[firstReferenceType == ClipType.image ? "startFrameMediaRef" : "sourceVideoMediaRef"] = references[0];
            if (kind == GenerationKind.Upscale)
            {
                if (references.Count != 1)
                    throw new InvalidOperationException("Choose one source to upscale.");
                body["mediaRef"] = references[0];
            }
            // Unlike the hosted builder, any kind not listed falls to upscale_media here instead
            // of throwing.
            var method = kind switch
            {
                GenerationKind.Image => "generate_image",
                GenerationKind.Video => "generate_video",
                GenerationKind.Audio => "generate_audio",
                _ => "upscale_media",
            };
            return (method, body);
        }
    }
}
