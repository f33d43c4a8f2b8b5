namespace Dalrenor.Generation;

using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>The size a user picks from a model's own list of allowed sizes or resolutions.</summary>
/// <remarks>
/// Models publish that list only in the free text of a setting — <c>Allowed values:
/// 1024x1024, 2048x2048</c> for Imagen 4, <c>Allowed values: 1K, 2K</c> for
/// Aleph-Alpha-Image. Asking a user to type a size that only some settings accept
/// produced "size must be WIDTHxHEIGHT". A setting with a known list becomes a picker,
/// so they choose from values the model accepts; a size the parser cannot list becomes a
/// free measurement between two dimensions.
/// </remarks>
public sealed partial class ResolutionChoices
                   {
                       /// <summary>
                       /// The Custom entry of the picker, named so no real size or tier can take its
                       /// value.
                       /// </summary>
                       public const string Custom = "\0custom";

                       /// <summary>
                       /// Candidate sizes offered when the model lists none. Only those the parsed
                       /// limits admit are kept, and their order is kept too: square first, then
                       /// landscape, then portrait.
                       /// </summary>
                       static readonly (int Width, int Height)[] Presets =
                       [
                           (512, 512),
                           (1024, 1024),
                           (1536, 1536),
                           (2048, 2048),
                           (1024, 768),
                           (1536, 1024),
                           (1280, 720),
                           (1920, 1080),
                           (2560, 1440),
                           (3840, 2160),
                           (768, 1024),
                           (1024, 1536),
                           (720, 1280),
                           (1080, 1920),
                           (1440, 2560),
                           (2160, 3840)
                       ];

                       /// <summary>
                       /// These are ratios in lowest terms. SizeLabel names a size only by an exact
                       /// match here, so 1920x1080 gets "16:9" but 1000x700 gets no ratio at all.
                       /// Where two entries could match, the first one wins.
                       /// </summary>
                       static readonly (int Width, int Height, string Name)[] Ratios =
                       [
                           (1, 1, "1:1"),
                           (4, 3, "4:3"),
                           (3, 4, "3:4"),
                           (3, 2, "3:2"),
                           (2, 3, "2:3"),
                           (16, 9, "16:9"),
                           (9, 16, "9:16"),
                           (5, 4, "5:4"),
                           (4, 5, "4:5"),
                           (2, 1, "2:1"),
                           (1, 2, "1:2")
                       ];

                       ResolutionChoices(
                           IReadOnlyList<ResolutionChoice> choices,
                           string selected,
                           bool allowsCustom,
                           ResolutionSizeLimits? limits,
                           (int Width, int Height)? defaultSize,
                           string hint)
                       {
                           Choices = choices;
                           Selected = selected;
                           AllowsCustom = allowsCustom;
                           Limits = limits;
                           DefaultSize = defaultSize;
                           Hint = hint;
                       }

                       /// <summary>The sizes or resolutions the user may choose from.</summary>
                       public IReadOnlyList<ResolutionChoice> Choices { get; }

                       /// <summary>
                       /// The value the picker starts on; <c>""</c> when the setting's own default
                       /// is not one of them.
                       /// </summary>
                       public string Selected { get; }

                       /// <summary>Whether a size outside the list may be typed in.</summary>
                       public bool AllowsCustom { get; }

                       /// <summary>The side and area limits a custom size must satisfy, when known.</summary>
                       public ResolutionSizeLimits? Limits { get; }

                       /// <summary>
                       /// The default that was resolved into the list, shown next to the selection
                       /// when it differs from it.
                       /// </summary>
                       public (int Width, int Height)? DefaultSize { get; }

                       /// <summary>What the picker's unlabelled control offers.</summary>
                       public string Hint { get; }

                       /// <summary>Whether a setting is the model's output resolution or size.</summary>
                       /// <param name="name">The setting's provider name.</param>
                       public static bool IsResolution(string name) => name is "size" or "resolution" or "target_resolution";

                       /// <summary>The picker for a setting, or <c>null</c> when it gets none.</summary>
                       /// <param name="name">The setting's provider name.</param>
                       /// <param name="allowedValues">The values the model publishes.</param>
                       /// <param name="defaultValue">The setting's default.</param>
                       /// <param name="description">The setting's description, for its limits.</param>
                       public static ResolutionChoices? For(
                           string name,
                           IReadOnlyList<string> allowedValues,
                           string defaultValue,
                           string description)
                       {
                           if (!IsResolution(name))
                               return null;

                           // "(omitted)" means the same as no default, so neither one can become a
                           // selected value.
                           var unset = defaultValue is "" or "(omitted)";
                           var selected = unset ? "" : defaultValue;

                           if (allowedValues.Count > 0)
                           {
                               var choices = allowedValues
                                             .Select(v => new ResolutionChoice(v, Label(v)))
                                             .ToList();

                               // The model may default to a size outside the list it otherwise
                               // publishes. Offering Automatic for the model's own default keeps
                               // that default selectable, which the old free-text field allowed.
                               if (!allowedValues.Contains(selected, StringComparer.Ordinal))
                               {
                                   // The empty value stands for Automatic. Read turns it into
                                   // null, so the setting is left unset and the model applies its
                                   // own default.
                                   choices.Insert(0, new ResolutionChoice(string.Empty, "Automatic"));
                                   selected = string.Empty;
                               }

                               // The hint says pixels only when every published value parses as
                               // WIDTHxHEIGHT. A single tier such as "2K" makes it "Output
                               // resolution".
                               var units = allowedValues.All(v => ParseSize(v) != null);

                               // A published list never allows a custom size, so no limits are
                               // carried.
                               return new ResolutionChoices(
                                   choices,
                                   selected,
                                   false,
                                   null,
                                   ParseSize(selected),
                                   units ? "Output size in pixels" : "Output resolution");
                           }

                           // Without a list, only "size" can be measured in pixels. A "resolution"
                           // or "target_resolution" with no list gets no picker.
                           if (name != "size")
                               return null;

                           var limits = ParseLimits(description);
                           var defaultSize = ParseSize(selected);

                           // With no limits read from the description, no presets are offered. The
                           // list then holds only the default or Automatic, and the user types a
                           // custom size.
                           var presets = limits is null
                                             ? []
                                             : Presets.Where(p => limits.Admits(p.Width, p.Height)).ToList();

                           // The model's own default is a size every model accepted, so it is
                           // offered even where the limits elsewhere would refuse it.
                           if (defaultSize is { } d && !presets.Contains(d))
                               presets.Insert(0, d);

                           // Each entry's value is the WIDTHxHEIGHT string that Read returns, and
                           // its label comes from SizeLabel.
                           var items = presets
                                       .Select(s => new ResolutionChoice(SizeValue(s.Width, s.Height), SizeLabel(s.Width, s.Height)))
                                       .ToList();

                           // A default that is not WIDTHxHEIGHT, including an unset one, cannot be
                           // listed. Automatic stands in for it and is selected.
                           if (defaultSize is null)
                           {
                               items.Insert(0, new ResolutionChoice(string.Empty, "Automatic"));
                               selected = string.Empty;
                           }

                           // Example hint for sides 64..2048 in steps of 16, with the area capped
                           // at 4 MP: "Output size in pixels. Each side 64 to 2048 px in steps of
                           // 16, up to 4 MP."
                           var hint = limits is null
                                          ? "Output size in pixels"
                                          : $"Output size in pixels. Each side {limits.MinSide} to {limits.MaxSide} px"
                                            + (limits.MultipleOf > 1 ? $" in steps of {limits.MultipleOf}" : "")
                                            + $", up to {ResolutionSizeLimits.Megapixels(limits.MaxArea)} MP"
                                            + (limits.MinArea > (long)limits.MinSide * limits.MinSide
                                                   ? $" and at least {ResolutionSizeLimits.Megapixels(limits.MinArea)} MP"
                                                   : "")
                                            + ".";

                           return new ResolutionChoices(items, selected, true, limits, defaultSize, hint);
                       }

                       /// <summary>
                       /// The value a settings field should carry: the chosen entry, or the typed
                       /// size when Custom is chosen.
                       /// </summary>
                       /// <param name="selected">The picker's value.</param>
                       /// <param name="width">A custom size's width, when one was typed.</param>
                       /// <param name="height">A custom size's height, when one was typed.</param>
                       public string? Read(string selected, double? width = null, double? height = null)
                           {
                           // An empty selection means Automatic and yields null, so the field
                           // carries no value.
                           if (selected != Custom)
                               return string.IsNullOrEmpty(selected) ? null : selected;

                           // This throws only when Custom is chosen on a picker built from a
                           // published list.
                           if (!AllowsCustom)
                               throw new InvalidOperationException("This model has no custom size.");

                           // This check must come before the casts below. Fractions, NaN (which
                           // never equals its floor), infinities, values below 1 and values past
                           // int.MaxValue are all refused here, so the casts cannot lose data.
                           if (width is not { } w || height is not { } h
                               || w != Math.Floor(w) || h != Math.Floor(h)
                               || w < 1 || h < 1 || w > int.MaxValue || h > int.MaxValue)
                               throw new InvalidOperationException(
                                   "Enter a whole number of pixels for width and height.");

                           // When no limits were parsed, any whole positive size passes.
                           var problem = Limits?.Problem((int)w, (int)h);

                           if (problem is not null)
                               throw new InvalidOperationException(problem);

                           return SizeValue((int)w, (int)h);
                           }

                       /// <summary>A size written as the <c>WIDTHxHEIGHT</c> the Realm expects.</summary>
                       public static string SizeValue(int width, int height) =>
                           width.ToString(CultureInfo.InvariantCulture)
                           + "x" + height.ToString(CultureInfo.InvariantCulture);

                       /// <summary>Width and height from a <c>WIDTHxHEIGHT</c> value.</summary>
                       /// <param name="value">The value to read.</param>
                       public static (int Width, int Height)? ParseSize(string? value)
                       {
                           // The pattern is anchored, allows digits only and a lowercase x, so
                           // "1024X768" and " 1024x768" do not parse. A number too large for int
                           // makes TryParse fail, and the result is null rather than an exception.
                           var match = value is null ? null : SizePattern().Match(value);

                           return match is not null
                                  && match.Success
                                  && int.TryParse(
                                      match.Groups[1].Value,
                                      NumberStyles.None,
                                      CultureInfo.InvariantCulture,
                                      out var width)
                                  && int.TryParse(
                                      match.Groups[2].Value,
                                      NumberStyles.None,
                                      CultureInfo.InvariantCulture,
                                      out var height)
                                  && width >= 1
                                  && height >= 1
                                      ? (width, height)
                                      : null;
                       }

                       /// <summary>A readable label for a resolution or size value.</summary>
                       /// <param name="value">The <c>1K</c> or <c>WIDTHxHEIGHT</c> value.</param>
                       public static string Label(string value)
                       {
                           // Sizes are tried first, so a WIDTHxHEIGHT value is never mistaken for
                           // a tier.
                           if (ParseSize(value) is var (width, height))
                               return SizeLabel(width, height);

                           if (value == "auto")
                               return "Automatic";

                           // A tier such as "2k" or "1.5k" is shown as "2K" or "1.5K". Any other
                           // value is shown unchanged.
                           return TierPattern().IsMatch(value) ? value.ToUpperInvariant() : value;
                       }

                       /// <summary>The shape and dimensions of a size, named by its ratio.</summary>
                       public static string SizeLabel(int width, int height)
                       {
                           var shape = width == height ? "Square" : width > height ? "Landscape" : "Portrait";
                           // The products are taken in long so that large sides cannot overflow.
                           // For 1920x1080, 1920·9 = 17280 = 1080·16, which gives "Landscape 16:9
                           // · 1920 × 1080".
                           var ratio = width == height
                                           ? null
                                           : Ratios.FirstOrDefault(r => (long)width * r.Height == (long)height * r.Width).Name;

                           return shape + (ratio is null ? "" : " " + ratio) + " · " + width.ToString(CultureInfo.InvariantCulture)
                                  + " × " + height.ToString(CultureInfo.InvariantCulture);
                       }

                       /// <summary>
                       /// The side and area limits a model's size-setting description states, or
                       /// <c>null</c> where it states none.
                       /// </summary>
                       /// <param name="description">The setting's description.</param>
                       public static ResolutionSizeLimits? ParseLimits(string description)
                           {
                           // Without a "Sides A..B" clause there are no limits at all, even if
                           // area or aspect clauses are present.
                           var sides = SidesPattern().Match(description);

                           if (!sides.Success
                               || !int.TryParse(
                                   sides.Groups[1].Value,
                                   NumberStyles.None,
                                   CultureInfo.InvariantCulture,
                                   out var minSide)
                               || !int.TryParse(
                                   sides.Groups[2].Value,
                                   NumberStyles.None,
                                   CultureInfo.InvariantCulture,
                                   out var maxSide)
                               || minSide < 1
                               || maxSide < minSide)
                               return null;

                           // By default the area limits are those of the smallest and largest
                           // squares. Sides 64..2048 give 4096 to 4194304 pixels.
                           long minArea = (long)minSide * minSide;
                           long maxArea = (long)maxSide * maxSide;

                           var area = AreaRangePattern().Match(description);
                           var cap = AreaCapPattern().Match(description);

                           // An area range replaces both bounds. A bare cap ("area to N MP")
                           // replaces only the maximum and keeps the square-derived minimum.
                           if (area.Success)
                               {
                               minArea = Pixels(area.Groups[1].Value);
                               maxArea = Pixels(area.Groups[2].Value);
                               }
                           else if (cap.Success)
                               maxArea = Pixels(cap.Groups[1].Value);

                           var multiple = MultiplePattern().Match(description);
                           // With no "multiples of" clause, 1 is used, and Problem skips the
                           // multiple check.
                           var multipleOf = multiple.Success
                                                ? int.Parse(multiple.Groups[1].Value, CultureInfo.InvariantCulture)
                                                : 1;

                           // The default aspect bounds follow from the sides. 64..2048 allows
                           // widths from 1/32 to 32 times the height.
                           decimal minAspect = (decimal)minSide / maxSide;
                           decimal maxAspect = (decimal)maxSide / minSide;

                           var aspect = AspectPattern().Match(description);

                           if (aspect.Success)
                               {
                               // An aspect clause "a:b..c:d" replaces both bounds with a/b and
                               // c/d. For example, "1:4..4:1" gives 0.25 to 4.
                               minAspect = decimal.Parse(aspect.Groups[1].Value, CultureInfo.InvariantCulture)
                                           / decimal.Parse(aspect.Groups[2].Value, CultureInfo.InvariantCulture);
                               maxAspect = decimal.Parse(aspect.Groups[3].Value, CultureInfo.InvariantCulture)
                                           / decimal.Parse(aspect.Groups[4].Value, CultureInfo.InvariantCulture);
                               }

                           return new ResolutionSizeLimits(minSide, maxSide, minArea, maxArea, multipleOf, minAspect, maxAspect);
                           }

                       /// <summary>
                       /// Megapixels are converted with the binary megapixel and rounded to whole
                       /// pixels. For example, 1.5 MP is 1.5 × 1048576 = 1572864 pixels.
                       /// </summary>
                       static long Pixels(string megapixels) =>
                           (long)Math.Round(decimal.Parse(megapixels, CultureInfo.InvariantCulture) * ResolutionSizeLimits.Megapixel);

                       /// <summary>
                       /// Both dimensions must be present, with nothing around them.
                       /// </summary>
                       [GeneratedRegex(@"^(\d+)x(\d+)$")]
                       private static partial Regex SizePattern();

                       [GeneratedRegex(@"^\d+(\.\d+)?k$", RegexOptions.IgnoreCase)]
                       private static partial Regex TierPattern();

                       /// <summary>
                       /// The sides clause is matched case-sensitively, with "Sides" capitalised
                       /// and ".." between the two numbers.
                       /// </summary>
                       [GeneratedRegex(@"Sides (\d+)\.\.(\d+)")]
                       private static partial Regex SidesPattern();

                       [GeneratedRegex(
                           @"area (\d+(?:\.\d+)?)MP\.\.(\d+(?:\.\d+)?)MP")]
                       private static partial Regex AreaRangePattern();

                       [GeneratedRegex(@"area to (\d+(?:\.\d+)?)MP")]
                       private static partial Regex AreaCapPattern();

                       [GeneratedRegex(@"multiples of (\d+)")]
                       private static partial Regex MultiplePattern();

                       [GeneratedRegex(@"aspect (\d+):(\d+)\.\.(\d+):(\d+)")]
                       private static partial Regex AspectPattern();
                   }

