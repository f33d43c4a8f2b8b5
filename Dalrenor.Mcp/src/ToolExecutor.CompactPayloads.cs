/*
 * Builds the compact per-clip dictionaries that tool responses carry in place of full project
 * JSON. GetCompactClip assembles one entry: it calls GetCompactKeyframes and GetCompactEffects,
 * reads the clip's finished grade from a grades map keyed by clip id, and uses a LinkFold to nest
 * a linked audio partner through GetAudioSummary. GetColorObject and ParseCurvePoints turn a
 * clip's color.* effects and their JSON-encoded curves into one object. Numbers are compared with
 * a 0.0001 tolerance and rounded before output. GetTrackGaps separately reports the empty spans on
 * a track.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using Dalrenor.Core;
using Dalrenor.Core.Models;
using Dalrenor.Media;

namespace Dalrenor.Mcp;

public static partial class ToolExecutor
{
    // ── Compact payload builders ──────────────────────────────────────
    //
    // Tools that return project state emit these compact shapes instead of
    // the full project JSON: zero/false defaults are omitted, keyframes are
    // reduced to their value streams, effects keep only set params, color
    // effects fold into one object, and linked pairs fold.

    // Folded linked-audio pair as one nested object under its visual
    // clip's entry, differences-only against it. The partner keeps its
    // own id.
    private static Dictionary<string, object>
    GetAudioSummary(Clip partner, int trackIndex, Clip visual)
    {
        // Only id and track are always present; every other key appears when the partner differs,
        // either from the visual clip or from a fixed default.
        var o = new Dictionary<string, object> { ["id"] = partner.Id, ["track"] = trackIndex };
        // Start and duration are compared with the visual clip and written as a [start, end) pair:
        // a partner at start 100 with 120 frames under a 100-frame visual gives [100, 220].
        if (partner.StartFrame != visual.StartFrame
            || partner.DurationFrames != visual.DurationFrames)
            o["frames"] = new[] { partner.StartFrame,
                partner.StartFrame + partner.DurationFrames };
        // Trims and speed are compared with the visual clip, so a partner trimmed exactly like its
        // visual omits them even when they are non-zero.
        if (partner.TrimStartFrame != visual.TrimStartFrame)
            o["trimStartFrame"] = partner.TrimStartFrame;
        if (partner.TrimEndFrame != visual.TrimEndFrame)
            o["trimEndFrame"] = partner.TrimEndFrame;
        if (Math.Abs(partner.Speed - visual.Speed) > 0.0001)
            o["speed"] = Math.Round(partner.Speed, 3);
        // From here on the comparison is against fixed defaults (enabled, volume 1, no fades,
        // linear fade curves), not against the visual clip, so a partner at volume 0.5 emits 0.5
        // even when the visual is also at 0.5.
        if (!partner.Enabled)
            o["enabled"] = false;
        if (Math.Abs(partner.Volume - 1.0) > 0.0001)
            o["volume"] = Math.Round(partner.Volume, 3);
        if (partner.FadeInFrames != 0)
            o["fadeInFrames"] = partner.FadeInFrames;
        if (partner.FadeOutFrames != 0)
            o["fadeOutFrames"] = partner.FadeOutFrames;
        if (partner.FadeInInterpolation != Interpolation.linear)
            o["fadeInInterpolation"] = partner.FadeInInterpolation.ToString();
        if (partner.FadeOutInterpolation != Interpolation.linear)
            o["fadeOutInterpolation"] = partner.FadeOutInterpolation.ToString();
        // The partner's color.* effects do not appear here: GetCompactEffects skips them and no
        // color object is built for the partner.
        var audioKf = GetCompactKeyframes(partner);
        if (audioKf is not null && audioKf.Count > 0)
            o["keyframes"] = audioKf;
        var audioFx = GetCompactEffects(partner.Effects);
        if (audioFx is not null && audioFx.Count > 0)
            o["effects"] = audioFx;
        return o;
    }

    // Keyframe tracks, compacted to their value streams.
    private static Dictionary<string, List<object>>? GetCompactKeyframes(Clip c)
    {
        // The local Collect writes into this dictionary; when no track survives, null is returned
        // instead of an empty map.
        var keyframes = new Dictionary<string, List<object>>();
        // The third argument is the value that makes a track count as unchanged. Volume uses 0,
        // opacity 1 and rotation 0, while position, scale and crop pass null, so they are emitted
        // whenever active.
        Collect(c.VolumeTrack, "volume", 0.0, kf => new List<double> { kf.Value });
        Collect(c.OpacityTrack, "opacity", 1.0, kf => new List<double> { kf.Value });
        Collect(c.RotationTrack, "rotation", 0.0, kf => new List<double> { kf.Value });
        Collect(c.PositionTrack, "position", null, kf => new List<double>
            { kf.Value.A, kf.Value.B });
        Collect(c.ScaleTrack, "scale", null, kf => new List<double>
            { kf.Value.A, kf.Value.B });
        Collect(c.CropTrack, "crop", null, kf => new List<double>
            { kf.Value.Top, kf.Value.Right, kf.Value.Bottom, kf.Value.Left });
        return keyframes.Count > 0 ? keyframes : null;

        // One row per keyframe, as set_keyframes takes it: [frame, ...values, interpolation?], the
        // interpolation only when it isn't the default smooth. A track left wholly at its default is skipped.
        void Collect<T>(KeyframeTrack<T>? track, string key, double? defaultValue, Func<Keyframe<T>, List<double>> values)
        {
            // A missing or inactive track contributes nothing, whatever its keyframes.
            if (track is null || !track.IsActive) return;
            // A track is skipped only when every value of every keyframe is within 0.0001 of the
            // default: opacity rows 1.0, 1.0 are dropped, but 1.0, 0.5 keep the whole track.
            if (defaultValue is { } d && track.Keyframes.All(kf => values(kf).All(v => Math.Abs(v - d) < 0.0001))) return;
            keyframes[key] = track.Keyframes.Select(kf =>
            {
                // Rows are [frame, values rounded to 4 places, interpolation]. An opacity key at
                // frame 30 with value 0.5 and linear out gives [30, 0.5, "linear"]; with smooth
                // out it gives [30, 0.5]. Position rows carry two values and crop rows four.
                var row = new List<object> { kf.Frame };
                row.AddRange(values(kf).Select(v => (object)Math.Round(v, 4)));
                if (kf.InterpolationOut != Interpolation.smooth) row.Add(kf.InterpolationOut.ToString());
                return (object)row;
            }).ToList();
        }
    }

    // Non-color effects: params without a value omitted, animated params as
    // the literal "animated". Enabled omitted when true.
    private static List<Dictionary<string, object>>? GetCompactEffects(List<Effect>? effects)
    {
        // A null list gives null, and so does a list holding only color effects, because the
        // result stays empty.
        if (effects is null) return null;
        var result = new List<Dictionary<string, object>>();
        foreach (var fx in effects)
        {
            // Every type with the "color." prefix is left to GetColorObject.
            if (fx.Type.StartsWith("color.")) continue; // emitted via "color"
            var o = new Dictionary<string, object> { ["type"] = fx.Type };
            if (fx.Params is not null && fx.Params.Count > 0)
            {
                var ps = new Dictionary<string, object>();
                foreach (var p in fx.Params)
                {
                    var ep = p.Value;
                    // Precedence per param: an active keyframe track wins as "animated", then a
                    // string value, then a number rounded to 3 places. A param with none of these
                    // is left out, and "params" is omitted when none survive.
                    if (ep.Track is not null && ep.Track.IsActive) ps[p.Key] = "animated";
                    else if (ep.String is not null) ps[p.Key] = ep.String;
                    else if (ep.Value.HasValue) ps[p.Key] = Math.Round(ep.Value.Value, 3);
                }
                if (ps.Count > 0) o["params"] = ps;
            }
            // Enabled is written only as false, so its absence means enabled.
            if (!fx.Enabled) o["enabled"] = false;
            result.Add(o);
        }
        return result.Count > 0 ? result : null;
    }

    // The clip's color* effects fold into one "color" object, with params at
    // their defaults omitted. Curves pass through as [[x,y],...] lists; the
    // per-channel hue curves stay as a parsed blob.
    private static Dictionary<string, object>?
    GetColorObject(List<Effect>? effects)
    {
        // Null when no color.* effect exists, so callers can skip the "color" key entirely.
        if (effects is null || !effects.Any(e => e.Type.StartsWith("color.")))
            return null;
        var k = new Dictionary<string, object>();
        // Each slot holds the last value seen. When a type appears twice, the later effect
        // overwrites the earlier one, and a param whose Value is null leaves the slot null.
        double? exposure = null, contrast = null, saturation = null, vibrance = null;
        double? temperature = null, tint = null;
        double? highlights = null, shadows = null, blacks = null, whites = null;
        double? shadowsHue = null, shadowsAmount = null, shadowsLum = null;
        double? midsHue = null, midsAmount = null, midsGamma = null;
        double? highsHue = null, highsAmount = null, highsGain = null;
        string? lut = null;
        double? lutStrength = null;
        List<List<double>>? masterCurve = null, redCurve = null, greenCurve = null, blueCurve = null;
        Dictionary<string, List<List<double>>>? hueCurvesRaw = null;
        foreach (var fx in effects)
        {
            // Color types not listed in this switch pass through without effect, and they are not
            // emitted by GetCompactEffects either.
            switch (fx.Type)
            {
                case "color.exposure":
                    if (fx.Params.TryGetValue("ev", out var ev)) exposure = ev.Value;
                    break;
                case "color.temperature":
                    if (fx.Params.TryGetValue("temperature", out var t)) temperature = t.Value;
                    if (fx.Params.TryGetValue("tint", out var ti)) tint = ti.Value;
                    break;
                case "color.contrast":
                    if (fx.Params.TryGetValue("amount", out var ct)) contrast = ct.Value;
                    break;
                case "color.highlightsShadows":
                    if (fx.Params.TryGetValue("highlights", out var hl)) highlights = hl.Value;
                    if (fx.Params.TryGetValue("shadows", out var sh)) shadows = sh.Value;
                    break;
                case "color.blacksWhites":
                    if (fx.Params.TryGetValue("blacks", out var bl)) blacks = bl.Value;
                    if (fx.Params.TryGetValue("whites", out var wh)) whites = wh.Value;
                    break;
                case "color.vibrance":
                    if (fx.Params.TryGetValue("amount", out var vb)) vibrance = vb.Value;
                    break;
                case "color.saturation":
                    if (fx.Params.TryGetValue("amount", out var sa)) saturation = sa.Value;
                    break;
                case "color.wheels":
                    if (fx.Params.TryGetValue("shadowsHue", out var snh)) shadowsHue = snh.Value;
                    if (fx.Params.TryGetValue("shadowsAmount", out var sna)) shadowsAmount = sna.Value;
                    if (fx.Params.TryGetValue("shadowsLum", out var snl)) shadowsLum = snl.Value;
                    if (fx.Params.TryGetValue("midsHue", out var mh)) midsHue = mh.Value;
                    if (fx.Params.TryGetValue("midsAmount", out var ma)) midsAmount = ma.Value;
                    if (fx.Params.TryGetValue("midsGamma", out var mg)) midsGamma = mg.Value;
                    if (fx.Params.TryGetValue("highsHue", out var hh)) highsHue = hh.Value;
                    if (fx.Params.TryGetValue("highsAmount", out var ha)) highsAmount = ha.Value;
                    if (fx.Params.TryGetValue("highsGain", out var hg)) highsGain = hg.Value;
                    break;
                case "color.lut":
                    // The LUT path is read from the string value and the intensity from the
                    // numeric value of their params.
                    if (fx.Params.TryGetValue("path", out var lp))
                        lut = lp.String;
                    if (fx.Params.TryGetValue("intensity", out var li))
                        lutStrength = li.Value;
                    break;
                case "color.curves":
                    // The curve param holds a JSON document. A parse failure, or a non-numeric
                    // point, is swallowed, and any curves assigned before the failure are kept.
                    if (fx.Params.TryGetValue("curve", out var cp) && !string.IsNullOrEmpty(cp.String))
                    {
                        try
                        {
                            using var cd = JsonDocument.Parse(cp.String!);
                            var cr = cd.RootElement;
                            masterCurve = ParseCurvePoints(cr, "master");
                            redCurve = ParseCurvePoints(cr, "red");
                            greenCurve = ParseCurvePoints(cr, "green");
                            blueCurve = ParseCurvePoints(cr, "blue");
                        }
                        catch { }
                    }
                    break;
                case "color.hueCurves":
                    // Only the hueVsHue, hueVsSat and hueVsLum keys are copied. The blob replaces
                    // an earlier one only when at least one of them has points.
                    if (fx.Params.TryGetValue("curves", out var hp) && !string.IsNullOrEmpty(hp.String))
                    {
                        try
                        {
                            using var hd = JsonDocument.Parse(hp.String!);
                            var hr = hd.RootElement;
                            var blob = new Dictionary<string, List<List<double>>>();
                            var hueVsHue = ParseCurvePoints(hr, "hueVsHue");
                            if (hueVsHue is not null) blob["hueVsHue"] = hueVsHue;
                            var hueVsSat = ParseCurvePoints(hr, "hueVsSat");
                            if (hueVsSat is not null) blob["hueVsSat"] = hueVsSat;
                            var hueVsLum = ParseCurvePoints(hr, "hueVsLum");
                            if (hueVsLum is not null) blob["hueVsLum"] = hueVsLum;
                            if (blob.Any()) hueCurvesRaw = blob;
                        }
                        catch { }
                    }
                    break;
            }
        }
        // Omitting a param means "default"; a hue without its amount is dropped.
        SetIfPresent("exposure", exposure, defaultValue: null);
        SetIfPresent("contrast", contrast, defaultValue: null);
        SetIfPresent("saturation", saturation, defaultValue: null);
        SetIfPresent("vibrance", vibrance, defaultValue: null);
        SetIfPresent("temperature", temperature, defaultValue: null);
        SetIfPresent("tint", tint, defaultValue: null);
        SetIfPresent("highlights", highlights, defaultValue: null);
        SetIfPresent("shadows", shadows, defaultValue: null);
        SetIfPresent("blacks", blacks, defaultValue: null);
        SetIfPresent("whites", whites, defaultValue: null);
        SetIfPresent("shadowsHue", shadowsHue, defaultValue: null);
        // Amounts and shadowsLum drop at 0, and midsGamma and highsGain drop at 1. A hue has no
        // default and is filtered only by the pairing below.
        SetIfPresent("shadowsAmount", shadowsAmount, 0.0);
        SetIfPresent("shadowsLum", shadowsLum, 0.0);
        SetIfPresent("midsHue", midsHue, defaultValue: null);
        SetIfPresent("midsAmount", midsAmount, 0.0);
        SetIfPresent("midsGamma", midsGamma, 1.0);
        SetIfPresent("highsHue", highsHue, defaultValue: null);
        SetIfPresent("highsAmount", highsAmount, 0.0);
        SetIfPresent("highsGain", highsGain, 1.0);
        // A hue means nothing without its amount: shadowsHue 200 with shadowsAmount 0 loses both
        // keys, since the amount was omitted as default.
        if (!k.ContainsKey("shadowsAmount")) k.Remove("shadowsHue");
        if (!k.ContainsKey("midsAmount")) k.Remove("midsHue");
        if (!k.ContainsKey("highsAmount")) k.Remove("highsHue");
        if (masterCurve is not null) k["masterCurve"] = masterCurve;
        if (redCurve is not null) k["redCurve"] = redCurve;
        if (greenCurve is not null) k["greenCurve"] = greenCurve;
        if (blueCurve is not null) k["blueCurve"] = blueCurve;
        if (hueCurvesRaw is not null) k["hueCurvesRaw"] = hueCurvesRaw;
        // A LUT is written only with a non-empty path. A missing or null intensity becomes
        // strength 1.0.
        if (!string.IsNullOrEmpty(lut))
            k["lut"] = new Dictionary<string, object>
            {
                ["path"] = lut!,
                ["strength"] = Math.Round(lutStrength ?? 1.0, 3)
            };
        // Null also when color effects exist but everything in them sits at its default.
        return k.Count > 0 ? k : null;

        // A null default keeps every value that is present; otherwise a value at its default is omitted.
        void SetIfPresent(string key, double? value, double? defaultValue)
        {
            // For example, midsGamma 1.00005 is within 0.0001 of 1 and is omitted, while 1.2 is
            // written as 1.2.
            if (value is { } v && (defaultValue is not { } d || Math.Abs(v - d) > 0.0001))
                k[key] = Math.Round(v, 3);
        }
    }

    // Reads a curve's points, given as {x, y} objects or [x, y] arrays, as
    // rounded [x, y] lists; null when the curve is absent or empty.
    private static List<List<double>>? ParseCurvePoints(JsonElement root, string key)
    {
        // A missing key or a non-array value yields null, as does an array whose points are all
        // unreadable.
        if (root.TryGetProperty(key, out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            var cpoints = new List<List<double>>();
            foreach (var pt in arr.EnumerateArray())
            {
                // {"x":0.12345,"y":1} and [0.12345,1] both become [0.123, 1]. Points of any other
                // shape are skipped. GetDouble throws on a non-number, and the throw reaches the
                // caller.
                if (pt.ValueKind == JsonValueKind.Object && pt.TryGetProperty("x", out var xv)
                    && pt.TryGetProperty("y", out var yv))
                    cpoints.Add(new List<double> { Math.Round(xv.GetDouble(), 3), Math.Round(yv.GetDouble(), 3) });
                else if (pt.ValueKind == JsonValueKind.Array && pt.GetArrayLength() >= 2)
                    cpoints.Add(new List<double> { Math.Round(pt[0].GetDouble(), 3), Math.Round(pt[1].GetDouble(), 3) });
            }
            return cpoints.Any() ? cpoints : null;
        }
        return null;
    }

    // One clip entry, compact: linked partners fold under "audio", the clip's
    // grade goes under "color", image clips drop their trim frames, and
    // defaults are omitted.
    private static Dictionary<string, object>
    GetCompactClip(Clip c, LinkFold fold, Dictionary<string, Dictionary<string, object>> grades)
    {
        var keyframesObj = GetCompactKeyframes(c);
        // id, mediaRef and the [start, end) frame pair are always present; everything below is
        // conditional.
        var o = new Dictionary<string, object>
        {
            ["id"] = c.Id,
            ["mediaRef"] = c.MediaRef,
            ["frames"] = new[] { c.StartFrame, c.StartFrame + c.DurationFrames }
        };
        // Video is the implied media type, and sourceClipType appears only when it differs from
        // mediaType.
        if (c.MediaType != ClipType.video) o["mediaType"] = c.MediaType.ToString();
        if (c.SourceClipType != c.MediaType) o["sourceClipType"] = c.SourceClipType.ToString();
        // Image clips never emit trims, even when the stored values are non-zero.
        if (c.MediaType != ClipType.image)
        {
            if (c.TrimStartFrame != 0) o["trimStartFrame"] = c.TrimStartFrame;
            if (c.TrimEndFrame != 0) o["trimEndFrame"] = c.TrimEndFrame;
        }
        if (Math.Abs(c.Speed - 1.0) > 0.0001) o["speed"] = Math.Round(c.Speed, 3);
        if (Math.Abs(c.Volume - 1.0) > 0.0001) o["volume"] = Math.Round(c.Volume, 3);
        if (Math.Abs(c.Opacity - 1.0) > 0.0001) o["opacity"] = Math.Round(c.Opacity, 3);
        if (!c.Enabled) o["enabled"] = false;
        if (c.FadeInFrames != 0) o["fadeInFrames"] = c.FadeInFrames;
        if (c.FadeOutFrames != 0) o["fadeOutFrames"] = c.FadeOutFrames;
        if (c.FadeInInterpolation != Interpolation.linear) o["fadeInInterpolation"] = c.FadeInInterpolation.ToString();
        if (c.FadeOutInterpolation != Interpolation.linear) o["fadeOutInterpolation"] = c.FadeOutInterpolation.ToString();
        if (c.TextContent is not null) o["textContent"] = c.TextContent;
        if (c.CaptionGroupId is not null) o["captionGroupId"] = c.CaptionGroupId;
        // linkGroupId is withheld from clips listed in FoldedAudioIds and removed below from clips
        // that carry a folded partner. It survives only on linked clips that are on neither side
        // of a fold.
        if (c.LinkGroupId is not null && !fold.FoldedAudioIds.Contains(c.Id)) o["linkGroupId"] = c.LinkGroupId;
        // Text style and animation are placed as the stored JsonElement unchanged, but only when
        // it is neither JSON null nor undefined.
        if (c.TextStyle.HasValue && c.TextStyle.Value.ValueKind != JsonValueKind.Null && c.TextStyle.Value.ValueKind != JsonValueKind.Undefined)
            o["textStyle"] = c.TextStyle.Value;
        if (c.TextAnimation.HasValue && c.TextAnimation.Value.ValueKind != JsonValueKind.Null && c.TextAnimation.Value.ValueKind != JsonValueKind.Undefined)
            o["textAnimation"] = c.TextAnimation.Value;
        if (c.WordTimings is not null && c.WordTimings.Count > 0)
            o["wordTimings"] = c.WordTimings;
        // The grade is not computed here; a clip missing from grades simply has no "color" key.
        if (grades.TryGetValue(c.Id, out var colorObj))
            o["color"] = colorObj;
        if (keyframesObj is not null && keyframesObj.Count > 0)
            o["keyframes"] = keyframesObj;
        var fxList = GetCompactEffects(c.Effects);
        if (fxList is not null && fxList.Count > 0)
            o["effects"] = fxList;
        // The partner's frames, trims and speed are written relative to this clip, so the nested
        // "audio" object shows only the differences between the two clips.
        if (fold.PartnerByVisualId.TryGetValue(c.Id, out var partner))
        {
            o["audio"] = GetAudioSummary(partner.Audio, partner.TrackIndex, c);
            o.Remove("linkGroupId");
        }
        return o;
    }

    // Gaps between consecutive clips on one track, as [fromFrame, toFrame) pairs.
    // Caption clips (CaptionGroupId set) are left out; only plain clips break gaps.
    private static List<int[]> GetTrackGaps(Track track)
    {
        // Caption clips (non-empty CaptionGroupId) are dropped before sorting, so a caption alone
        // over an empty span does not close a gap.
        var sorted = track.Clips
            .Where(c => string.IsNullOrEmpty(c.CaptionGroupId))
            .Select(c => new[] { c.StartFrame, c.StartFrame + c.DurationFrames })
            .OrderBy(s => s[0])
            .ToList();
        var gaps = new List<int[]>();
        // end is the furthest end reached so far, which lets overlapping clips merge. For [0,50],
        // [40,60], [80,100], end goes 50, then 60, giving gap [60,80], then 100.
        int? end = null;
        foreach (var s in sorted)
        {
            // A gap needs a start strictly after end, so touching clips produce none. There is
            // never a gap before the first clip or after the last.
            if (end.HasValue && s[0] > end.Value) gaps.Add(new[] { end.Value, s[0] });
            // Math.Max keeps a short clip inside a longer one from pulling end back.
            end = Math.Max(end ?? s[1], s[1]);
        }
        return gaps;
    }
}
