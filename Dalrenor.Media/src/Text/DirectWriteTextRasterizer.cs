/*
 * Renders caption text into a transparent, canvas-sized bitmap with Direct2D and DirectWrite and
 * returns it as straight-alpha BGRA bytes; it can also list the system font families. A rasterize
 * lays the text out in a wrapping box placed around a normalized centre point, then paints in a
 * fixed order: container background, shadow, word highlights or the sliding pill, then outlined
 * text. The text is drawn either as one layout or as one layout per word run, each with its own
 * transform, colour and opacity. Line ink bands and per-word ink rects, measured through extra
 * one-line layouts, size and place every highlight. The three factories are process-wide statics
 * created once, and all drawing and font enumeration runs under one lock. Blurred effects are
 * drawn into a separate tile, blurred on the CPU and composited back onto the canvas.
 */
using SharpGen.Runtime;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using Dalrenor.Core.Captions;
using Dalrenor.Core.Models;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using Vortice.WIC;
using AlphaMode = Vortice.DCommon.AlphaMode;
using BitmapInterpolationMode = Vortice.Direct2D1.BitmapInterpolationMode;
using CapStyle = Vortice.Direct2D1.CapStyle;
using DashStyle = Vortice.Direct2D1.DashStyle;
using FeatureLevel = Vortice.Direct2D1.FeatureLevel;
using FontStretch = Vortice.DirectWrite.FontStretch;
using FontStyle = Vortice.DirectWrite.FontStyle;
using FontWeight = Vortice.DirectWrite.FontWeight;
using LineJoin = Vortice.Direct2D1.LineJoin;
using DebugLevel = Vortice.Direct2D1.DebugLevel;
using Ex = Vortice.Direct2D1.D2D1;
using FactoryType = Vortice.Direct2D1.FactoryType;
using PixelFormat = Vortice.DCommon.PixelFormat;
using RGBA = Dalrenor.Core.Models.TextStyle.RGBA;

namespace Dalrenor.Media.Text;

/// <summary>
/// All members are static; the only shared state is the three factories and their two init flags,
/// so every entry point goes through EnsureFactories before it touches them.
/// </summary>
internal static class DirectWriteTextRasterizer
{
    // The Direct2D, DirectWrite and WIC factories are shared process-wide
    // statics; every rasterize serializes all factory/render-target use
    // under one lock.
    private static readonly object Gate = new();

    /// <summary>
    /// Set on the first EnsureFactories call and never cleared, so a failed creation is not retried
    /// for the life of the process.
    /// </summary>
    private static bool _initAttempted;
    /// <summary>
    /// True only once all three factories exist; EnsureFactories returns it directly on every later
    /// call.
    /// </summary>
    private static bool _ready;
    /// <summary>
    /// Multithreaded Direct2D factory for render targets, geometries, layers and stroke styles;
    /// null until EnsureFactories succeeds.
    /// </summary>
    private static ID2D1Factory? _d2d;
    /// <summary>
    /// DirectWrite factory for text formats, layouts and the system font collection.
    /// </summary>
    private static IDWriteFactory? _dwrite;
    /// <summary>
    /// WIC factory for the canvas bitmap and every blur tile.
    /// </summary>
    private static IWICImagingFactory? _wic;

    // Caption background padding around the text ink, in em.
    private const float BackgroundPadY = 0.16f;
    /// <summary>
    /// Extra horizontal pad in em, added on top of the vertical pad, so the box is always a little
    /// wider at the sides than above and below.
    /// </summary>
    private const float BackgroundPadXExtra = 0.08f;
    /// <summary>
    /// Corner radius in em for a background without a look, further limited to 35% of the box's
    /// shorter side.
    /// </summary>
    private const float BackgroundLegacyRadius = 0.12f;
    /// <summary>
    /// Roundness used when a look gives none; the radius becomes this fraction of half the padded
    /// ink height.
    /// </summary>
    private const float BackgroundDefaultRoundness = 0.2f;
    // Word highlights are intentionally tighter than the caption background.
    private const float HighlightPadY = 0.14f;
    /// <summary>
    /// Added to the vertical pad to get the horizontal one when a look sets its own padding.
    /// </summary>
    private const float HighlightPadXExtra = 0.03f;
    /// <summary>
    /// Word-box radius in em used only when there is no look, capped at 70% of the box's largest
    /// possible radius.
    /// </summary>
    private const float HighlightLegacyRadius = 0.16f;
    /// <summary>
    /// Fraction of the largest possible radius used when a look exists but leaves Roundness unset.
    /// </summary>
    private const float HighlightDefaultRoundness = 0.3f;
    /// <summary>
    /// Blur sigma in em for the glow material; highlight glows near a container edge are reduced
    /// further.
    /// </summary>
    private const float GlowSigma = 0.22f;
    private const float NestedRim = 0.08f;
    /// <summary>
    /// EndSnap thresholds in em: a leftover up to EndSnapNear is absorbed whole, one from
    /// EndSnapFar on is not absorbed at all.
    /// </summary>
    private const float EndSnapNear = 0.12f;
    private const float EndSnapFar = 0.3f;