/// <summary>The side and area limits a model requires of an output size.</summary>
/// <remarks>
/// Fireworks lists its size documentation only for FLUX.1 dev and FLUX.1 kontext max —
/// <c>width × height|Sides 64..2048|min area 64×64|max area 2048×2048</c> — so a size
/// between such limits is accepted and everything outside is refused with "Request Failed",
/// giving the user nothing to correct. The limits are carried in the setting's description
/// and applied when a custom size is typed, so a request the model refuses fails before it
/// is sent.
/// </remarks>
/// <param name="MinSide">Least number of pixels either side may have.</param>
/// <param name="MaxSide">Greatest number of pixels either side may have.</param>
/// <param name="MinArea">Fewest pixels in total, in pixels squared.</param>
/// <param name="MaxArea">Most pixels in total, in pixels squared.</param>
/// <param name="MultipleOf">Multiple each side must be.</param>
/// <param name="MinAspect">Narrowest width to height ratio.</param>
/// <param name="MaxAspect">Widest width to height ratio.</param>
public sealed record ResolutionSizeLimits(
    int MinSide,
    int MaxSide,
    long MinArea,
    long MaxArea,
    int MultipleOf,
    decimal MinAspect,
    decimal MaxAspect)
                   {
                       /// <summary>
                       /// One megapixel, in the square pixels a model's area limits are written in.
                       /// </summary>
                       public const long Megapixel = 1_048_576;

                       /// <summary>Whether a width and height satisfy every limit.</summary>
                       /// <param name="width">The candidate width, in pixels.</param>
                       /// <param name="height">The candidate height, in pixels.</param>
                       public bool Admits(int width, int height) => Problem(width, height) is null;

                       /// <summary>The first limit a size breaks, or <c>null</c> where none is.</summary>
                       /// <param name="width">The candidate width, in pixels.</param>
                       /// <param name="height">The candidate height, in pixels.</param>
                       public string? Problem(int width, int height)
                           {
                           // The checks run in a fixed order: sides, multiple, maximum area,
                           // minimum area, then shape. Only the first broken limit is reported, so
                           // a size breaking several limits is told about sides first.
                           if (width < MinSide || height < MinSide || width > MaxSide || height > MaxSide)
                               return $"Each side must be {MinSide} to {MaxSide} px.";

                           if (MultipleOf > 1 && (width % MultipleOf != 0 || height % MultipleOf != 0))
                               return $"Width and height must be multiples of {MultipleOf} px.";

                           // The area is computed in long because two sides near int.MaxValue
                           // would overflow int.
                           var area = (long)width * height;

                           // The maximum is inclusive. A 2048x2048 square passes a 4 MP cap
                           // exactly, since 4 × 1048576 = 4194304.
                           if (area > MaxArea)
                               return "That size is over this model's " + Megapixels(MaxArea) + " MP limit.";

                           if (area < MinArea)
                               return "That size is under this model's " + Megapixels(MinArea) + " MP minimum.";

                           // The height is at least MinSide, which is at least 1 for parsed
                           // limits, so this division cannot be by zero. Decimal keeps ratios such
                           // as 16/9 comparable with the parsed bounds without binary rounding.
                           var aspect = (decimal)width / height;

                           return aspect < MinAspect || aspect > MaxAspect
                                      ? "That shape is wider or taller than this model allows."
                                      : null;
                           }

                       /// <summary>
                       /// At most two decimals are shown, with trailing zeros dropped: 4194304
                       /// gives "4" and 1572864 gives "1.5".
                       /// </summary>
                       internal static string Megapixels(long area) =>
                           ((decimal)area / Megapixel).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
                   }
