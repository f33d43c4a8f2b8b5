/*
 * Interchange exports of one timeline for other editors: FCPXML (Final Cut Pro, DaVinci Resolve) and FCP7 XML
 * (xmeml). Both carry the video and audio clips that play a media file, placed by frame; what the formats here
 * don't carry (text clips, nested timelines, markers, transitions, offline media) is counted in the report.
 */
using System.Globalization;
using System.Xml.Linq;
using Dalrenor.Core.Export;
using Dalrenor.Core.IO;
using Dalrenor.Core.Models;

namespace Dalrenor.Media.Export;

/// <summary>The clips an interchange file carries, and the tally of what it leaves out.</summary>
internal sealed class InterchangeClips
{
    public sealed record Item(int TrackIndex, ClipType Kind, Clip Clip, string Path, string Name);

    public List<Item> Items { get; } = new();
    public List<InterchangeOmission> Omissions { get; } = new();
    public List<string> NotTransported { get; } = new();

    public static InterchangeClips Collect(Timeline timeline, MediaResolver resolver)
    {
        var result = new InterchangeClips();
        int text = 0, nested = 0, offline = 0;
        for (int t = 0; t < timeline.Tracks.Count; t++)
        {
            foreach (var clip in timeline.Tracks[t].Clips.OrderBy(c => c.StartFrame))
            {
                if (clip.MediaType == ClipType.sequence || clip.SourceClipType == ClipType.sequence) { nested++; continue; }
                if (clip.MediaType is not (ClipType.video or ClipType.audio or ClipType.image)) { text++; continue; }
                var entry = resolver.Entry(clip.MediaRef);
                var path = resolver.ResolvePath(entry);
                if (entry is null || path is null || !File.Exists(path))
                {
                    offline++;
                    result.NotTransported.Add(clip.Id);
                    continue;
                }
                result.Items.Add(new Item(t, clip.MediaType, clip, path, string.IsNullOrWhiteSpace(entry.Name) ? System.IO.Path.GetFileName(path) : entry.Name));
            }
        }
        void Omit(string kind, int count, string detail)
        {
            if (count > 0) result.Omissions.Add(new InterchangeOmission(kind, count, detail));
        }
        Omit("text clips", text, "Titles and captions are not written.");
        Omit("nested timelines", nested, "Nested timelines are not written.");
        Omit("offline clips", offline, "Clips whose media is offline are not written.");
        Omit("markers", timeline.Markers.Count, "Markers are not written.");
        Omit("transitions", timeline.ResolvedTransitions.Count, "Transitions are written as cuts.");
        return result;
    }

    public static string FileUrl(string path) => new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri;
}

/// <summary>FCPXML, with every clip connected to one gap that spans the timeline, one lane per track.</summary>
public static class FcpXmlExporter
{
    public static InterchangeExportReport Export(Timeline timeline, MediaResolver resolver, string outputPath,
        Func<string, Timeline?>? timelines = null, FcpXmlVersion version = FcpXmlVersion.V1_11,
        FcpXmlTarget target = FcpXmlTarget.Resolve)
    {
        var clips = InterchangeClips.Collect(timeline, resolver);
        var rate = timeline.Rate;
        string Time(long frames) => frames == 0 ? "0s" : $"{frames * rate.Denominator}/{rate.Numerator}s";

        var resources = new XElement("resources", new XElement("format", new XAttribute("id", "r0"),
            new XAttribute("frameDuration", $"{rate.Denominator}/{rate.Numerator}s"),
            new XAttribute("width", timeline.Width), new XAttribute("height", timeline.Height)));
        var assets = new Dictionary<string, string>(StringComparer.Ordinal);
        var gap = new XElement("gap", new XAttribute("name", "Gap"), new XAttribute("offset", "0s"),
            new XAttribute("start", "0s"), new XAttribute("duration", Time(Math.Max(1, timeline.TotalFrames))));
        int videoTracks = timeline.Tracks.Count(t => t.Type != ClipType.audio);
        foreach (var item in clips.Items)
        {
            if (!assets.TryGetValue(item.Path, out var assetId))
            {
                assetId = "r" + (assets.Count + 1);
                assets[item.Path] = assetId;
                resources.Add(new XElement("asset", new XAttribute("id", assetId), new XAttribute("name", item.Name),
                    new XAttribute("start", "0s"), new XAttribute("format", "r0"),
                    new XAttribute("hasVideo", item.Kind == ClipType.audio ? "0" : "1"),
                    new XAttribute("hasAudio", item.Kind == ClipType.image ? "0" : "1"),
                    new XElement("media-rep", new XAttribute("kind", "original-media"), new XAttribute("src", InterchangeClips.FileUrl(item.Path)))));
            }
            // Video tracks stack upward from lane 1 in track order; audio tracks go below the gap.
            int lane = item.Kind == ClipType.audio ? -(item.TrackIndex - videoTracks + 1) : videoTracks - item.TrackIndex;
            gap.Add(new XElement("asset-clip", new XAttribute("ref", assetId), new XAttribute("lane", lane),
                new XAttribute("name", item.Name), new XAttribute("offset", Time(item.Clip.StartFrame)),
                new XAttribute("start", Time(item.Clip.TrimStartFrame)), new XAttribute("duration", Time(item.Clip.DurationFrames))));
        }

        var document = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XDocumentType("fcpxml", null, null, null),
            new XElement("fcpxml", new XAttribute("version", version.ToRawValue()), resources,
                new XElement("library", new XElement("event", new XAttribute("name", "Dalrenor"),
                    new XElement("project", new XAttribute("name", timeline.Name),
                        new XElement("sequence", new XAttribute("format", "r0"), new XAttribute("tcStart", "0s"),
                            new XAttribute("duration", Time(Math.Max(1, timeline.TotalFrames))),
                            new XElement("spine", gap)))))));
        document.Save(outputPath);
        return new InterchangeExportReport
        {
            Format = $"FCPXML {version.ToRawValue()} ({(target == FcpXmlTarget.Fcp ? "Final Cut Pro" : "DaVinci Resolve")})",
            Omissions = clips.Omissions,
            NotTransported = clips.NotTransported,
        };
    }
}