    /// <summary>
    /// Returns false with a null result off Windows or when any step throws, including factory
    /// creation or a font that no candidate family can supply. On true, the result holds
    /// canvasWidth × canvasHeight straight-alpha BGRA pixels. Centre and box width are fractions of
    /// the canvas.
    /// </summary>
    public static bool TryRasterize(
        string text,
        TextStyle style,
        int canvasWidth,
        int canvasHeight,
        double layoutCenterX,
        double layoutCenterY,
        double boxWidthNorm,
        double boxHeightNorm,
        IReadOnlyList<TextWordRun>? wordRuns,
        TextHighlightOptions? highlight,
        out TextRasterization? result)
    {
        result = null;
        // The platform check comes first, so none of the Windows-only code below is reached
        // elsewhere.
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            result = RasterizeWindows(
                text, style, canvasWidth, canvasHeight,
                layoutCenterX, layoutCenterY, boxWidthNorm, boxHeightNorm,
                wordRuns, highlight);
            return true;
        }
        catch
        {
            return false; // Caller draws nothing; never crash the frame.
        }
    }

    /// <summary>
    /// Returns an empty list off Windows, when the factories can't be created, or when enumeration
    /// throws; otherwise returns the sorted, de-duplicated family names.
    /// </summary>
    public static IReadOnlyList<string> ListFamilyNames()
    {
        // EnsureFactories takes Gate itself and releases it before the lock below is taken.
        if (!OperatingSystem.IsWindows() || !EnsureFactories()) return Array.Empty<string>();
        // Font enumeration uses the shared factory, so it runs under the same lock.
        lock (Gate)
        {
            try { return ListFamilyNamesCore(); }
            catch { return Array.Empty<string>(); }
        }
    }

    /// <summary>
    /// Throws when the factories are missing, which TryRasterize turns into false. Every COM object
    /// created here is scoped by a using or by the finally below, so an exception mid-draw still
    /// releases it. The whole call holds Gate, so at most one frame is drawn at a time.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static TextRasterization RasterizeWindows(
        string text,
        TextStyle style,
        int canvasWidth,
        int canvasHeight,
        double layoutCenterX,
        double layoutCenterY,
        double boxWidthNorm,
        double boxHeightNorm,
        IReadOnlyList<TextWordRun>? wordRuns,
        TextHighlightOptions? highlight)
    {
        // These null checks repeat what _ready guarantees and let the compiler treat the factories
        // as non-null below.
        if (!EnsureFactories() || _d2d == null || _dwrite == null || _wic == null)
            throw new InvalidOperationException("DirectWrite is unavailable.");

        // One rasterize at a time across the whole process.
        lock (Gate)
        {
            // A null text becomes an empty layout, which still yields a fully transparent frame.
            text ??= "";
            // Font size is given for a 1080-line canvas and scaled by canvas height, with
            // FontScale floored at 0.05 and the result at 8 px: FontSize 48 and FontScale 1 on a
            // 720-line canvas give 48 × 0.667 = 32 px.
            float fontPx = (float)Math.Max(8,
                style.FontSize
                * Math.Max(0.05, style.FontScale)
                * (canvasHeight / 1080.0));
            // The wrap width is a clamped fraction of the canvas width: 0.8 of 1280 gives 1024 px,
            // a fraction of 0.01 is raised to 0.05, and the result is never below 8 px.
            float boxW = (float)Math.Max(8, canvasWidth * Math.Clamp(boxWidthNorm, 0.05, 1.0));
            // The layout height is the canvas height or 2 em, whichever is larger, so even on a
            // tiny canvas two lines fit.
            float availH = (float)Math.Max(fontPx * 2, canvasHeight);
            // Shadow offsets and blur are given for 1080 lines and are multiplied by this.
            float scale = (float)(canvasHeight / 1080.0);

            using IDWriteTextFormat format = CreateFormat(_dwrite, style, fontPx);
            // This wrapping format drives the visible layout; word-level measurement uses a
            // separate no-wrap format created later.
            format.WordWrapping = Vortice.DirectWrite.WordWrapping.Wrap;
            // Alignment applies inside the boxW-wide layout box, not across the canvas; any value
            // other than Left or Right centres.
            format.TextAlignment = style.Alignment switch
            {
                Dalrenor.Core.Models.TextAlignment.Left => Vortice.DirectWrite.TextAlignment.Leading,
                Dalrenor.Core.Models.TextAlignment.Right => Vortice.DirectWrite.TextAlignment.Trailing,
                _ => Vortice.DirectWrite.TextAlignment.Center,
            };
            // Near keeps the first line at the layout origin; vertical centring is done below by
            // placing the origin from the measured height.
            format.ParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment.Near;

            using IDWriteTextLayout layout = _dwrite.CreateTextLayout(text, format, boxW, availH);
            // Metrics are read once; Left is used only by the ink fallback further down.
            TextMetrics metrics = layout.Metrics;
            // Prefer the width including trailing whitespace when DirectWrite reports one.
            float layoutW = Math.Max(1f,
                metrics.WidthIncludingTrailingWhitespace > 0
                    ? metrics.WidthIncludingTrailingWhitespace
                    : metrics.Width);
            // Clamped to 1 so an empty text still gives a box with a positive height.
            float layoutH = Math.Max(1f, metrics.Height);
            // The centre is clamped into the canvas: 0.5 on a 1280-wide canvas lands at 640.
            float centerX = (float)(Math.Clamp(layoutCenterX, 0.0, 1.0) * canvasWidth);
            float centerY = (float)(Math.Clamp(layoutCenterY, 0.0, 1.0) * canvasHeight);
            // The wrap box, not the text, is centred horizontally: with centre 640 and boxW 1024,
            // originX is 128, and the alignment then places each line inside that box.
            float originX = centerX - boxW / 2f;
            // Vertically the measured text height is centred: 96 px of text around y 360 starts at
            // 312.
            float originY = centerY - layoutH / 2f;

            using IWICBitmap bitmap = _wic.CreateBitmap(
                (uint)canvasWidth, (uint)canvasHeight,
                Vortice.WIC.PixelFormat.Format32bppPBGRA, BitmapCreateCacheOption.CacheOnLoad);

            using ID2D1RenderTarget rt = _d2d.CreateWicBitmapRenderTarget(bitmap, RenderProperties());
            // Blur tiles use the same two antialiasing settings, so a blurred shadow has the same
            // shape as the text it sits under.
            rt.TextAntialiasMode = TextAntialiasMode.Grayscale;
            rt.AntialiasMode = AntialiasMode.PerPrimitive;
            // All drawing until EndDraw goes through this target; the helpers change its Transform
            // temporarily and put it back.
            rt.BeginDraw();
            // A transparent clear, so every pixel nothing draws on ends up as four zero bytes
            // after the straight-alpha copy.
            rt.Clear(new Color4(0, 0, 0, 0));

            // Per-call drawing state shared by every helper; disposing it releases the geometry
            // renderer and the round stroke style, not the render target.
            using var ctx = new DrawContext
            {
                Target = rt,
                CanvasWidth = canvasWidth,
                CanvasHeight = canvasHeight,
                FontPx = fontPx,
                Geometry = new TextGeometryRenderer(_d2d),
                // Round joins and caps for every outline stroke.
                RoundStroke = _d2d.CreateStrokeStyle(new StrokeStyleProperties
                {
                    StartCap = CapStyle.Round,
                    EndCap = CapStyle.Round,
                    DashCap = CapStyle.Round,
                    LineJoin = LineJoin.Round,
                    MiterLimit = 2.0f,
                    DashStyle = DashStyle.Solid,
                }),
            };

            // Fallback when the overhang metrics are unusable: metrics.Left and layoutW
            // horizontally, and the full layout height vertically.
            if (!TryGetLayoutInkBounds(layout, originX, originY, boxW, availH, out InkRect layoutInk))
                layoutInk = new InkRect(
                    originX + metrics.Left, originY,
                    originX + metrics.Left + layoutW, originY + layoutH);

            // Container fill drawn before everything else so the text sits on top of it.
            BoxShape? container = style.Background.Enabled
                ? DrawCaptionBackground(ctx, style, layoutInk)
                : null;

            // An empty run list counts as no runs, so the single-layout path below is used.
            var words = wordRuns is { Count: > 0 } ? wordRuns : null;
            // Null when there is no highlight at all, which also turns off the wipe and the pill.
            TextHighlightPill? pill = highlight?.Pill;
            List<WordItem>? items = null;
            IDWriteTextFormat? wordFormat = null;
            // Bands stay empty unless words or a pill need them.
            var bands = Array.Empty<LineInkBand>();
            try
            {
                // The no-wrap format measures single words and lines on their own, so their ink
                // does not depend on where the main layout wrapped.
                if (words != null || pill != null)
                {
                    // Non-wrapping format used to measure single words and lines.
                    wordFormat = CreateFormat(_dwrite, style, fontPx);
                    wordFormat.TextAlignment = Vortice.DirectWrite.TextAlignment.Leading;
                    wordFormat.ParagraphAlignment = Vortice.DirectWrite.ParagraphAlignment.Near;
                    wordFormat.WordWrapping = Vortice.DirectWrite.WordWrapping.NoWrap;
                    bands = MeasureLineInkBands(layout, wordFormat, text, originX, originY, boxW, availH, fontPx);
                }
                // Each word item owns a layout, so the list is built inside the try and released
                // by the finally below.
                if (words != null) items = BuildWordItems(layout, wordFormat!, text, words, bands, originX, originY, fontPx);
                // Shadow drawn before the highlight and the text so both land on top of it.
                if (style.Shadow.Enabled)
                    DrawShadow(ctx, style, layout, new Vector2(originX, originY), layoutInk, items, scale);

                // Without a look the highlight material is solid.
                BoxLook? look = highlight?.Look;
                string material = look?.EffectiveMaterial ?? "solid";
                // wordFormat exists whenever pill is non-null, so in practice this checks for a
                // visible pill colour.
                bool pillActive = pill?.Color is { A: > 0.001 } && wordFormat != null;
                // Resting word highlights, drawn only when there is no pill.
                bool wordUnderline = !pillActive && pill == null && items != null && items.Any(it => it.Run.Background is { A: > 0.001 });
                // Per-word backgrounds show only when there is no pill at all; a pill with a
                // transparent colour still suppresses them.
                LineWords? wordMeasures = null;
                (HighlightShape pill, float blend)? wiped = null;
                // Word measurements are made once here and shared by the pill and the word blocks.
                if (pillActive || wordUnderline)
                {
                    // LineWords measures spans on demand through fresh one-line layouts; nothing
                    // is measured up front.
                    wordMeasures = new LineWords(layout, wordFormat!, text, bands, originX, originY, fontPx);

                    // Highlights are clipped to the caption container, except for the underline material.
                    BoxShape? lineMask = material != "underline" && container is { } maskBox
                        ? maskBox
                        : null;
                    // The clip is the container's rounded rect; with the underline material, or
                    // without a container, nothing is clipped.
                    using var lineClip = lineMask is { } mask ? _d2d.CreateRoundedRectangleGeometry(Rounded(mask.Rect, mask.Radius)) : null;
                    // A layer is created only when there is a clip, and both being non-null
                    // decides the Push and the Pop below.
                    using var lineLayer = lineClip is not null ? rt.CreateLayer((Size?)null) : null;

                    if (lineClip is not null && lineLayer is not null)
                        rt.PushLayer(new LayerParameters
                        {
                            ContentBounds = new Rect(0, 0, canvasWidth, canvasHeight),
                            GeometricMask = lineClip,
                            MaskAntialiasMode = AntialiasMode.PerPrimitive,
                            MaskTransform = Matrix3x2.Identity,
                            Opacity = 1,
                            LayerOptions = LayerOptions.None,
                        }, lineLayer);
                    // PopLayer sits in a finally, so the layer stack is balanced before EndDraw
                    // even when a draw call throws.
                    try
                    {
                        // When the pill is active, per-word backgrounds are not drawn; otherwise
                        // each item paints its own block in list order.
                        if (pillActive)
                            wiped = DrawSlidingPill(ctx, wordMeasures, pill!.Value, look, lineMask);
                        else if (items != null)
                            foreach (var it in items) DrawWordBlock(ctx, wordMeasures, it, look, lineMask);
                    }
                    finally
                    {
                        if (lineClip is not null && lineLayer is not null)
                            rt.PopLayer();
                    }

                    // Redraws the container's glass rim on top, because the highlights drawn
                    // inside the clip cover the rim FillBox painted earlier.
                    if (lineMask is { } maskShape && style.BackgroundLook?.EffectiveMaterial == "glass")
                        DrawGlassEdge(ctx, rt, maskShape.Rect, maskShape.Radius, style.Background.Color);
                }

                // Word runs replace the whole-layout text: only the words in the items list are
                // drawn, each with its own layout.
                if (items != null)
                {
                    // While the pill moves, the words are re-rendered inside and
                    // outside its current shape.
                    if (wiped is { } wipe && wipe.blend > 0.001f && pill?.ActiveText is { } activeText)
                        DrawWipedWords(ctx, style, items, wipe.pill, activeText, wipe.blend);
                    else
                        foreach (var it in items)
                            DrawWordText(ctx, style, it);
                }
                else
                {
                    // Single-layout path: the outline goes first and the fill over it, so the fill
                    // covers the inner half of the stroke.
                    var origin = new Vector2(originX, originY);
                    if (style.Border.Enabled)
                        DrawOutline(ctx, style, layout, origin, opacity: 1f);

                    using var brush = rt.CreateSolidColorBrush(ToColor4(style.Color));
                    rt.DrawTextLayout(origin, layout, brush);
                }
            }
            finally
            {
                // Item layouts and the no-wrap format are released here even if drawing threw.
                if (items != null)
                    foreach (var it in items) it.Dispose();
                wordFormat?.Dispose();
            }

            // EndDraw flushes pending drawing into the WIC bitmap; its pixels are only complete
            // after this.
            rt.EndDraw();

            // Converts the premultiplied canvas to straight alpha for the caller.
            byte[] straightBgra = CopyStraightBgra(bitmap, canvasWidth, canvasHeight);
            return new TextRasterization(canvasWidth, canvasHeight, straightBgra);
        }
    }

    /// <summary>
    /// Premultiplied BGRA at 96 DPI, so one device-independent unit is one pixel and all layout
    /// coordinates are canvas pixels; used for the canvas and every blur tile.
    /// </summary>
    private static RenderTargetProperties RenderProperties() => new()
    {
        Type = RenderTargetType.Default,
        PixelFormat = new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied),
        DpiX = 96,
        DpiY = 96,
        Usage = RenderTargetUsage.None,
        MinLevel = FeatureLevel.Default,
    };

    /// <summary>
    /// Floating caption container: a filled box behind the text block, drawn
    /// before the glyphs so they overlay it. Geometry comes from the real ink
    /// bounds; without a look the legacy geometry is used.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static BoxShape? DrawCaptionBackground(DrawContext ctx, TextStyle style, InkRect ink)
    {
        var look = style.BackgroundLook;
        float fontPx = ctx.FontPx;
        var color = style.Background.Color;
        // A transparent colour draws nothing and returns null, which also turns off highlight
        // clipping for this frame.
        if (color.A <= 0.001) return null;

        float padY, padX;
        // Look padding is in em and clamped to 0..2: padding 0.25 at 32 px gives padY 8 and padX 8
        // + 2.56 = 10.56.
        if (look?.Padding is { } padEm && double.IsFinite(padEm))
        {
            padY = (float)Math.Clamp(padEm, 0, 2) * fontPx;
            padX = padY + fontPx * BackgroundPadXExtra;
        }
        else
        {
            // Without look padding at 32 px: padY max(3, 5.12) = 5.12 and padX max(4, 7.68) =
            // 7.68; the floors only matter below about 19 px.
            padY = Math.Max(3f, fontPx * BackgroundPadY);
            padX = Math.Max(4f, fontPx * (BackgroundPadY + BackgroundPadXExtra));
        }

        var material = look?.EffectiveMaterial ?? "solid";
        // The underline material returns null, so word highlights are then not clipped to any
        // container.
        if (material == "underline")
        {
            // Whole-box underline: a slim bar under the text's ink bottom.
            float growX = padX * 0.35f;
            // The bar reaches 35% of the horizontal pad past the ink on each side and starts just
            // below the ink bottom.
            DrawUnderlineBar(ctx, ctx.Target, ink.Left - growX, ink.Right + growX, ink.Bottom, look, color);
            return null;
        }

        // The full padded height, used to turn roundness into a radius: roundness 1 gives half
        // this height, a capsule.
        float inkH = ink.Height + 2f * padY;
        InkRect rect;
        float radius;
        if (look == null)
        {
            // Legacy geometry (no look).
            rect = new InkRect(ink.Left - padX, ink.Top - padY, ink.Right + padX, ink.Bottom + padY);
            // At 32 px this is 3.84 px, unless the box's shorter side is under about 11 px.
            radius = Math.Min(fontPx * BackgroundLegacyRadius, Math.Min(rect.Width, rect.Height) * 0.35f);
        }
        else
        {
            float t = look.Roundness is { } roundness && double.IsFinite(roundness)
                ? (float)Math.Clamp(roundness, 0.0, 1.0)
                : BackgroundDefaultRoundness;
            // With 30 px of ink and padY 5, inkH is 40, so the default roundness 0.2 gives a
            // radius of 4.
            radius = t * inkH / 2f;
            // Widen the pad so the corner arcs stay clear of the glyph ends.
            padX = Math.Max(padX, RoundedEndClearance(radius, padY));
            // RoundedEndClearance may have widened padX first: a radius of 10 with padY 4 needs at
            // least 2 px at the sides.
            rect = new InkRect(ink.Left - padX, ink.Top - padY, ink.Right + padX, ink.Bottom + padY);
            // The final clamp keeps the radius within half the shorter side, which the pad growth
            // alone can't guarantee for short text.
            radius = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2f);
        }

        // glowSigma matters only for the glow material.
        FillBox(ctx, ctx.Target, rect, radius, material, color, glowSigma: fontPx * GlowSigma);

        // PadY is kept so RestingHighlight can size its own inset from the container's sides.
        return new BoxShape(rect, radius, padY);
    }

    /// <summary>
    /// Draws the text silhouette in the shadow colour, offset and optionally blurred, before any
    /// highlight or text. With word items each word is drawn at its own transform and opacity, so
    /// the shadow follows scaled and shifted words.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void DrawShadow(
        DrawContext ctx,
        TextStyle style,
        IDWriteTextLayout layout,
        Vector2 origin,
        InkRect layoutInk,
        List<WordItem>? items,
        float canvasScale)
    {
        // OffsetY is negated, so a positive value moves the shadow up in the y-down canvas; both
        // offsets scale with canvas height.
        var offset = new Vector2(
            (float)style.Shadow.OffsetX * canvasScale,
            -(float)style.Shadow.OffsetY * canvasScale);
        // Half the scaled Blur becomes the Gaussian sigma: Blur 8 on a 1080-line canvas gives
        // sigma 4.
        float blur = (float)Math.Max(0, style.Shadow.Blur) * canvasScale * 0.5f;
        // With a border enabled the shadow includes the outline stroke.
        float outline = style.Border.Enabled ? OutlineStroke(style, ctx.FontPx) : 0f;

        // Paints the silhouette onto whichever target it is given; baseTransform is the canvas
        // transform for a direct draw or the tile offset inside DrawBlurred, and the target's
        // transform is restored afterwards.
        void DrawEmbossed(Vortice.Direct2D1.ID2D1RenderTarget target, Matrix3x2 baseTransform)
        {
            using var brush = target.CreateSolidColorBrush(ToColor4(style.Shadow.Color));
            var savedAtStart = target.Transform;
            try
            {
                if (items == null)
                {
                    // Matrix3x2 composes left to right, so the offset applies before the base
                    // transform.
                    target.Transform = Matrix3x2.CreateTranslation(offset) * baseTransform;
                    target.DrawTextLayout(origin, layout, brush);
                    // The outline stroke is added so a bordered text casts a shadow as wide as its
                    // outline.
                    if (outline > 0f) ctx.Geometry.Draw(target, layout, origin, brush, outline, ctx.RoundStroke, false);
                }
                else
                {
                    foreach (var item in items)
                    {
                        // The shadow of each word follows that word's opacity, clamped to 0..1.
                        brush.Opacity = (float)Math.Clamp(item.Run.Opacity, 0, 1);
                        // Word transform first, then the shadow offset, so the offset is not
                        // scaled with the word.
                        target.Transform = item.Transform * Matrix3x2.CreateTranslation(offset) * baseTransform;
                        target.DrawTextLayout(item.Origin, item.Layout, brush);
                        if (outline > 0f) ctx.Geometry.Draw(target, item.Layout, item.Origin, brush, outline, ctx.RoundStroke, false);
                    }
                }
            }
            finally
            {
                target.Transform = savedAtStart;
            }
        }

        // A sigma under 0.3 is drawn sharp, straight onto the canvas, without a tile.
        if (blur < 0.3f)
        {
            DrawEmbossed(ctx.Target, ctx.Target.Transform);
            return;
        }

        // Expand by the outline stroke, with extra room for transformed word items.
        float margin = outline + ctx.FontPx * (items is null ? 0.05f : 0.35f);
        // The margin is the outline plus 0.05 em, or 0.35 em when words may be scaled past the
        // measured ink; the bounds then grow only toward the offset, so with offset (6, -4) the
        // right edge gains 6 and the top gains 4.
        var bounds = new InkRect(
            layoutInk.Left - margin + Math.Min(0, offset.X),
            layoutInk.Top - margin + Math.Min(0, offset.Y),
            layoutInk.Right + margin + Math.Max(0, offset.X),
            layoutInk.Bottom + margin + Math.Max(0, offset.Y));

        DrawBlurred(ctx, bounds, blur, opacity: 1f, draw: DrawEmbossed);
    }

    /// <summary>Resting word highlight: the word's background color behind one word.</summary>
    [SupportedOSPlatform("windows")]
    private static void DrawWordBlock(DrawContext ctx, LineWords words, WordItem item, BoxLook? look, BoxShape? container)
    {
        var color = item.Run.Background;
        // Runs without a visible background colour draw nothing.
        if (color == null || color.A <= 0.001) return;

        // Gaps come from the neighbouring words, so adjacent blocks share the space between them.
        var shape = RestingHighlight(ctx.FontPx, look, item.Ink, item.Band, words.Gaps(item.Run.Start, item.Ink, item.Band), container);

        // Drawn in item space, after the item's own shift and scale.
        var save = ctx.Target.Transform;
        // item.Transform applies before the current transform, so the block scales and shifts with
        // its word.
        ctx.Target.Transform = item.Transform * save;
        try { DrawHighlight(ctx, ctx.Target, shape, look, color, container); }
        finally { ctx.Target.Transform = save; }
    }

    /// <summary>Word text in its animated style, optionally in an override color.</summary>
    [SupportedOSPlatform("windows")]
    private static void DrawWordText(
        DrawContext ctx,
        TextStyle style,
        WordItem item,
        RGBA? colorOverride = null)
    {
        // The override is the wipe colour inside the pill; otherwise the run's own colour is used.
        RGBA color = colorOverride ?? item.Run.Color;
        var save = ctx.Target.Transform;
        ctx.Target.Transform = item.Transform * save;
        try
        {
            float opacity = (float)Math.Clamp(item.Run.Opacity, 0, 1);
            // Contrast guard: the border fades out when the text color is
            // close to the border color.
            if (style.Border.Enabled)
            {
                // A contrast of 1.6 or less hides the border, 3.2 or more shows it fully, linear
                // between: a ratio of 2.4 gives half opacity.
                float borderMix = (float)Math.Clamp((ContrastRatio(color, style.Border.Color) - 1.6) / 1.6, 0.0, 1.0);
                if (borderMix > 0.01f)
                    DrawOutline(ctx, style, item.Layout, item.Origin, opacity * borderMix);
            }
            using var brush = ctx.Target.CreateSolidColorBrush(ToColor4(color));
            // Opacity sits on the brush, so the outline above carries its own opacity times the
            // border mix.
            brush.Opacity = opacity;
            ctx.Target.DrawTextLayout(item.Origin, item.Layout, brush);
        }
        finally
        {
            ctx.Target.Transform = save;
        }
    }

    /// <summary>
    /// Strokes the layout's glyph outlines in the border colour with round caps and joins; does
    /// nothing when the stroke width is zero.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void DrawOutline(DrawContext ctx, TextStyle style, IDWriteTextLayout layout, Vector2 origin, float opacity)
    {
        float stroke = OutlineStroke(style, ctx.FontPx);
        if (stroke <= 0f) return;

        using var brush = ctx.Target.CreateSolidColorBrush(ToColor4(style.Border.Color));
        brush.Opacity = opacity;
        ctx.Geometry.Draw(ctx.Target, layout, origin, brush, stroke, ctx.RoundStroke, false);
    }

    /// <summary>
    /// Outline width in em times the font size, doubled, and at least 1 px when positive: 0.05 at
    /// 32 px gives 3.2, 0.01 gives 1, and zero or negative gives 0.
    /// </summary>
    private static float OutlineStroke(TextStyle style, float fontPx)
    {
        float width = (float)style.EffectiveOutlineWidth * fontPx;
        return width <= 0f ? 0f : Math.Max(1f, width * 2f);
    }

    /// <summary>
    /// The animated highlight pill, moving from its previous word range to
    /// the current one.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static (HighlightShape pill, float blend)? DrawSlidingPill(
        DrawContext ctx,
        LineWords words,
        TextHighlightPill pill,
        BoxLook? look,
        BoxShape? container)
    {
        // Returns null and draws nothing for a transparent pill or a target range that can't be
        // measured, which also turns off the wipe.
        if (pill.Color.A <= 0.001) return null;
        if (!words.TryMeasure(pill.ToStart, pill.ToLength, out InkRect toInk, out LineInkBand toBand))
            return null;
        // The resting shape at the target range is both the default pose and the end of any
        // motion.
        var restTo = RestingHighlight(ctx.FontPx, look, toInk, toBand, words.Gaps(pill.ToStart, toInk, toBand), container);

        // Default pose: without a distinct FROM range the pill rests on the target.
        var drawn = restTo;
        float progress = (float)Math.Clamp(pill.Progress, 0, 1);
        var color = pill.Color;
        float drawnOpacity = 1f;

        // An identical FROM and TO range means there is no motion.
        bool hasFrom = !(pill.FromStart == pill.ToStart && pill.FromLength == pill.ToLength);
        // At progress 1 the pill already rests on the target, so no interpolation is needed.
        if (hasFrom && progress < 1f)
        {
            // Motion needs the FROM range on the same line as the target; otherwise the pill fades
            // in at the target.
            if (words.TryMeasure(pill.FromStart, pill.FromLength, out InkRect fromInk, out LineInkBand fromBand)
                && fromBand.Start == toBand.Start)
            {
                var restFrom = RestingHighlight(ctx.FontPx, look, fromInk, fromBand,
                    words.Gaps(pill.FromStart, fromInk, fromBand), container);

                // The leading edge moves first, the trailing edge follows later.
                float mover = (float)TextAnimator.Smoothstep(Math.Clamp(progress * 1.35f, 0f, 1f));
                // mover reaches 1 once progress is 1/1.35, about 0.74, while fadeIn only starts at
                // 0.25 and ends at 1, so the two edges move at different times.
                float fadeIn = (float)TextAnimator.Smoothstep(Math.Clamp((progress - 0.25f) / 0.75f, 0f, 1f));
                // Moving right, the right edge leads with mover and the left follows with fadeIn;
                // moving left, the roles swap.
                bool rightward = toInk.Left >= fromInk.Left;
                // Only the horizontal edges animate; top and bottom come from the target, which is
                // on the same line.
                var drawnBox = new InkRect(
                    Lerp(restFrom.Box.Left, restTo.Box.Left, rightward ? fadeIn : mover),
                    restTo.Box.Top,
                    Lerp(restFrom.Box.Right, restTo.Box.Right, rightward ? mover : fadeIn),
                    restTo.Box.Bottom);
                // The ink rect is interpolated the same way, so the underline material follows the
                // moving box.
                var drawnInk = new InkRect(
                    Lerp(restFrom.Ink.Left, restTo.Ink.Left, rightward ? fadeIn : mover),
                    restTo.Ink.Top,
                    Lerp(restFrom.Ink.Right, restTo.Ink.Right, rightward ? mover : fadeIn),
                    restTo.Ink.Bottom);
                // The radius blends on the mean of both curves and is then capped at half the
                // moving box's shorter side.
                float radius = Lerp(restFrom.Radius, restTo.Radius, (mover + fadeIn) / 2);
                drawn = new HighlightShape(drawnBox, Math.Min(radius, Math.Min(drawnBox.Width, drawnBox.Height) / 2), drawnInk);
            }
            else
            {
                // The origin can't be measured: fade in at the resting position.
                color = new RGBA { R = color.R, G = color.G, B = color.B, A = color.A * progress };
                // This opacity becomes the wipe blend, so the recoloured text fades in together
                // with the pill.
                drawnOpacity = progress;
            }
        }

        DrawHighlight(ctx, ctx.Target, drawn, look, color, container);
        // The drawn shape and its opacity drive DrawWipedWords.
        return (drawn, drawnOpacity);
    }

    /// <summary>
    /// Re-renders the words in two clipped passes: outside the pill's current
    /// shape in their own color, inside it blended toward the active-text color.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void DrawWipedWords(DrawContext ctx, TextStyle style, List<WordItem> items,
        HighlightShape pill, RGBA active, float blend)
    {
        var rt = ctx.Target;
        // _d2d is non-null here, since RasterizeWindows checked it before any drawing.
        using var shapeGeom = _d2d!.CreateRoundedRectangleGeometry(
            Rounded(pill.Box, pill.Radius));
        // The ground is the whole canvas minus the pill's current shape.
        using var groundGeom = _d2d.CreateRoundedRectangleGeometry(Rounded(
            new InkRect(0, 0, ctx.CanvasWidth, ctx.CanvasHeight), 0));
        // The ground is the canvas rect minus the pill, built by an Exclude combine into this path
        // geometry.
        using var pathGeom = _d2d.CreatePathGeometry();
        using (var sink = pathGeom.Open())
        {
            groundGeom.CombineWithGeometry(shapeGeom, CombineMode.Exclude, sink);
            // The sink must be closed before the path geometry can serve as a mask.
            sink.Close();
        }

        // Two passes with complementary masks touch each text pixel once: outside the pill in the
        // run colour, inside it blended toward the active colour by blend.
        foreach (var (clip, recolor) in new (ID2D1Geometry, bool)[] { (pathGeom, false), (shapeGeom, true) })
        {
            // One layer per pass, pushed and popped within the same iteration.
            using var layer = rt.CreateLayer((Size?)null);
            rt.PushLayer(new LayerParameters
            {
                ContentBounds = new Rect(0, 0, ctx.CanvasWidth, ctx.CanvasHeight),
                GeometricMask = clip,
                MaskAntialiasMode = AntialiasMode.PerPrimitive,
                MaskTransform = Matrix3x2.Identity,
                Opacity = 1,
                LayerOptions = LayerOptions.None,
            }, layer);
            try
            {
                foreach (var item in items)
                    DrawWordText(ctx, style, item,
                        colorOverride: recolor
                            ? TextAnimator.Lerp(item.Run.Color, active, blend)
                            : null);
            }
            finally
            {
                rt.PopLayer();
            }
        }
    }

    /// <summary>Effective horizontal and vertical highlight padding in pixels.</summary>
    private static (float padX, float padY) HighlightPads(BoxLook? look, float fontPx)
    {
        // With look padding 0.1 at 32 px: padY 3.2 and padX max(2, 3.2 + 0.96) = 4.16.
        if (look?.Padding is { } padEm && double.IsFinite(padEm))
        {
            float padY = (float)Math.Clamp(padEm, 0, 2) * fontPx;
            return (Math.Max(2f, padY + fontPx * HighlightPadXExtra), padY);
        }

        // Without look padding at 32 px: padY max(2, 4.48) = 4.48 and padX max(3, 5.44) = 5.44.
        float legacyPadY = Math.Max(2f, fontPx * HighlightPadY);
        return (Math.Max(3f, fontPx * 0.17f), legacyPadY);
    }

    /// <summary>
    /// The resting highlight shape for one ink span: vertical pad limited by
    /// the line band and the container, horizontal pad split with the
    /// neighboring words, and end-of-line snapping against the container.
    /// </summary>
    private static HighlightShape RestingHighlight(
        float fontPx, BoxLook? look, InkRect wordInk, LineInkBand band,
        (float left, float right) gaps, BoxShape? container)
    {
        var (padX, padY) = HighlightPads(look, fontPx);
        // The line band limits vertical growth, so highlights on adjacent lines never meet.
        float padTop = Math.Min(padY, band.MaxPadTop);
        float padBottom = Math.Min(padY, band.MaxPadBottom);

        const float margin = 0.08f; // Fraction of the font size kept clear of the container edge.
        float marginPx = fontPx * margin;
        if (container is { } cVert)
        {
            // Inside a container, the pad also stops marginPx short of its top and bottom and
            // never goes negative: a band top 20 px below the container top at 32 px allows 20 -
            // 2.56 = 17.44 px.
            padTop = Math.Max(0, Math.Min(padTop, band.Top - cVert.Rect.Top - marginPx));
            padBottom = Math.Max(0, Math.Min(padBottom, cVert.Rect.Bottom - band.Bottom - marginPx));
        }

        float top = band.Top - padTop;
        float bottom = band.Bottom + padBottom;

        float gapL = padX; // Edges contribute nothing.
        float gapR = padX;
        // A neighbour leaves half the space between them, so two adjacent highlights meet at most
        // at the midpoint: a 10 px gap allows 5 px on each side.
        if (float.IsFinite(gaps.left)) gapL = Math.Min(gapL, gaps.left / 2f);
        if (float.IsFinite(gaps.right)) gapR = Math.Min(gapR, gaps.right / 2f);

        // Distance between the highlight and the container's top or bottom edge.
        float rim = 0f;
        if (container is { } c)
        {
            // rim is the smaller distance from the highlight to the container's top or bottom,
            // used below to keep the corners nested in the container's.
            rim = Math.Max(0f, Math.Min(top - c.Rect.Top, c.Rect.Bottom - bottom));
            // Horizontal safe inset: with container PadY 5.12, padY 4.48 and marginPx 2.56 it is
            // min(5.12, max(2.56, 0.64)) = 2.56.
            float bandPadY = Math.Min(c.PadY, Math.Max(marginPx, c.PadY - padY));
            float left0 = c.Rect.Left + bandPadY;
            float right0 = c.Rect.Right - bandPadY;
            // Line ends without a neighbor snap toward the container's safe edge.
            if (!float.IsFinite(gaps.left))
            {
                // The reach toward left0 after the pad: at 32 px a leftover of 2 px is absorbed
                // whole, one of 12 px not at all.
                gapL += EndSnap(wordInk.Left - gapL - left0, fontPx);
            }

            if (!float.IsFinite(gaps.right))
            {
                gapR += EndSnap(right0 - (wordInk.Right + gapR), fontPx);
            }

            // Highlights never extend past the safe edges, even when that leaves a negative gap,
            // which is floored to zero below.
            gapL = Math.Min(gapL, wordInk.Left - left0);
            gapR = Math.Min(gapR, right0 - wordInk.Right);
        }

        gapL = Math.Max(0f, gapL);
        gapR = Math.Max(0f, gapR);
        var box = new InkRect(wordInk.Left - gapL, top, wordInk.Right + gapR, bottom);
        // Half the shorter side is the largest radius a rounded rect can take.
        float maxRadius = Math.Max(0f, Math.Min(box.Width, box.Height) / 2f);
        float radius;
        if (look?.Roundness is { } r && double.IsFinite(r))
        {
            // An explicit roundness is a fraction of maxRadius.
            radius = (float)Math.Clamp(r, 0, 1) * maxRadius;
        }
        else if (look == null)
        {
            radius = Math.Min(fontPx * HighlightLegacyRadius, maxRadius * 0.7f); // Legacy word box.
        }
        else
        {
            radius = HighlightDefaultRoundness * maxRadius;
        }

        // The radius follows at least the container's corner shrunk by rim, so the highlight's
        // corners sit inside a rounded container's.
        if (container is { } container2)
            radius = Math.Max(radius, container2.Radius - rim);
        // Then capped so no corner arc cuts into the word's ink, and at maxRadius.
        radius = Math.Min(radius, Math.Min(maxRadius, InkSafeRadius(box, wordInk)));

        // Applied after the ink cap, so near a rounded container this nesting radius can win over
        // the ink clearance, still within maxRadius.
        if (container is { } container3)
            radius = Math.Max(radius, Math.Min(maxRadius, ContainedRadius(container3.Radius, rim)));

        // The returned ink spans the word horizontally and the line band vertically, so underline
        // bars line up across the words of a line.
        return new HighlightShape(box, Math.Max(0f, radius), new InkRect(wordInk.Left, band.Top, wordInk.Right, band.Bottom));
    }

    /// <summary>
    /// End-of-line snap: a small leftover to the container's safe edge is
    /// absorbed fully, a large one not at all, with a smooth falloff between.
    /// </summary>
    private static float EndSnap(float leftover, float fontPx)
    {
        // A negative or zero leftover means the edge is already at or past the safe edge.
        if (leftover <= 0) return 0;
        float near = fontPx * EndSnapNear;
        float far = fontPx * EndSnapFar;
        if (leftover <= near) return leftover;
        if (leftover >= far) return 0;
        // Falloff between near and far: at 32 px near is 3.84 and far is 9.6, so a leftover of 6
        // gives 6 × 3.6 / 5.76 = 3.75; the curve equals the leftover at near and 0 at far, so it
        // has no jump.
        return leftover * (far - leftover) / (far - near);
    }

    /// <summary>Largest corner radius that keeps every corner arc clear of the ink.</summary>
    private static float InkSafeRadius(InkRect box, InkRect ink)
    {
        // For side distances ex and ey, an arc of radius r centred r inside the corner passes
        // through the ink corner when (r - ex)² + (r - ey)² = r²; the larger root is ex + ey +
        // √(2·ex·ey). With ex 4 and ey 2 that is 10, since 6² + 8² = 100.
        static float Corner(float ex, float ey)
        {
            ex = Math.Max(0f, ex);
            ey = Math.Max(0f, ey);
            return ex + ey + MathF.Sqrt(2f * ex * ey);
        }
        // Distances from each box side to the ink; each corner combines its two sides, and the
        // tightest corner decides.
        float ea = ink.Left - box.Left, eb = box.Right - ink.Right;
        float ec = ink.Top - box.Top, ed = box.Bottom - ink.Bottom;
        return Math.Min(
            Math.Min(Corner(ea, ec), Corner(eb, ec)),
            Math.Min(Corner(eb, ed), Corner(ea, ed)));
    }

    /// <summary>
    /// Corner radius for a box inset by `rim` inside a rounded container of
    /// radius `outerRadius`: r = (sqrt2(R-rim) - R)/(sqrt2 - 1).
    /// </summary>
    private static float ContainedRadius(float outerRadius, float rim)
    {
        float s = MathF.Sqrt(2f);
        // With container radius 20 and rim 4: (1.414 × 16 - 20) / 0.414 ≈ 6.3; the result is 0
        // once the rim reaches about 0.29 of the outer radius.
        return Math.Max(0f, (s * (outerRadius - rim) - outerRadius) / (s - 1f));
    }

    /// <summary>Horizontal inset of a rounded corner of the given radius at a height of padY from the box edge.</summary>
    private static float RoundedEndClearance(float radius, float padY)
    {
        // Zero when the pad is at least the radius, since the arc then ends above the text line.
        if (radius <= padY) return 0;
        float p = radius - padY;
        // Radius 10 with padY 4 gives 10 - √(100 - 36) = 2.
        return radius - MathF.Sqrt(Math.Max(0f, radius * radius - p * p));
    }

    /// <summary>Paints one word highlight in its material.</summary>
    [SupportedOSPlatform("windows")]
    private static void DrawHighlight(DrawContext ctx, ID2D1RenderTarget rt, HighlightShape shape, BoxLook? look, RGBA color, BoxShape? container)
    {
        // A transparent colour draws nothing for any material.
        if (color.A <= 0.001) return;

        var material = look?.EffectiveMaterial ?? "solid";

        // The underline material skips the box fill; the bar reaches 35% of the way from the ink
        // to the box edge on each side.
        if (material == "underline")
        {
            const float end = 0.35f;
            DrawUnderlineBar(ctx, rt,
                shape.Ink.Left - (shape.Ink.Left - shape.Box.Left) * end,
                shape.Ink.Right + (shape.Box.Right - shape.Ink.Right) * end,
                shape.Ink.Bottom, look, color);
            return;
        }

        float glowSigma = ctx.FontPx * GlowSigma;
        if (container is { } c)
        {
            // Keep the glow inside the container.
            float safe = Math.Max(0f, Math.Min(shape.Box.Top - c.Rect.Top, c.Rect.Bottom - shape.Box.Bottom));
            // The glow sigma is at most 45% of the room to the container's top or bottom and never
            // below 1: 6 px of room gives 2.7.
            glowSigma = Math.Min(glowSigma, Math.Max(1f, safe * 0.45f));
        }

        FillBox(ctx, rt, shape.Box, shape.Radius, material, color, glowSigma);
    }

    /// <summary>A thick underline just under the text's ink bottom, filled with the highlight color.</summary>
    [SupportedOSPlatform("windows")]
    private static void DrawUnderlineBar(DrawContext ctx, ID2D1RenderTarget rt,
        float left, float right, float inkBottom, BoxLook? look, RGBA color)
    {
        float fontPx = ctx.FontPx;
        // At 32 px the bar is 3.52 px high and starts 1.92 px under the ink.
        float height = Math.Max(2f, fontPx * 0.11f);
        float gap = Math.Max(1.5f, fontPx * 0.06f);
        var bar = new InkRect(left, inkBottom + gap, right, inkBottom + gap + height);
        // Roundness defaults to 1, which gives fully rounded ends; the radius is at most half the
        // bar height.
        float radius = (float)Math.Clamp(look?.Roundness ?? 1.0, 0.0, 1.0) * height / 2f;
        using var brush = rt.CreateSolidColorBrush(ToColor4(color));
        rt.FillRoundedRectangle(Rounded(bar, radius), brush);
    }

    /// <summary>One filled rounded box with a material treatment.</summary>
    [SupportedOSPlatform("windows")]
    private static void FillBox(DrawContext ctx, ID2D1RenderTarget rt, InkRect box, float radius, string material, RGBA color, float glowSigma)
    {
        float fontPx = ctx.FontPx;
        // Transparent or zero-size boxes draw nothing.
        if (color.A <= 0.001 || box.Width <= 0 || box.Height <= 0) return;

        // Clamped so Direct2D gets a radius no larger than half the shorter side.
        radius = Math.Clamp(radius, 0, Math.Min(box.Width, box.Height) / 2f);
        // One geometry serves every pass of the material, including the blur-tile callbacks.
        using var geom = _d2d!.CreateRoundedRectangleGeometry(Rounded(box, radius));

        switch (material)
        {
            case "gradient":
            {
                // Upper edge lifted toward white, lower edge deepened.
                var top = Mix(color, target: 1.0, amount: 0.30);
                // Mix moves each channel toward white or black: a channel of 0.5 becomes 0.65 at
                // the top and 0.39 at the bottom, with alpha kept.
                var bottom = Mix(color, target: 0.0, amount: 0.22);
                using var stops = rt.CreateGradientStopCollection(new[]
                {
                    new GradientStop(0f, ToColor4(top)),
                    new GradientStop(1f, ToColor4(bottom)),
                });
                // The gradient runs vertically across the box in the target's current coordinates.
                using var brush = rt.CreateLinearGradientBrush(
                    new LinearGradientBrushProperties(new Vector2(0, box.Top), new Vector2(0, box.Bottom)),
                    stops);
                rt.FillGeometry(geom, brush);
                break;
            }
            case "glass":
            {
                // Soft drop shadow, a translucent body, a white sheen and the edge highlight.
                float lift = fontPx * 0.05f;
                // The shadow body sits 0.05 em below the box.
                var bodyBox = new InkRect(box.Left, box.Top + lift, box.Right, box.Bottom + lift);
                var shadowColor = new RGBA { R = 0, G = 0, B = 0, A = 0.35 * color.A };
                // The current transform may hold a word item's transform; TransformBounds maps the
                // body into canvas space to size the blur tile, and the callback reapplies the
                // transform before the tile offset.
                Matrix3x2 local = rt.Transform;
                DrawBlurred(ctx, TransformBounds(bodyBox, local), fontPx * 0.12f, opacity: 1f, draw: (target, baseT) =>
                {
                    target.Transform = Matrix3x2.CreateTranslation(0, lift) * local * baseT;
                    using var brush = target.CreateSolidColorBrush(ToColor4(shadowColor));
                    target.FillGeometry(geom, brush);
                });

                // The body is drawn at 55% of the colour's alpha.
                var body = new RGBA { R = color.R, G = color.G, B = color.B, A = color.A * 0.55 };
                using (var brush = rt.CreateSolidColorBrush(ToColor4(body)))
                    rt.FillGeometry(geom, brush);

                // The sheen fades from 30% white at the top to clear at 55% of the height.
                using (var stops = rt.CreateGradientStopCollection(new[]
                {
                    new GradientStop(0f, new Color4(1, 1, 1, (float)(0.30 * color.A))),
                    new GradientStop(0.55f, new Color4(1, 1, 1, 0f)),
                }))
                using (var brush = rt.CreateLinearGradientBrush(
                    new LinearGradientBrushProperties(new Vector2(0, box.Top), new Vector2(0, box.Bottom)),
                    stops))
                    rt.FillGeometry(geom, brush);

                // The rim is drawn last so it lies over the sheen.
                DrawGlassEdge(ctx, rt, box, radius, color);
                break;
            }
            case "glow":
            {
                // Blurred halo under the solid fill.
                var save = rt.Transform;
                try
                {
                    var local = save;
                    var glowColor = new RGBA { R = color.R, G = color.G, B = color.B, A = Math.Min(1.0, color.A) };
                    // A sigma under 0.5 skips the halo and draws only the fill.
                    if (glowSigma >= 0.5f)
                        DrawBlurred(ctx, TransformBounds(box, local), glowSigma, opacity: 0.9f, draw: (target, baseT) =>
                        {
                            target.Transform = local * baseT;
                            using var brush = target.CreateSolidColorBrush(ToColor4(glowColor));
                            target.FillGeometry(geom, brush);
                        });
                    // The fill uses the caller's transform and lands on top of the halo.
                    rt.Transform = local;
                    using var brush2 = rt.CreateSolidColorBrush(ToColor4(color));
                    rt.FillGeometry(geom, brush2);
                }
                finally
                {
                    rt.Transform = save;
                }
                break;
            }
            default:
            {
                using var brush = rt.CreateSolidColorBrush(ToColor4(color));
                rt.FillGeometry(geom, brush);
                break;
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private static void DrawGlassEdge(DrawContext ctx, ID2D1RenderTarget rt, InkRect box, float radius, RGBA color)
    {
        float fontPx = ctx.FontPx;
        // The stroke is max(1, 0.025 em) wide and inset by half its width so it stays inside the
        // box, with the radius reduced by the same half; it is white at 45% of the colour's alpha.
        float lineW = Math.Max(1f, fontPx * 0.025f);
        float half = lineW / 2f;
        var edge = new InkRect(box.Left + half, box.Top + half, box.Right - half, box.Bottom - half);
        // Boxes thinner than the stroke draw no rim.
        if (edge.Width <= 0 || edge.Height <= 0) return;

        using var brush = rt.CreateSolidColorBrush(new Color4(1, 1, 1, (float)(0.45 * color.A)));
        rt.DrawRoundedRectangle(Rounded(edge, Math.Max(0, radius - half)), brush, lineW);
    }

    /// <summary>
    /// Renders into a padded transparent tile, blurs it and composites the
    /// tile onto the canvas at its position.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void DrawBlurred(
        DrawContext ctx,
        InkRect canvasBounds,
        float sigma,
        float opacity,
        Action<ID2D1RenderTarget, Matrix3x2> draw)
    {
        // A margin of three sigma plus 2 px holds the blur's spread: sigma 4 gives 14 px.
        int pad = (int)Math.Ceiling(sigma * 3f) + 2;
        // The tile is clamped to the canvas, so blur that would spread past the canvas edge is not
        // drawn.
        int left = Math.Clamp((int)Math.Floor(canvasBounds.Left) - pad, 0, ctx.CanvasWidth);
        int top = Math.Clamp((int)Math.Floor(canvasBounds.Top) - pad, 0, ctx.CanvasHeight);
        int right = Math.Clamp((int)Math.Ceiling(canvasBounds.Right) + pad, 0, ctx.CanvasWidth);
        int bottom = Math.Clamp((int)Math.Ceiling(canvasBounds.Bottom) + pad, 0, ctx.CanvasHeight);
        int tileW = right - left;
        int tileH = bottom - top;
        // A tile entirely off the canvas draws nothing.
        if (tileW <= 0 || tileH <= 0) return;

        // checked makes an oversized tile throw instead of wrapping to a wrong size.
        var tileBits = new byte[checked(tileW * tileH * 4)];
        using (var tileBitmap = _wic!.CreateBitmap(
            (uint)tileW, (uint)tileH, Vortice.WIC.PixelFormat.Format32bppPBGRA, BitmapCreateCacheOption.CacheOnLoad))
        {
            using (var tileRt = _d2d!.CreateWicBitmapRenderTarget(tileBitmap, RenderProperties()))
            {
                tileRt.TextAntialiasMode = TextAntialiasMode.Grayscale;
                tileRt.AntialiasMode = AntialiasMode.PerPrimitive;
                tileRt.BeginDraw();
                tileRt.Clear(new Color4(0, 0, 0, 0));
                // The callback gets this translation as its base transform, so canvas coordinates
                // land on the right tile pixels.
                draw(tileRt, Matrix3x2.CreateTranslation(-left, -top));
                tileRt.EndDraw();
            }
            // Rows are read with a 4-byte-per-pixel stride after the tile target is released.
            tileBitmap.CopyPixels((uint)(tileW * 4), tileBits);
        }

        // Blurred in the premultiplied form the tile was drawn in, which is also what the canvas
        // bitmap expects.
        TextBlur.BlurPremultiplied(tileBits, tileW, tileH, sigma);

        // The array is pinned because the bitmap is created from a raw pointer into it.
        var pinned = GCHandle.Alloc(tileBits, GCHandleType.Pinned);
        try
        {
            using var bitmap = ctx.Target.CreateBitmap(
                new SizeI(tileW, tileH),
                pinned.AddrOfPinnedObject(),
                (uint)(tileW * 4),
                new BitmapProperties(new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied), 96, 96));
            var savedTransform = ctx.Target.Transform;
            // An identity transform while compositing, since the tile's position is already in
            // canvas pixels; nearest-neighbour sampling is exact because the tile maps 1:1 to
            // pixels.
            ctx.Target.Transform = Matrix3x2.Identity;
            ctx.Target.DrawBitmap(bitmap,
                new Rect(left, top, tileW, tileH),
                Math.Clamp(opacity, 0f, 1f),
                BitmapInterpolationMode.NearestNeighbor,
                new Rect(0, 0, tileW, tileH));
            ctx.Target.Transform = savedTransform;
        }
        finally
        {
            pinned.Free();
        }
    }

    /// <summary>
    /// Ink bounds from DirectWrite's overhang metrics (offsets from the
    /// layout box). False when the result is not a finite, non-empty rect.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool TryGetLayoutInkBounds(
        IDWriteTextLayout layout, float originX, float originY,
        float layoutWidth, float layoutHeight, out InkRect bounds)
    {
        // Overhangs are distances from the layout box edges to the ink, subtracted at left and top
        // and added at right and bottom: a left overhang of -10 at origin 128 puts the ink's left
        // edge at 138.
        OverhangMetrics oh = layout.OverhangMetrics;
        float left = originX - oh.Left;
        float top = originY - oh.Top;
        float right = originX + layoutWidth + oh.Right;
        float bottom = originY + layoutHeight + oh.Bottom;
        if (float.IsFinite(left) && float.IsFinite(top) && float.IsFinite(right) && float.IsFinite(bottom)
            && right > left && bottom > top)
        {
            bounds = new InkRect(left, top, right, bottom);
            return true;
        }

        bounds = default;
        return false;
    }

    /// <summary>
    /// Visible glyph ink per line, plus the room each line has above and
    /// below before it meets the neighboring line's ink. Falls back to
    /// baseline-relative estimates when the ink can't be measured.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static LineInkBand[] MeasureLineInkBands(
        IDWriteTextLayout layout, IDWriteTextFormat wordFormat,
        string text, float originX, float originY,
        float boxW, float maxH, float fontPx)
    {
        // LineCount can be lower than what GetLineMetrics reports, so the call repeats with the
        // reported size when it needs more room.
        uint declared = Math.Max(1u, layout.Metrics.LineCount);
        var lines = new LineMetrics[declared];
        layout.GetLineMetrics(lines, out uint actual);
        if (actual > declared)
        {
            lines = new LineMetrics[actual];
            layout.GetLineMetrics(lines, out actual);
        }

        int count = (int)actual;
        // No lines gives no bands, and every band lookup then falls back to the span's own hit
        // box.
        if (count <= 0) return Array.Empty<LineInkBand>();

        var inkTops = new float[count];
        var inkBottoms = new float[count];
        var starts = new int[count];
        var ends = new int[count];
        // charCount walks the text line by line, so band ranges are contiguous and include
        // trailing whitespace and newlines.
        int charCount = 0;
        float lineTop = originY;
        var stretch = new LineMetrics[1];

        for (int i = 0; i < count; i++)
        {
            LineMetrics lm = lines[i];
            int len = (int)lm.Length;
            // glyphLen drops trailing whitespace and newlines, so only visible glyphs are
            // measured.
            int glyphLen = Math.Max(0, len - (int)lm.TrailingWhitespaceLength - (int)lm.NewlineLength);
            float baseline = lineTop + lm.Baseline;

            starts[i] = charCount;
            ends[i] = charCount + len;
            float inkTop, inkBottom;
            // With a single line, the whole layout's ink is already that line's ink, so no extra
            // layout is needed.
            if (count == 1 && TryGetLayoutInkBounds(layout, originX, originY, boxW, maxH, out InkRect single))
            {
                // A single line: the layout's own ink is the line's ink.
                inkTop = single.Top;
                inkBottom = single.Bottom;
            }
            else if (glyphLen > 0 && charCount + glyphLen <= text.Length)
            {
                // Measure the line's text in its own layout, widened by one
                // font size so it does not wrap, aligned on the line's baseline.
                float stretchW = boxW + fontPx;
                // The extra em of width and height keeps the line's ink inside the measuring box.
                float stretchH = lm.Height + fontPx;
                string lineText = text.Substring(charCount, glyphLen);
                using var stretchLayout = _dwrite!.CreateTextLayout(lineText, wordFormat, stretchW, stretchH);
                stretchLayout.GetLineMetrics(stretch, out uint stretchActual);
                float stretchBaseline = stretchActual > 0 ? stretch[0].Baseline : lm.Baseline;
                // originShift moves the measuring layout so that its baseline falls on this line's
                // baseline in canvas space.
                float originShift = baseline - stretchBaseline;
                if (TryGetLayoutInkBounds(stretchLayout, 0, originShift, stretchW, stretchH, out var inkBounds))
                {
                    inkTop = inkBounds.Top;
                    inkBottom = inkBounds.Bottom;
                }
                else
                {
                    // Fixed fractions of the font size above and below the baseline stand in when
                    // the ink can't be read.
                    inkTop = baseline - fontPx * 0.72f;
                    inkBottom = baseline + fontPx * 0.22f;
                }
            }
            else
            {
                inkTop = baseline - fontPx * 0.72f;
                inkBottom = baseline + fontPx * 0.22f;
            }

            // Ink shorter than 0.45 em is grown to cover at least half an em above the baseline
            // down to the baseline.
            if (inkBottom - inkTop < fontPx * 0.45f)
            {
                inkTop = Math.Min(inkTop, baseline - fontPx * 0.5f);
                inkBottom = Math.Max(inkBottom, baseline);
            }

            inkTops[i] = inkTop;
            inkBottoms[i] = inkBottom;
            charCount += len;
            lineTop += lm.Height;
        }

        var bands = new LineInkBand[count];
        for (int i = 0; i < count; i++)
        {
            float up = float.PositiveInfinity;
            float down = float.PositiveInfinity;
            // Each side gets half the ink gap to the neighbouring line minus 0.5 px, at least 1:
            // ink 12 px apart allows 5.5 px; the first and last lines stay unlimited outward.
            if (i > 0) up = Math.Max(1f, (inkTops[i] - inkBottoms[i - 1]) * 0.5f - 0.5f);
            if (i + 1 < count) down = Math.Max(1f, (inkTops[i + 1] - inkBottoms[i]) * 0.5f - 0.5f);
            bands[i] = new LineInkBand(starts[i], ends[i], inkTops[i], inkBottoms[i], up, down);
        }
        return bands;
    }

    /// <summary>
    /// Linear search over half-open ranges; an index past every band, such as the text length,
    /// takes the last band, and false comes only from an empty array.
    /// </summary>
    private static bool TryFindLineBand(LineInkBand[] bands, int charIndex, out LineInkBand band)
    {
        for (int i = 0; i < bands.Length; i++)
        {
            if (charIndex >= bands[i].Start && charIndex < bands[i].End)
            {
                band = bands[i];
                return true;
            }
        }
        if (bands.Length > 0)
        {
            band = bands[^1];
            return true;
        }
        band = default;
        return false;
    }

    /// <summary>
    /// Ink rect for one text span: the span's hit-test box, refined by the
    /// ink bounds of a one-line layout of the span's text, plus its line band.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static bool TryMeasureRange(
        IDWriteTextLayout layout, IDWriteTextFormat wordFormat, string text,
        int start, int length, LineInkBand[] bands,
        float originX, float originY, float fontPx,
        out InkRect ink, out LineInkBand band)
    {
        ink = default;
        band = default;
        // Spans outside the text are rejected before any layout call.
        if (start < 0 || length <= 0 || start + length > text.Length) return false;

        HitTestMetrics[] hits = layout.HitTestTextRange((uint)start, (uint)length, originX, originY);
        if (hits == null || hits.Length == 0) return false;
        // Only the first hit-test rect is used, so a span that wraps is measured by its part on
        // the first line.
        HitTestMetrics hit = hits[0];
        if (hit.Width <= 0 || hit.Height <= 0) return false;

        float width = hit.Width + fontPx;
        float height = hit.Height + fontPx;
        // A no-wrap layout of just the span, placed at its hit box, gives its tight ink; the hit
        // box itself is the fallback.
        using var wordLayout = _dwrite!.CreateTextLayout(text.Substring(start, length), wordFormat, width, height);
        ink = TryGetLayoutInkBounds(wordLayout, hit.Left, hit.Top, width, height, out InkRect wordInk)
            ? wordInk
            : new InkRect(hit.Left, hit.Top, hit.Left + hit.Width, hit.Top + hit.Height);
        // Without any bands, the span forms its own band with unlimited pad room.
        if (!TryFindLineBand(bands, start, out band))
            band = new LineInkBand(start, start + length, hit.Top, hit.Top + hit.Height,
                float.PositiveInfinity, float.PositiveInfinity);
        return true;
    }

    /// <summary>
    /// Builds one item per valid run, measured the same way as TryMeasureRange but keeping the word
    /// layout for drawing the word and its shadow. Out-of-range runs and runs without a visible hit
    /// box are skipped, so there may be fewer items than runs.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static List<WordItem> BuildWordItems(
        IDWriteTextLayout layout,
        IDWriteTextFormat wordFormat,
        string text,
        IReadOnlyList<TextWordRun> runs,
        LineInkBand[] bands,
        float originX,
        float originY,
        float fontPx)
    {
        var items = new List<WordItem>(runs.Count);
        foreach (var run in runs)
        {
            if (run.Start < 0 || run.Length <= 0 || run.Start + run.Length > text.Length)
                continue;

            HitTestMetrics[] hits = layout.HitTestTextRange(
                (uint)run.Start, (uint)run.Length, originX, originY);
            if (hits == null || hits.Length == 0) continue;
            HitTestMetrics hit = hits[0];
            if (hit.Width <= 0 || hit.Height <= 0) continue;

            // Padded one-line layout placed at the hit-test box.
            float width = hit.Width + fontPx;
            float height = hit.Height + fontPx;
            // Owned by the item that receives it and released when that item is disposed.
            var wordLayout = _dwrite!.CreateTextLayout(
                text.Substring(run.Start, run.Length), wordFormat, width, height);

            InkRect bounds = TryGetLayoutInkBounds(
                wordLayout, hit.Left, hit.Top, width, height, out InkRect wordInk)
                ? wordInk
                : new InkRect(hit.Left, hit.Top, hit.Left + hit.Width, hit.Top + hit.Height);
            if (!TryFindLineBand(bands, run.Start, out LineInkBand band))
                band = new LineInkBand(run.Start, run.Start + run.Length, hit.Top, hit.Top + hit.Height,
                    float.PositiveInfinity, float.PositiveInfinity);

            // Vertical shift, then uniform scale around the word's center.
            float shiftPx = (float)(run.OffsetY * fontPx);
            // The scale pivots on the ink's horizontal middle and the line band's vertical middle,
            // taken before the shift; OffsetY is in em, so -0.1 at 32 px lifts the word 3.2 px.
            var center = new Vector2((bounds.Left + bounds.Right) / 2f, (band.Top + band.Bottom) / 2f);
            // The scale is clamped to 0.05..8.
            float scale = (float)Math.Clamp(run.Scale, 0.05, 8.0);
            // Row-vector order: the shift applies first, then the scale about the unshifted
            // centre.
            var transform = Matrix3x2.CreateTranslation(0f, shiftPx) * Matrix3x2.CreateScale(scale, scale, center);

            items.Add(new WordItem
            {
                Run = run,
                Layout = wordLayout,
                Origin = new Vector2(hit.Left, hit.Top),
                Ink = bounds,
                Band = band,
                Transform = transform,
            });
        }

        return items;
    }

    /// <summary>
    /// A Vortice Rect is a position plus a size; negative sizes become 0, so an inverted InkRect
    /// yields an empty rect.
    /// </summary>
    private static Rect ToPixelRect(InkRect r)
        => new(r.Left, r.Top, Math.Max(0, r.Width), Math.Max(0, r.Height));

    /// <summary>
    /// Equal X and Y radii, with negative values raised to 0.
    /// </summary>
    private static RoundedRectangle Rounded(InkRect r, float radius)
        => new()
        {
            Rect = ToPixelRect(r),
            RadiusX = Math.Max(0, radius),
            RadiusY = Math.Max(0, radius),
        };

    /// <summary>Axis-aligned bounds of a local rect under a transform.</summary>
    private static InkRect TransformBounds(InkRect r, Matrix3x2 m)
    {
        var c1 = Vector2.Transform(new Vector2(r.Left, r.Top), m);
        var c2 = Vector2.Transform(new Vector2(r.Right, r.Top), m);
        var c3 = Vector2.Transform(new Vector2(r.Left, r.Bottom), m);
        var c4 = Vector2.Transform(new Vector2(r.Right, r.Bottom), m);
        return new InkRect(
            Math.Min(Math.Min(c1.X, c2.X), Math.Min(c3.X, c4.X)),
            Math.Min(Math.Min(c1.Y, c2.Y), Math.Min(c3.Y, c4.Y)),
            Math.Max(Math.Max(c1.X, c2.X), Math.Max(c3.X, c4.X)),
            Math.Max(Math.Max(c1.Y, c2.Y), Math.Max(c3.Y, c4.Y)));
    }

    /// <summary>
    /// Unclamped, so a t outside 0..1 extrapolates.
    /// </summary>
    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>WCAG 2.x contrast ratio of two colors.</summary>
    private static double ContrastRatio(RGBA a, RGBA b)
    {
        double la = TextAnimation.RelativeLuminance(a);
        double lb = TextAnimation.RelativeLuminance(b);
        // The ratio runs from 1 for equal luminance up to 21 for black against white, and the
        // order of the two colours does not matter.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    /// <summary>
    /// amount 0 keeps the colour and 1 reaches the target level; alpha is unchanged.
    /// </summary>
    private static RGBA Mix(RGBA c, double target, double amount)
        => new()
        {
            R = c.R + (target - c.R) * amount,
            G = c.G + (target - c.G) * amount,
            B = c.B + (target - c.B) * amount,
            A = c.A,
        };

    /// <summary>
    /// Bold when requested or when FontNameMap.ContainsBold says the name calls for it. Tries the
    /// candidate families in order and returns the first format DirectWrite accepts; the caller
    /// owns and disposes it. Rethrows the last failure, or throws a new one when there were no
    /// candidates.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static IDWriteTextFormat CreateFormat(IDWriteFactory factory, TextStyle style, float fontPx)
    {
        FontWeight weight = style.IsBold || FontNameMap.ContainsBold(style.FontName)
            ? FontWeight.Bold
            : FontWeight.Regular;
        FontStyle fontStyle = style.IsItalic ? FontStyle.Italic : FontStyle.Normal;
        Exception? last = null;
        foreach (var family in FontNameMap.CandidateFamilies(style.FontName))
        {
            try
            {
                return factory.CreateTextFormat(family, weight, fontStyle, FontStretch.Normal, fontPx);
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }

        throw last ?? new InvalidOperationException("No DirectWrite font family available.");
    }

    /// <summary>
    /// The sorted set is case-insensitive, so names that differ only in case appear once and the
    /// result comes out in sorted order.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static List<string> ListFamilyNamesCore()
    {
        var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        using IDWriteFontCollection collection = _dwrite!.GetSystemFontCollection(false);
        uint count = collection.FontFamilyCount;
        for (uint i = 0; i < count; i++)
        {
            using IDWriteFontFamily family = collection.GetFontFamily(i);
            using IDWriteLocalizedStrings strings = family.FamilyNames;
            uint index = 0;
            // The en-us name is preferred; otherwise the first localized name is used, and
            // families with no names are skipped.
            if (!strings.FindLocaleName("en-us", out index) && strings.Count > 0)
                index = 0;
            if (strings.Count == 0) continue;
            string name = strings.GetString(index);
            if (!string.IsNullOrWhiteSpace(name))
                names.Add(name);
        }

        return names.ToList();
    }

    /// <summary>
    /// Creates all three factories on the first call, under Gate; later calls return the stored
    /// outcome, so a failure holds for the whole process.
    /// </summary>
    private static bool EnsureFactories()
    {
        lock (Gate)
        {
            if (_ready) return true;
            if (_initAttempted) return false;
            _initAttempted = true;

            try
            {
                _d2d = Ex.D2D1CreateFactory<ID2D1Factory>(FactoryType.MultiThreaded, DebugLevel.None);
                _dwrite = DWrite.DWriteCreateFactory<IDWriteFactory>(Vortice.DirectWrite.FactoryType.Shared);
                _wic = new IWICImagingFactory();
                _ready = _d2d != null && _dwrite != null && _wic != null;
                return _ready;
            }
            catch
            {
                _ready = false;
                return false;
            }
        }
    }

    /// <summary>
    /// Each channel is clamped to 0..1 before the conversion to float.
    /// </summary>
    private static Color4 ToColor4(RGBA c)
        => new(
            (float)Math.Clamp(c.R, 0, 1),
            (float)Math.Clamp(c.G, 0, 1),
            (float)Math.Clamp(c.B, 0, 1),
            (float)Math.Clamp(c.A, 0, 1));

    /// <summary>
    /// Reads the canvas as premultiplied BGRA and divides colour by alpha in place: B 64 at alpha
    /// 128 becomes 64 × 255 / 128 = 127. Fully transparent pixels get zero colour and opaque ones
    /// are left as they are.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static byte[] CopyStraightBgra(IWICBitmap bitmap, int width, int height)
    {
        // checked makes an oversized canvas throw instead of wrapping to a wrong buffer size.
        int rowBytes = checked(width * 4);
        var bytes = new byte[checked(rowBytes * height)];
        bitmap.CopyPixels((uint)rowBytes, bytes);

        for (int i = 0; i < bytes.Length; i += 4)
        {
            byte a = bytes[i + 3];
            if (a == 0)
            {
                bytes[i] = 0;
                bytes[i + 1] = 0;
                bytes[i + 2] = 0;
            }
            else if (a != 255)
            {
                bytes[i] = (byte)Math.Min(255, bytes[i] * 255 / a);
                bytes[i + 1] = (byte)Math.Min(255, bytes[i + 1] * 255 / a);
                bytes[i + 2] = (byte)Math.Min(255, bytes[i + 2] * 255 / a);
            }
        }

        return bytes;
    }

    /// <summary>Axis-aligned rectangle in canvas pixels.</summary>
    private readonly record struct InkRect(float Left, float Top, float Right, float Bottom)
    {
        /// <summary>
        /// Width and Height are not clamped and go negative for inverted rects; callers clamp where
        /// it matters.
        /// </summary>
        public float Width => Right - Left;
        public float Height => Bottom - Top;
    }

    /// <summary>A rounded box: rect + corner radius + the vertical pad used to make it.</summary>
    private readonly record struct BoxShape(InkRect Rect, float Radius, float PadY);

    /// <summary>A highlight shape: drawn box + radius + the word's own ink.</summary>
    private readonly record struct HighlightShape(InkRect Box, float Radius, InkRect Ink);

    /// <summary>Band: char range + its line's ink vertical extent + room available for pad growth.</summary>
    private readonly record struct LineInkBand(
        int Start,
        int End,
        float Top,
        float Bottom,
        float MaxPadTop,
        float MaxPadBottom);

    /// <summary>One annotated word drawn with the per-run text animation.</summary>
    private sealed class WordItem : IDisposable
    {
        /// <summary>
        /// Supplies this word's colour, background, opacity, scale and vertical offset.
        /// </summary>
        public required TextWordRun Run { get; init; }
        /// <summary>
        /// Owned by the item; Dispose releases it.
        /// </summary>
        public required IDWriteTextLayout Layout { get; init; }
        /// <summary>
        /// Top-left of the word's hit box in canvas pixels, where its layout is drawn.
        /// </summary>
        public required Vector2 Origin { get; init; }
        /// <summary>
        /// Ink bounds before the item transform is applied.
        /// </summary>
        public required InkRect Ink { get; init; }
        public required LineInkBand Band { get; init; }
        /// <summary>
        /// Shift-then-scale applied ahead of the target's current transform for everything drawn
        /// for this word: shadow, block and text.
        /// </summary>
        public required Matrix3x2 Transform { get; init; }

        public void Dispose()
        {
            Layout.Dispose();
        }
    }

    /// <summary>
    /// Per-rasterize state handed to every draw helper; it does not own Target, which
    /// RasterizeWindows disposes.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private sealed class DrawContext : IDisposable
    {
        /// <summary>
        /// Every helper that changes its Transform restores it.
        /// </summary>
        public required ID2D1RenderTarget Target { get; init; }
        public required int CanvasWidth { get; init; }
        public required int CanvasHeight { get; init; }
        /// <summary>
        /// Font size in pixels, the unit behind every em-based pad, radius and sigma.
        /// </summary>
        public required float FontPx { get; init; }
        public required TextGeometryRenderer Geometry { get; init; }
        /// <summary>
        /// Round joins keep thick outlines from forming sharp miter points at glyph corners.
        /// </summary>
        public required ID2D1StrokeStyle RoundStroke { get; init; }

        public void Dispose()
        {
            Geometry.Dispose();
            RoundStroke.Dispose();
        }
    }

    /// <summary>
    /// One layout's words, measured through <see cref="TryMeasureRange"/>,
    /// with the word spans of the text for neighbor lookups.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private sealed class LineWords
    {
        private readonly IDWriteTextLayout _layout;
        private readonly IDWriteTextFormat _wordFormat;
        private readonly string _text;
        private readonly LineInkBand[] _bands;
        private readonly float _originX, _originY, _fontPx;
        /// <summary>
        /// Word spans of the whole text in order, so a span's list neighbours are the previous and
        /// next words.
        /// </summary>
        private readonly List<(int Start, int Length)> _spans;

        public LineWords(IDWriteTextLayout layout, IDWriteTextFormat wordFormat,
            string text, LineInkBand[] bands,
            float originX, float originY, float fontPx)
        {
            _layout = layout;
            _wordFormat = wordFormat;
            _text = text;
            _bands = bands;
            _originX = originX;
            _originY = originY;
            _fontPx = fontPx;
            _spans = TextAnimator.WordSpans(text);
        }

        /// <summary>
        /// Every call builds a fresh measuring layout; nothing is cached between calls.
        /// </summary>
        public bool TryMeasure(int start, int length, out InkRect ink, out LineInkBand band)
            => TryMeasureRange(_layout, _wordFormat, _text, start, length, _bands,
                _originX, _originY, _fontPx, out ink, out band);

        /// <summary>
        /// Distance to the neighboring words on the same line on each side of
        /// the span; infinite where there is none.
        /// </summary>
        public (float left, float right) Gaps(int start, InkRect ink, LineInkBand band)
        {
            float gapLeft = float.PositiveInfinity, gapRight = float.PositiveInfinity;
            // Only a span that starts exactly at start is found; any other start gives infinite
            // gaps on both sides.
            int index = _spans.FindIndex(s => s.Start == start);
            if (index < 0) return (gapLeft, gapRight);
            // Only the immediate previous and next words count, and only when they are measured on
            // the same line.
            foreach (int n in new[] { index - 1, index + 1 })
            {
                if (n < 0 || n >= _spans.Count) continue;
                if (!TryMeasure(_spans[n].Start, _spans[n].Length, out InkRect nIn, out LineInkBand nb) || nb.Start != band.Start) continue;
                // The side is decided by comparing centers, so overlapping ink
                // still belongs to exactly one side.
                float neighborCenter = (nIn.Left + nIn.Right) / 2;
                float center = (ink.Left + ink.Right) / 2;
                // Overlapping ink gives a gap of 0 rather than a negative one.
                if (neighborCenter < center) gapLeft = Math.Min(gapLeft, Math.Max(0, ink.Left - nIn.Right));
                else gapRight = Math.Min(gapRight, Math.Max(0, nIn.Left - ink.Right));
            }

            return (gapLeft, gapRight);
        }
    }
}
