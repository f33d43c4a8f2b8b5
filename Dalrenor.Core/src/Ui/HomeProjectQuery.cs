/*
 * Filters and sorts the home screen's project list and converts sort and view choices to and from
 * their stored string tags. Apply is generic, so callers pass selector functions to read each
 * item's name, path, last-opened time, duration and size. Filtering happens first, then ordering,
 * then the result is copied into a new list.
 */
namespace Dalrenor.Core.Ui;

/// <summary>Sort and view tags plus filtering for the home project list.</summary>
public static class HomeProjectQuery
{
    public const string SortOpenedTag = "opened";
    public const string SortNameTag = "name";
    public const string SortDurationTag = "duration";
    public const string SortSizeTag = "size";

    public const string ViewGridTag = "grid";
    public const string ViewListTag = "list";

    /// <summary>
    /// The tag is trimmed and lower-cased before matching. Null, empty, "opened" and any unknown
    /// tag all fall through to LastOpened, so ParseSort(ToTag(x)) returns x for every sort.
    /// </summary>
    public static HomeProjectSort ParseSort(string? tag) => tag?.Trim().ToLowerInvariant() switch
    {
        SortNameTag => HomeProjectSort.Name,
        SortDurationTag => HomeProjectSort.Duration,
        SortSizeTag => HomeProjectSort.Size,
        _ => HomeProjectSort.LastOpened,
    };

    public static string ToTag(HomeProjectSort sort) => sort switch
    {
        HomeProjectSort.Name => SortNameTag,
        HomeProjectSort.Duration => SortDurationTag,
        HomeProjectSort.Size => SortSizeTag,
        _ => SortOpenedTag,
    };

    /// <summary>
    /// Only "list", in any case and with surrounding whitespace, selects List. Null and every other
    /// value give Grid.
    /// </summary>
    public static HomeViewMode ParseViewMode(string? tag) =>
        string.Equals(tag?.Trim(), ViewListTag, StringComparison.OrdinalIgnoreCase)
            ? HomeViewMode.List
            : HomeViewMode.Grid;

    public static string ToTag(HomeViewMode mode) =>
        mode == HomeViewMode.List ? ViewListTag : ViewGridTag;

    /// <summary>Filter then sort a read-only project list.</summary>
    public static List<T> Apply<T>(
        IEnumerable<T> items,
        string? query,
        HomeProjectSort sort,
        Func<T, string> nameSelector,
        Func<T, string> pathSelector,
        Func<T, DateTimeOffset> lastOpenedSelector,
        Func<T, double> durationSecondsSelector,
        Func<T, long?> sizeBytesSelector)
    {
        ArgumentNullException.ThrowIfNull(items);
        // A null or whitespace-only query becomes empty, which keeps every item.
        var trimmed = query?.Trim() ?? "";
        // The filter is deferred. The name and path selectors run only when ToList enumerates, and
        // a project matches if either value contains the query, ignoring case.
        var filtered = trimmed.Length == 0
            ? items
            : items.Where(item =>
                nameSelector(item).Contains(trimmed, StringComparison.OrdinalIgnoreCase)
                || pathSelector(item).Contains(trimmed, StringComparison.OrdinalIgnoreCase));

        // Each sort has a secondary key so that ties are ordered the same way every time. Name
        // sorts A→Z and breaks ties by most recently opened; the other sorts are descending and
        // break ties by name A→Z.
        IOrderedEnumerable<T> ordered = sort switch
        {
            HomeProjectSort.Name => filtered
                .OrderBy(nameSelector, StringComparer.OrdinalIgnoreCase)
                .ThenByDescending(lastOpenedSelector),
            HomeProjectSort.Duration => filtered
                .OrderByDescending(durationSecondsSelector)
                .ThenBy(nameSelector, StringComparer.OrdinalIgnoreCase),
            HomeProjectSort.Size => filtered
                .OrderByDescending(item => sizeBytesSelector(item) ?? -1)
                .ThenBy(nameSelector, StringComparer.OrdinalIgnoreCase),
            _ => filtered
                .OrderByDescending(lastOpenedSelector)
                .ThenBy(nameSelector, StringComparer.OrdinalIgnoreCase),
        };

        // Enumerates the source once and returns a new list the caller owns.
        return ordered.ToList();
    }
}
