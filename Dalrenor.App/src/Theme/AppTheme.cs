using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Dalrenor.App.Theme;

/// <summary>Normative R3 tokens (doc/R3-UI.md). XAML may only reference these keys.</summary>
public static class AppTheme
{
    /// <summary>
    /// Every brush token shares one SolidColorBrush instance per property, created once on first
    /// access to the owning class, so changing a brush's Color at runtime changes every element
    /// that uses it. WinUI brushes belong to the UI thread, so the first access must happen on that
    /// thread.
    /// </summary>
    private static SolidColorBrush Brush(Color color) => new(color);

    /// <summary>Normative R3 background surfaces.</summary>
    public static class Background
    {
        /// <summary>
        /// This is an expression-bodied property, so it always returns the current Raised value
        /// rather than a copy taken at initialization; it has no brush of its own.
        /// </summary>
        public static Color Placeholder => Raised;   // T-01

        public static Color Base { get; } = Color.FromArgb(0xFF, 0x0B, 0x0B, 0x0D);            // T-02
        public static Color Surface { get; } = Color.FromArgb(0xFF, 0x10, 0x11, 0x14);         // T-03
        public static Color Raised { get; } = Color.FromArgb(0xFF, 0x19, 0x1A, 0x1F);          // T-04
        public static Color Prominent { get; } = Color.FromArgb(0xFF, 0x23, 0x25, 0x2C);       // T-05
        public static Color PreviewCanvas { get; } = Colors.Black;                              // T-06
        /// <summary>
        /// OverlayScrim and OverlayPill hold the same value (0xB8 is about 72% alpha over Base),
        /// but they are separate tokens, so either one can change without affecting the other.
        /// </summary>
        public static Color OverlayScrim { get; } = Color.FromArgb(0xB8, 0x0B, 0x0B, 0x0D);    // T-07
        public static Color OverlayPill { get; } = Color.FromArgb(0xB8, 0x0B, 0x0B, 0x0D);     // T-08

        /// <summary>
        /// Each brush snapshots its color when the class initializes. The Color properties are
        /// get-only, so the two cannot drift apart unless a brush's Color is set directly.
        /// </summary>
        public static SolidColorBrush BaseBrush { get; } = Brush(Base);
        public static SolidColorBrush SurfaceBrush { get; } = Brush(Surface);
        public static SolidColorBrush RaisedBrush { get; } = Brush(Raised);
        public static SolidColorBrush ProminentBrush { get; } = Brush(Prominent);
        public static SolidColorBrush PreviewCanvasBrush { get; } = Brush(PreviewCanvas);
        public static SolidColorBrush OverlayScrimBrush { get; } = Brush(OverlayScrim);
        public static SolidColorBrush OverlayPillBrush { get; } = Brush(OverlayPill);
    }

    /// <summary>Normative R3 border strokes (1 epx).</summary>
    public static class Border
    {
        public static Color Primary { get; } = Color.FromArgb(0xFF, 0x2B, 0x2D, 0x35);     // S-01
        public static Color Subtle { get; } = Color.FromArgb(0xFF, 0x1E, 0x20, 0x27);      // S-02
        /// <summary>
        /// Divider has the same value as Primary, but it is a separate token.
        /// </summary>
        public static Color Divider { get; } = Color.FromArgb(0xFF, 0x2B, 0x2D, 0x35);     // S-03
        /// <summary>
        /// TimelineClip has no brush here; any brush for it must be created where it is used.
        /// </summary>
        public static Color TimelineClip { get; } = Colors.Black;                          // S-04

        public static SolidColorBrush PrimaryBrush { get; } = Brush(Primary);
        public static SolidColorBrush SubtleBrush { get; } = Brush(Subtle);
        public static SolidColorBrush DividerBrush { get; } = Brush(Divider);
    }

    /// <summary>Normative R3 accent colors.</summary>
    public static class Accent
    {
        /// <summary>
        /// Timecode below holds the same value as Brand but stays a separate token.
        /// </summary>
        public static Color Brand { get; } = Color.FromArgb(0xFF, 0x63, 0x66, 0xF1);       // T-09
        public static Color Selected { get; } = Color.FromArgb(0xFF, 0x20, 0x20, 0x39);    // T-10
        public static Color Readable { get; } = Color.FromArgb(0xFF, 0xB5, 0xB7, 0xFF);    // T-11

        public static SolidColorBrush BrandBrush { get; } = Brush(Brand);
        public static SolidColorBrush SelectedBrush { get; } = Brush(Selected);
        public static SolidColorBrush ReadableBrush { get; } = Brush(Readable);

