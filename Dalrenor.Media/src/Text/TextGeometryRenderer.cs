/*
 * Turns a DirectWrite text layout into Direct2D path geometry that is stroked, filled or both.
 * Draw stores the target, brush and stroke settings in fields, then calls layout.Draw. DirectWrite
 * calls DrawGlyphRun back once per glyph run, and that method builds the run's outline and paints
 * it at the run's baseline. The fields are cleared afterwards, so one instance serves one Draw at
 * a time.
 */
using System.Numerics;
using SharpGen.Runtime;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.DCommon;

namespace Dalrenor.Media.Text;

/// <summary>
/// Converts a laid-out text run into Direct2D path geometry. Vortice's
/// <see cref="TextRendererBase"/> callback receives the real glyph outlines,
/// so the caller can fill or stroke them repeatedly without changing the
/// existing <see cref="IDWriteTextLayout"/>.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class TextGeometryRenderer : TextRendererBase
{
    private readonly ID2D1Factory _factory;
    private ID2D1RenderTarget? _target;
    private ID2D1Brush? _brush;
    private ID2D1StrokeStyle? _strokeStyle;
    private float _strokeWidth;
    private bool _fill;

    public TextGeometryRenderer(ID2D1Factory factory)
    {
        _factory = factory;
    }

    public void Draw(
        ID2D1RenderTarget target,
        IDWriteTextLayout layout,
        Vector2 origin,
        ID2D1Brush brush,
        float strokeWidth,
        ID2D1StrokeStyle? strokeStyle,
        bool fill)
    {
        _target = target;
        _brush = brush;
        _strokeWidth = strokeWidth;
        _strokeStyle = strokeStyle;
        _fill = fill;
        // The finally clears the per-call references even when layout.Draw throws, so a later
        // stray callback finds _target null and draws nothing.
        try
        {
            layout.Draw(
                nint.Zero,
                this,
                origin.X,
                origin.Y);
        }
        finally
        {
            _target = null;
            _brush = null;
            _strokeStyle = null;
        }
    }

    /// <summary>
    /// Returning true tells DirectWrite not to snap glyph positions to whole pixels, so outlines
    /// stay at fractional positions.
    /// </summary>
    public override RawBool IsPixelSnappingDisabled(nint clientDrawingContext) => true;

    public override Matrix3x2 GetCurrentTransform(nint clientDrawingContext) =>
        _target?.Transform ?? Matrix3x2.Identity;

    public override float GetPixelsPerDip(nint clientDrawingContext) => 1f;

    public override void DrawGlyphRun(
        nint clientDrawingContext,
        float baselineOriginX,
        float baselineOriginY,
        MeasuringMode measuringMode,
        Vortice.DirectWrite.GlyphRun glyphRun,
        GlyphRunDescription glyphRunDescription,
        SharpGen.Runtime.IUnknown? clientDrawingEffect)
    {
        // Callbacks outside Draw, and runs without a font face or glyphs, draw nothing.
        if (_target is null || _brush is null || glyphRun.FontFace is null) return;

        ushort[]? indices = glyphRun.Indices;
        if (indices is null || indices.Length == 0) return;

        using ID2D1PathGeometry geometry = _factory.CreatePathGeometry();
        using (ID2D1GeometrySink sink = geometry.Open())
        {
            // An odd BidiLevel marks right-to-left text; the outline is built at the run's em size
            // from its advances and offsets, relative to the baseline origin.
            glyphRun.FontFace.GetGlyphRunOutline(
                glyphRun.FontEmSize,
                glyphRun.Indices,
                glyphRun.Advances,
                glyphRun.Offsets,
                glyphRun.IsSideways,
                (glyphRun.BidiLevel & 1) != 0,
                sink);
            // The sink must be closed before the geometry can be drawn.
            sink.Close();
        }

        // The renderer already operates in text-local DIPs. Temporarily
        // anchor this run at its baseline, preserving every transform above.
        Matrix3x2 old = _target.Transform;
        // With System.Numerics row vectors the translation applies first, then the existing
        // transform.
        _target.Transform = Matrix3x2.CreateTranslation(baselineOriginX, baselineOriginY) * old;
        try
        {
            // A width of zero or less skips the outline; the stroke is drawn first, so a fill
            // drawn afterwards covers its inner half.
            if (_strokeWidth > 0)
            {
                if (_strokeStyle is not null)
                    _target.DrawGeometry(geometry, _brush, _strokeWidth, _strokeStyle);
                else
                    _target.DrawGeometry(geometry, _brush, _strokeWidth);
            }
            if (_fill)
                _target.FillGeometry(geometry, _brush);
        }
        finally
        {
            // The transform is restored even if drawing throws, so later runs and the caller see
            // the original transform.
            _target.Transform = old;
        }
    }
}