/// <summary>FCP7 XML (xmeml version 4): one sequence, its video and audio tracks as clip items with their files.</summary>
public static class XmemlExporter
{
    public static InterchangeExportReport Export(Timeline timeline, MediaResolver resolver, string outputPath,
        Func<string, Timeline?>? timelines = null)
    {
        var clips = InterchangeClips.Collect(timeline, resolver);
        var rate = timeline.Rate;
        XElement Rate() => new("rate", new XElement("timebase", rate.Nominal),
            new XElement("ntsc", rate.Denominator == 1001 ? "TRUE" : "FALSE"));
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        XElement Track(IEnumerable<InterchangeClips.Item> items) => new("track", items.Select(item =>
        {
            var clip = item.Clip;
            var file = files.TryGetValue(item.Path, out var fileId)
                ? new XElement("file", new XAttribute("id", fileId))
                : new XElement("file", new XAttribute("id", files[item.Path] = "file-" + (files.Count + 1)),
                    new XElement("name", System.IO.Path.GetFileName(item.Path)),
                    new XElement("pathurl", InterchangeClips.FileUrl(item.Path)), Rate());
            return new XElement("clipitem", new XAttribute("id", "clipitem-" + clip.Id),
                new XElement("name", item.Name), new XElement("enabled", clip.Enabled ? "TRUE" : "FALSE"),
                new XElement("duration", clip.TrimStartFrame + clip.DurationFrames + clip.TrimEndFrame), Rate(),
                new XElement("start", clip.StartFrame), new XElement("end", clip.StartFrame + clip.DurationFrames),
                new XElement("in", clip.TrimStartFrame), new XElement("out", clip.TrimStartFrame + clip.DurationFrames), file);
        }));

        var byTrack = clips.Items.GroupBy(i => i.TrackIndex).OrderBy(g => g.Key).ToList();
        var document = new XDocument(new XDeclaration("1.0", "UTF-8", null), new XDocumentType("xmeml", null, null, null),
            new XElement("xmeml", new XAttribute("version", "4"),
                new XElement("sequence", new XAttribute("id", "sequence-1"), new XElement("name", timeline.Name),
                    new XElement("duration", timeline.TotalFrames), Rate(),
                    new XElement("media",
                        new XElement("video",
                            new XElement("format", new XElement("samplecharacteristics", Rate(),
                                new XElement("width", timeline.Width), new XElement("height", timeline.Height))),
                            byTrack.Where(g => timeline.Tracks[g.Key].Type != ClipType.audio).Select(g => Track(g))),
                        new XElement("audio", byTrack.Where(g => timeline.Tracks[g.Key].Type == ClipType.audio).Select(g => Track(g)))))));
        document.Save(outputPath);
        return new InterchangeExportReport
        {
            Format = "FCP7 XML",
            Omissions = clips.Omissions,
            NotTransported = clips.NotTransported,
        };
    }
}