        // Color-token continuum: dedicated accents beside the
        // Readable/Brand pair, mirroring theme.tsx timecode / colors.primary /
        // amber (Spotlight = record-arm red).
        public static Color Timecode { get; } = Color.FromArgb(0xFF, 0x63, 0x66, 0xF1);
        /// <summary>
        /// Accent.Primary is an off-white, unrelated to Border.Primary or Text.Primary; qualify it
        /// by class name when referring to it.
        /// </summary>
        public static Color Primary { get; } = Color.FromArgb(0xFF, 0xF2, 0xED, 0xE4);
        public static Color Spotlight { get; } = Color.FromArgb(0xFF, 0xFF, 0x45, 0x45);

        public static SolidColorBrush TimecodeBrush { get; } = Brush(Timecode);
        public static SolidColorBrush PrimaryBrush { get; } = Brush(Primary);
        public static SolidColorBrush SpotlightBrush { get; } = Brush(Spotlight);
    }

    /// <summary>Update-badge constants (S-17): brand chip.</summary>
    public static class Update
    {
        /// <summary>
        /// This forwards to Accent.Brand, so the update dot follows the brand colour and shares
        /// BrandBrush's instance.
        /// </summary>
        public static Color AccentColor => Accent.Brand;                                      // detail dot
        public static SolidColorBrush AccentBrush => Accent.BrandBrush;                       // detail dot
        /// <summary>S-18 at ~15% alpha.</summary>
        public static Color ChipFill { get; } = Color.FromArgb(0x26, 0x63, 0x66, 0xF1);
        public static SolidColorBrush ChipFillBrush { get; } = Brush(ChipFill);
    }

    /// <summary>Normative R3 semantic status colors (tracker intentional deviations recorded in handoff).</summary>
    public static class Status
    {
        public static Color Error { get; } = Color.FromArgb(0xFF, 0xE5, 0x4F, 0x4F);       // "already Error"
        public static Color Success { get; } = Color.FromArgb(0xFF, 0x4F, 0xB8, 0x5F);     // "already Success"
        public static Color Warning { get; } = Color.FromArgb(0xFF, 0xF2, 0xC9, 0x4C);     // S-19, was Amber

        /// <summary>~14% alpha fills for chip backgrounds (R3 has S-19 only).</summary>
        public static Color ErrorFill { get; } = Color.FromArgb(0x24, 0xE5, 0x4F, 0x4F);
        public static Color WarningFill { get; } = Color.FromArgb(0x24, 0xF2, 0xC9, 0x4C);
        public static Color SuccessFill { get; } = Color.FromArgb(0x24, 0x4F, 0xB8, 0x5F);

        public static SolidColorBrush ErrorBrush { get; } = Brush(Error);
        public static SolidColorBrush SuccessBrush { get; } = Brush(Success);
        public static SolidColorBrush WarningBrush { get; } = Brush(Warning);
        public static SolidColorBrush ErrorFillBrush { get; } = Brush(ErrorFill);
        public static SolidColorBrush WarningFillBrush { get; } = Brush(WarningFill);
        public static SolidColorBrush SuccessFillBrush { get; } = Brush(SuccessFill);
    }

    /// <summary>Normative R3 AI-gradient stops (text fill, 135deg).</summary>
    public static class Ai
    {
        public static Color GradientStop0 { get; } = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF); // T-20
        public static Color GradientStop1 { get; } = Color.FromArgb(0xFF, 0xC7, 0xC7, 0xC7); // T-21
        public static Color GradientStop2 { get; } = Color.FromArgb(0xFF, 0x99, 0x99, 0x99); // T-22
        public static Color GradientStop3 { get; } = Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF); // T-23

        /// <summary>135deg: top-left to bottom-right.</summary>
        public static LinearGradientBrush GradientBrush { get; } = new()
        {
            StartPoint = new Windows.Foundation.Point(0, 0),
            EndPoint = new Windows.Foundation.Point(1, 1),
            GradientStops =
            {
                new GradientStop { Color = GradientStop0, Offset = 0.00 },
                new GradientStop { Color = GradientStop1, Offset = 0.45 },
                new GradientStop { Color = GradientStop2, Offset = 0.55 },
                new GradientStop { Color = GradientStop3, Offset = 1.00 },
            },
        };
    }

    /// <summary>Indeterminate "in-progress" treatment shared by the
    /// grid card, the filmstrip clip and the preview resolve (generating-states
    /// handoff). Combined composite = an establishing wash, a one-way shimmer
    /// sweeping at 18 degrees and a 3 px indeterminate hairline of the R3
    /// accent gradient (brand to accent-readable), with the panel label
    /// pulsing on Anim.EaseSeconds. Reduced motion swaps the bar for a steady
    /// hairline; the label keeps the panel's step cadence.</summary>
    public static class Generating
    {
        /// <summary>One shimmer sweep (generating-states S-20).</summary>
        public const double ShimmerDurationSeconds = 1.45;

        /// <summary>The label pulse (generating-states S-22).</summary>
        public const double LabelPulseDurationSeconds = 1.35;

        /// <summary>The sweep angle: 18 degrees off horizontal (S-20).</summary>
        public const double ShimmerAngleDegrees = 18;

        /// <summary>The highlight band width, as a fraction of the swept extent.</summary>
        public const double ShimmerBandWidthFraction = 0.48;

        /// <summary>Grid card hairline bar (S-01).</summary>
        public const double GridBarWidth = 64;
        /// <summary>
        /// Grid and timeline bars are 3 px tall and the preview bar is 4.
        /// </summary>
        public const double GridBarHeight = 3;

        /// <summary>Compact circular style size (S-04).</summary>
        public const double CompactBarHeight = 3;

        /// <summary>Filmstrip clip hairline bar (S-02).</summary>
        public const double TimelineBarWidth = 56;
        public const double TimelineBarHeight = 3;

        /// <summary>Preview resolve bar (S-03).</summary>
        public const double PreviewBarWidth = 160;
        public const double PreviewBarHeight = 4;

        /// <summary>Detail rows are dropped below these heights (S-06/S-08).</summary>
        public const double TimelineDetailMinHeight = 36;
        /// <summary>
        /// A clip shorter than 36 px loses its detail rows, and one shorter than 40 px also loses
        /// its label; 36 to 40 keeps detail but not the label.
        /// </summary>
        public const double TimelineLabelMinHeight = 40;

        /// <summary>The establishing wash over a resting surface (theme.css
        /// .generating::before, --surface-specific alpha): base over surface at
        /// ~40%.</summary>
        public static Color SurfaceWash { get; } = Color.FromArgb(0xFF, 0x12, 0x13, 0x1C);    // SUB-01
        public static Color TimelineWash { get; } = Color.FromArgb(0xA8, 0x0B, 0x0B, 0x0D);    // SUB-02

        // The track itself, legible on every wash (handoff: rgba 255 @ .18).
        public static Color TrackFill { get; } = Color.FromArgb(0x2E, 0xFF, 0xFF, 0xFF);       // SUB-03

        // The shimmer band (SUB-04/SUB-05): accent-readable peaking to white.
        public static Color ShimmerAccent { get; } = Color.FromArgb(0x28,
            AppTheme.Accent.Readable.R, AppTheme.Accent.Readable.G, AppTheme.Accent.Readable.B);
        public static Color ShimmerPeak { get; } = Color.FromArgb(0x4A, 0xFF, 0xFF, 0xFF);

        public static SolidColorBrush SurfaceWashBrush { get; } = Brush(SurfaceWash);
        public static SolidColorBrush TimelineWashBrush { get; } = Brush(TimelineWash);
        public static SolidColorBrush TrackBrush { get; } = Brush(TrackFill);

        /// <summary>The 3 px progress bar fill (T-07 to ACCENT-READABLE).</summary>
        public static LinearGradientBrush ProgressBrush { get; } = new()
        {
            StartPoint = new Windows.Foundation.Point(0, 0.5),
            EndPoint = new Windows.Foundation.Point(1, 0.5),
            GradientStops =
            {
                new GradientStop { Color = AppTheme.Accent.Brand, Offset = 0.0 },
                new GradientStop { Color = AppTheme.Accent.Readable, Offset = 1.0 },
            },
        };

        /// <summary>The shimmer band: transparent to accent to white peak to
        /// accent to transparent, centered on 50%.</summary>
        public static LinearGradientBrush ShimmerBrush { get; } = new()
        {
            StartPoint = new Windows.Foundation.Point(0, 0.5),
            EndPoint = new Windows.Foundation.Point(1, 0.5),
            GradientStops =
            {
                new GradientStop { Color = Colors.Transparent, Offset = 0.00 },
                new GradientStop { Color = ShimmerAccent, Offset = 0.28 },
                new GradientStop { Color = ShimmerPeak, Offset = 0.50 },
                new GradientStop { Color = ShimmerAccent, Offset = 0.72 },
                new GradientStop { Color = Colors.Transparent, Offset = 1.00 },
            },
        };
    }

    /// <summary>Normative R3 text colors (contrast-checked at runtime by R3-7).</summary>
    public static class Text
    {
        /// <summary>LOCKED: Figma 685:402774.</summary>
        public static Color Primary { get; } = Colors.White;            // T-13
        public static Color Secondary { get; } = Color.FromArgb(0xFF, 0xAF, 0xB2, 0xBE); // T-14
        public static Color Tertiary { get; } = Color.FromArgb(0xFF, 0x96, 0x9B, 0xA8);  // T-15
        public static Color Muted { get; } = Color.FromArgb(0xFF, 0x55, 0x59, 0x65);     // T-16

        public static SolidColorBrush PrimaryBrush { get; } = Brush(Primary);
        public static SolidColorBrush SecondaryBrush { get; } = Brush(Secondary);
        public static SolidColorBrush TertiaryBrush { get; } = Brush(Tertiary);
        public static SolidColorBrush MutedBrush { get; } = Brush(Muted);
    }

    /// <summary>Track type colors (T-17..T-23); background SURFACE-RAISED, color held in a 2 px Grip-neutral left accent bar.</summary>
    public static class TrackColor
    {
        /// <summary>
        /// All track types currently share Background.Raised's RGB, so the tracks differ only in
        /// their accent bar. The values are literal and do not follow Raised.
        /// </summary>
        public static Color Video { get; } = Color.FromArgb(0xFF, 0x19, 0x1A, 0x1F);     // T-17
        public static Color Audio { get; } = Color.FromArgb(0xFF, 0x19, 0x1A, 0x1F);     // T-18
        public static Color Image { get; } = Color.FromArgb(0xFF, 0x19, 0x1A, 0x1F);     // was swatch
        public static Color Text { get; } = Color.FromArgb(0xFF, 0x19, 0x1A, 0x1F);      // was swatch
        public static Color Lottie { get; } = Color.FromArgb(0xFF, 0x19, 0x1A, 0x1F);    // was swatch
        public static Color Sequence { get; } = Color.FromArgb(0xFF, 0x19, 0x1A, 0x1F);  // was swatch
        public static Color Multicam { get; } = Color.FromArgb(0xFF, 0x19, 0x1A, 0x1F);  // was swatch

        /// <summary>
        /// Multicam has no brush here.
        /// </summary>
        public static SolidColorBrush VideoBrush { get; } = Brush(Video);
        public static SolidColorBrush AudioBrush { get; } = Brush(Audio);
        public static SolidColorBrush ImageBrush { get; } = Brush(Image);
        public static SolidColorBrush TextBrush { get; } = Brush(Text);
        public static SolidColorBrush LottieBrush { get; } = Brush(Lottie);
        public static SolidColorBrush SequenceBrush { get; } = Brush(Sequence);
    }

    /// <summary>R3 radian scale (r3-card-surfaces-radii-split): uniform XS 3 / SM 6 / MD 10 /
    /// LG 14 / XL 20. Controls are LG-soft (14 L card buttons, 10 M inline triggers, 6 S
    /// chip rows); selectors and cards are capsule/XL; sliders are XS hairlines.
    /// <see cref="Concentric"/> derives nested bands (the clip to inner-segment relation).</summary>
    public static class Radius
    {
        public const double Xs = 3;
        public const double XsSm = 4;
        public const double Sm = 6;
        public const double Md = 10;
        public const double MdLg = 12;
        public const double Lg = 14;
        public const double Xl = 20;

        /// <summary>Concentric radius for a band of <paramref name="padding"/> nested
        /// within an outer radius <paramref name="outer"/> (clamped at zero).</summary>
        public static double Concentric(double outer, double padding) => Math.Max(outer - padding, 0);
    }

    /// <summary>R3 fonts (r3-typography): Inter UI + Roboto Mono numerics (shipped in
    /// Assets/Fonts), with Segoe UI / Consolas fallbacks in each family string.</summary>
    public static class FontFamily
    {
        /// <summary>
        /// The part after '#' must match the font's internal family name, or WinUI silently falls
        /// back to the default font.
        /// </summary>
        public static Microsoft.UI.Xaml.Media.FontFamily Ui { get; } =
            new("ms-appx:///Assets/Fonts/Inter.ttf#Inter");
        public static Microsoft.UI.Xaml.Media.FontFamily Mono { get; } =
            new("ms-appx:///Assets/Fonts/RobotoMono.ttf#Roboto Mono");
    }

    /// <summary>Uniform 4 px normative spacing scale (controls 28 px). Pages 64/64/24,
    /// tight panel padding 8; the ONE reconciled control block is 10/4 (legacy 8px branch
    /// dropped). Explicit per-side distinctions in the r3 tables are kept (r3-surface-
    /// shell T-35 vs theme.css transport's looser left).</summary>
    public static class Padding
    {
        /// <summary>
        /// These Thickness properties are expression-bodied, so each read allocates a fresh struct
        /// value; Thickness is a value type, so no instance is shared.
        /// </summary>
        public static Thickness R3Page => new(64, 48, 64, 24); // R3-Media A-16
        public static Thickness R3PageCompact => new(24, 24, 24, 16);
        public static Thickness R3Panel => new(16); // R3-Media A-18

        public static Thickness None => new(0);     // R3-Generation G-06
        public static Thickness Xxs => new(2);      // chip insets
        public static Thickness Xs => new(4);
        public static Thickness Sm => new(6);
        public static Thickness Md => new(10);
        public static Thickness Lg => new(14);
        public static Thickness Xl => new(20);
        /// <summary>
        /// Page and Control both hold the same 10/4 value, despite the comment above Page.
        /// </summary>
        public static Thickness Page => new(24, 20, 24, 20);   // ONE control block (10/4) for page content
        public static Thickness Control => new(10, 4, 10, 4);
        public static Thickness SmXs => new(6, 4, 6, 4);      // compact field padding
        public static Thickness HXs => new(4, 0, 4, 0);       // hairline-height rule fill visuals
        public static Thickness HSmMd => new(8, 0, 8, 0);     // thin marker: segment gap
        public static Thickness HMd => new(10, 0, 10, 0);     // thin marker: needle cap
        public static Thickness HHairline => new(1, 0, 1, 0); // thin marker: needle foot
        public static Thickness MdXxs => new(10, 2, 10, 2);  // chip padding
        public static Thickness SmMdXxs => new(8, 2, 8, 2);  // overlay pill padding
        public static Thickness SmMdSm => new(8, 6, 8, 6);   // roomier context-menu chip
        public static Thickness MdLgXs => new(12, 4, 12, 4); // light badge padding
        public static Thickness XsSmMd => new(4, 8, 4, 8);    // activity dot padding
        public static Thickness SmXxs => new(6, 2, 6, 2);    // compact badge padding
        public static Thickness MdLgMd => new(12, 10, 12, 10); // alert footer band
        public static Thickness InsetCaption => new(3, 8, 3, 8); // timeline caption text
        public static Thickness ChipDense => new(8, 6, 8, 4);  // layer chip body (South Region bottom 4)
        public static Thickness SmXxsRightXs => new(6, 2, 4, 2); // headline badge recipe padding
        public static Thickness LeftSmMd => new(8, 0, 0, 0);   // text beside a sm icon
        public static Thickness RightXs => new(0, 0, 4, 0);    // spacing beside a xs icon
        public static Thickness RightXxs => new(0, 0, 2, 0);    // spacing beside a xxs icon
        public static Thickness RightBottomXxs => new(0, 0, 2, 2);
        public static Thickness RightSmBottomXs => new(0, 0, 6, 4);
        public static Thickness TopXxs => new(0, 2, 0, 0);
        public static Thickness TopSmMd => new(0, 8, 0, 0);
        public static Thickness BottomSmMd => new(0, 0, 0, 8);
        public static Thickness LeftXxsBottomXxs => new(2, 0, 0, 2); // timeline indicator column
        public static Thickness HXxsBottomXxs => new(2, 0, 2, 2); // project playhead triangle cap
        public static Thickness SmMdXxsTop => new(8, 2, 8, 0);    // compact nav pill host padding
        public static Thickness TransportTab => new(6, 0, 10, 0); // tab title side insets
        public static Thickness SmMd => new(8);                          // inline status pill
        public static Thickness MdSmMd => new(10, 8, 10, 8);            // prominent drop-zone pill
        public static Thickness XsXxs => new(4, 2, 4, 2);                // project card subtitle pill
        public static Thickness LeftLgXl => new(16, 0, 0, 0);
        public static Thickness RightLgXl => new(0, 0, 16, 0);
        public static Thickness TopSmMdBottomLgXl => new(0, 8, 0, 16);
        public static Thickness HXxs => new(2, 0, 2, 0);
        public static Thickness LeftXxs => new(2, 0, 0, 0);
        public static Thickness MdLg => new(12);                        // project card artwork inset
        public static Thickness SmMdXs => new(8, 4, 8, 4);
        public static Thickness TopSm => new(0, 6, 0, 0);
        public static Thickness BottomXs => new(0, 0, 0, 4);
        public static Thickness BottomSm => new(0, 0, 0, 6);
        public static Thickness TopXs => new(0, 4, 0, 0);
        public static Thickness VXs => new(0, 4, 0, 4);
        public static Thickness LeftMd => new(10, 0, 0, 0);
        public static Thickness RightMd => new(0, 0, 10, 0);
        public static Thickness LeftXlXxl => new(24, 0, 0, 0);
    }

    /// <summary>R3 radius scale corners (r3-card-surfaces-radii-split): cards and artwork
    /// XL, previews LG, inline controls MD, selectors and0 chip rows SM, sliders XS,
    /// play markers hairline, the project-card category badge capsule.</summary>
    public static class CornerRadius
    {
        /// <summary>
        /// Each CornerRadius property returns a new uniform value. Capsule (13) is not part of the
        /// radius scale; it suits a 26 px-tall element, where half the height is 13.
        /// </summary>
        public static Microsoft.UI.Xaml.CornerRadius None => new(0);
        public static Microsoft.UI.Xaml.CornerRadius Hairline => new(1);
        public static Microsoft.UI.Xaml.CornerRadius Xxs => new(2);
        public static Microsoft.UI.Xaml.CornerRadius Xs => new(3);
        public static Microsoft.UI.Xaml.CornerRadius XsSm => new(4);   // selection accent bar
        public static Microsoft.UI.Xaml.CornerRadius Sm => new(6);
        public static Microsoft.UI.Xaml.CornerRadius Md => new(10);
        public static Microsoft.UI.Xaml.CornerRadius MdLg => new(12);   // timeline list button
        public static Microsoft.UI.Xaml.CornerRadius Lg => new(14);   // capsule compact page buttons
        public static Microsoft.UI.Xaml.CornerRadius Capsule => new(13); // project category badge
    }

    /// <summary>Normative R3 dropdown/context/combo-box menus (Figma 720:2562 menu
    /// family; r3-controls-states M-14 row, M-15 heading, M-17 bullet, M-18 search,
    /// M-07 popover surface). The Micro Badge (S-09 token) was remeasured to normative
    /// 9 px in the media-media reconcile, so the 24 px density reading is retired and the
    /// shared 28 px / 6*10 r3 figures apply everywhere; <see cref="RowDenseHeight"/>
    /// survives as a named constant for parity tests only.</summary>
    public static class Menu
    {
        public const double RowHeight = 28;               // M-14
        /// <summary>
        /// This value is kept only so tests can reference it; layouts use RowHeight.
        /// </summary>
        public const double RowDenseHeight = 24;          // retired density reading; parity-test constant
        public const double GlyphSlot = 16;               // menu glyph column
        public const double BulletSize = 6;               // M-17
        /// <summary>
        /// This matches GenerationPanel.PopoverWidth/PopoverHeight, but the values are independent
        /// constants.
        /// </summary>
        public const double PopoverWidth = 304;           // UI-CCB-16r / A-01
        public const double PopoverMaxHeight = 360;       // UI-CCB-16r / A-02 (scroll body)

        public static Thickness TitleMargin => new(10, 4, 10, 4);
        public static Thickness HeadingMargin => new(10, 4, 10, 2);       // M-15
        public static Thickness ComboHeadingMargin => new(8, 4, 8, 2);    // M-16
        public static Thickness SearchMargin => new(4, 0, 4, 4);          // M-18
        public static Thickness SeparatorMargin => new(0, 4, 0, 4);       // M-05
    }

    public static class Transition
    {
        /// <summary>Body opacity (S-15).</summary>
        public const double FillAlpha = 0.84;

        /// <summary>Audio fade-shape fill opacity (S-16 bodyAudio) - less body opacity than video (analysis).</summary>
        public const double AudioFillAlpha = 0.6;

        /// <summary>Edge hairline opacity (S-17 edge).</summary>
        public const double StrokeAlpha = 0.45;

        /// <summary>Grip idle opacity (S-10).</summary>
        public const double GripIdleAlpha = 0.55;

        /// <summary>
        /// Rounds, not truncates, the alpha byte: 0.84 * 255 = 214.2 gives 214 (0xD6), 0.45 * 255 =
        /// 114.75 gives 115 (0x73), 0.6 * 255 = 153. The alpha must lie within 0..1, since a value
        /// outside that range does not fit in a byte.
        /// </summary>
        private static Color WithAlpha(Color color, double alpha) =>
            Color.FromArgb((byte)Math.Round(alpha * 255), color.R, color.G, color.B);

        /// <summary>
        /// Static initializers run in textual order within a class, so FillAlpha and the other
        /// alpha constants are already set here; being const, they are compile-time values in any
        /// case.
        /// </summary>
        public static Color Fill { get; } = WithAlpha(AppTheme.Background.Prominent, FillAlpha);
        public static Color AudioFill { get; } = WithAlpha(AppTheme.Background.Prominent, AudioFillAlpha);
        public static Color Stroke { get; } = WithAlpha(AppTheme.Accent.Readable, StrokeAlpha);
        public static Color Curve { get; } = WithAlpha(AppTheme.Accent.Readable, 0.95);    // S-17 curveColor: hairline pair
        public static Color GripIdle { get; } = WithAlpha(AppTheme.Accent.Readable, GripIdleAlpha);
        public static Color LabelChip { get; } = WithAlpha(AppTheme.Background.Base, 0.6);
        public static Color TabFill { get; } = WithAlpha(AppTheme.Accent.Primary, 0.95);   // text1, 16 px tab at .95
        public static Color TabStroke { get; } = WithAlpha(AppTheme.Background.Base, 0.7); // "background 70% hairlines"

        public static SolidColorBrush FillBrush { get; } = Brush(Fill);
        public static SolidColorBrush AudioFillBrush { get; } = Brush(AudioFill);
        public static SolidColorBrush StrokeBrush { get; } = Brush(Stroke);
        public static SolidColorBrush CurveBrush { get; } = Brush(Curve);
        public static SolidColorBrush GripIdleBrush { get; } = Brush(GripIdle);
        public static SolidColorBrush LabelChipBrush { get; } = Brush(LabelChip);
        public static SolidColorBrush TabFillBrush { get; } = Brush(TabFill);
        public static SolidColorBrush TabStrokeBrush { get; } = Brush(TabStroke);
    }

    /// <summary>Agent-panel chrome: the model drop-down (conversation-scoped)
    /// anchors just under the panel header, so its floor keeps the cogwheel's
    /// provider page and the embedded media drawer clear of the
    /// clipped list tail, and the composer column's minimum width.</summary>
    public static class AgentPanel
    {
        public const double DropDownMinHeight = 200;
    }

    public static class Anim
    {
        public const double HoverSeconds = 0.15;      // S-06
        public const double TransitionSeconds = 0.2;  // S-15 easeOut
    }

    /// <summary>R3 border widths (pattern cluster, divider-hairline rule at +3 scaled drops): hairline/thin/medium/thick.</summary>
    public static class BorderWidth
    {
        /// <summary>
        /// A 0.5 hairline can render blurred or vanish at 100% scale, because WinUI snaps layout to
        /// whole device pixels.
        /// </summary>
        public const double Hairline = 0.5;
        public const double Thin = 1;
        public const double Medium = 1.5;
        public const double Thick = 2;
    }

    public static class ComponentSize
    {
        public const double WordmarkWidth = 220;
        public const double ControlHeight = 32;           // R3 M-08
        public const double CompactButtonHeight = 28;     // compact provider buttons
        public const double MenuWindowMargin = 24;        // M-23
        public const double MenuMaxHeight = 480;          // M-23
        public const double HeaderHeight = 40;            // r3-surface-shell T-32: decorated header strip
        public const double SourceTabsHeight = 36;        // r3-timeline-panels P-03: one rail-tab pill
        public const double MenuRevealWidth = 193;        // S-04-r3
        public const double EditorLabelColumnWidth = 90;  // S-10-r3
        public const double ResetSlotWidth = 18;          // S-12-r3
        public const double KeyframeButtonSize = 24;      // S-12-r3
        /// <summary>
        /// Window widths below 1100 px switch Home to its compact layout.
        /// </summary>
        public const double HomeCompactBreakpoint = 1100; // S-01-r3
        public const double ProjectCardWidth = 372;       // S-04-r3
        /// <summary>
        /// The height is the 300 px image plus the 20 px meta row.
        /// </summary>
        public const double ProjectCardHeight = 320;      // Home card (img 300 + meta 20)
        /// <summary>
        /// The thresholds rise in order, 8 &lt; 32 &lt; 56, so narrower clips shed the label first,
        /// then the detail, and finally keep only the border.
        /// </summary>
        public const double TimelineClipBorderMinWidth = 8;
        public const double TimelineClipDetailMinWidth = 32;
        public const double TimelineClipLabelMinWidth = 56;
        public const double TimelineDotSize = 5;          // S-05-r3
        public const double ExportLabelWidth = 120;       // S-07-r3
        public const double ExportContentMaxWidth = 672;  // S-02-r3
        public const double ExportQueueMaxHeight = 160;   // X-04-r3
        public const double DialogMinContentWidth = 360;      // S-08-r3
        public const double DialogMinContentHeight = 280;     // S-08-r3
        /// <summary>
        /// The preferred host width is the minimum content width plus both insets: 360 + 2 * 96 =
        /// 552.
        /// </summary>
        public const double DialogHorizontalInset = 96;       // r3-dialogs D-04: 360 + 2 * 96 = 552 preferred export host
        public const double DialogVerticalInset = 220;        // r3-dialogs D-05: 280 + 2 * 220 = 720 preferred export host
        public const double SettingsVerticalInset = 280;              // S-15-r3 (model-list cap 520)
        public const double SettingsContentMaxHeight = 520;           // S-15-r3: measure-based scroll cap
        public const double TimelineTabsCompactWidth = 128;           // S-22-r3 (back + segmented + home)
        public const double TimelineTabsWidth = 200;                  // S-22-r3
        public const double TimelineOverflowBreakpoint = 800;         // S-22-r3
    }

    /// <summary>Sequential roles, not a scale (R3 handoff
    /// eliminates the 9-14-18-22-26-30-36 multiplicative doubling): editor,
    /// caption, label, body, section, title, display, sized in integer pixels.</summary>
    public static class FontSize
    {
        public const double EditorLabel = 12;
        public const double EditorValue = 13;
        public const double Micro = 8;
        public const double Xxs = 9;
        /// <summary>
        /// Xs and Sm are both 11.
        /// </summary>
        public const double Xs = 11;
        public const double Sm = 11;
        public const double SmMd = 12;
        public const double Md = 13;
        public const double MdLg = 14;
        public const double Lg = 15;
        public const double Xl = 18;
        public const double Title1 = 22;
        public const double Title2 = 28;
        public const double Display = 36;
        /// <summary>Flyout and panel titles, between Xl and Title1.</summary>
        public const double LgHero = 20;
    }

    /// <summary>R3 normative composer (r3-media S-04/S-05/S-06/S-08; media-media media-
    /// media authority recorded): the same-size 48 px prompt, 24 px mode row, and one 40/240
    /// composite reference slot (empty/loading/loaded). Submit is the round 30 px
    /// surface button. Neutral surface only; no accent or attention.</summary>
    public static class GenerationPanel
    {
        public const double PromptHeight = 48;       // S-04
        public const double ToolbarHeight = 24;      // S-05 mode row / S-06 single compact row
        public const double MaxHeight = 320;
        public const double PopoverWidth = 304;      // S-17 settings / model popover
        public const double PopoverHeight = 360;
        /// <summary>Single-row compaction threshold (r3 S-08: 156 px label measure).</summary>
        public const double HeaderBreakpoint = 420;

        /// <summary>40/240 reference slot: the closed tile and its larger preview.</summary>
        public const double ReferenceSize = 40;
        public const double ReferencePreviewSize = 240;

        /// <summary>The round submit button diameter (r3 S-04/S-06, 30 px).</summary>
        public const double SubmitSize = 30;

        /// <summary>The reference slot's explicit compact-row label cap (r3 S-06).</summary>
        public const double CompactLabelWidth = 156;
    }

    /// <summary>R3 icon scale: normative icon dimensions. 12/14/18/22/24/28/30/40.</summary>
    public static class IconSize
    {
        /// <summary>
        /// The trailing comments repeat each value, so keep them in sync when editing.
        /// </summary>
        public const double Xxs = 12;      // 12
        public const double Xs = 14;      // 14
        public const double Sm = 18;      // 18
        public const double SmMd = 20;      // 20
        public const double Md = 22;      // 22
        public const double MdLg = 24;     // 24
        public const double Lg = 26;      // 26
        public const double LgXl = 28;     // 28
        public const double Xl = 30;      // 30
        public const double Display = 36;  // 36
        public const double Hero = 40;    // 40
    }

    /// <summary>The embedded Agent's media surface (agent-panel-media): a real
    /// right-side left-hand-actuated tab rail (A-16-r3) with a Project-Media
    /// grid body and the hover AI menu.</summary>
    public static class MediaPanel
    {
        /// <summary>Fixed width of the vertical tab rail column (A-16-r3).</summary>
        public const double TabRailWidth = 38;

        /// <summary>The partial accent edge bar on the active tab (Figma;
        /// 2 px wide by 18 px tall).</summary>
        public const double RailIndicatorWidth = 2;
        public const double RailIndicatorHeight = 18;

        /// <summary>The AI launch button - the rail's only true circle.</summary>
        public const double RailButtonSize = 32;
    }

    public static class Opacity
    {
        public const double Opaque = 1;
        public const double Subtle = 0.04;   // ports/cuts base cast
        public const double Hint = 0.06;     // drop-target disclimativeination wash
        public const double Faint = 0.08;    // timeline clip fill
        public const double Soft = 0.1;       // timeline clip stripe / hover tints
        public const double Muted = 0.15;     // selection outline glow
        public const double Moderate = 0.25;  // soft rules / resting ports
        public const double Medium = 0.35;    // hover ports
        public const double Strong = 0.55;    // icon at rest
        public const double High = 0.7;       // dragging cursor
        public const double Prominent = 0.8;  // dot fills
    }

    /// <summary>Uniform 4 px normative spacing scale; 2 px hairline-height fields only.</summary>
    public static class Spacing
    {
        public const double None = 0;
        public const double Hairline = 1;
        public const double Xxs = 2;
        public const double Xs = 4;
        public const double Sm = 6;
        public const double SmMd = 8;
        public const double Md = 10;
        public const double MdLg = 12;
        public const double Lg = 14;
        public const double LgXl = 16;
        public const double Xl = 20;
        public const double XlXxl = 24;
        public const double Xxl = 28;
        /// <summary>Half steps for dense filter rows: between Xxs and Xs, and between SmMd and Md.</summary>
        public const double XxsNudge = 3;
        public const double MdNudge = 9;
    }

    /// <summary>Sizes of the square swatch buttons in the media filter.</summary>
    public static class Sizes
    {
        public const double WorkspaceRailWidth = MediaPanel.RailButtonSize;
        public const double RadiusMd = Radius.Md;
        public const double SpecialButtonIconSize = IconSize.Xs;
    }

    public static class Waveform
    {
        public const double BarPitch = 3;
        public const double StrokeWidth = 1.2;
    }

    public static class Window
    {
        public const double HomeDefaultWidth = 1200;   // pre-theme.css: 1200 x 880
        public const double HomeDefaultHeight = 880;
        /// <summary>
        /// Home's minimum width is smaller than the Project minimum of 960; a window opened at the
        /// Home minimum needs resizing before Project layouts fit.
        /// </summary>
        public const double HomeMinWidth = 760;
        public const double HomeMinHeight = 480;
        public const double ProjectMinWidth = 960;
        public const double ProjectMinHeight = 600;
    }
}
