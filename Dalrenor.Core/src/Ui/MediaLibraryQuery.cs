/*
 * Builds the item list for the media library. Execute turns each manifest entry into a snapshot
 * holding its display name, folder path, offline and blocked state, date added and the timeline
 * clips that use it, and tallies project-wide counts as it goes. It then filters the snapshots and
 * orders them with SortInPlace. With no active filter, the folder scope from MediaLibraryScope
 * decides what is shown; with one, the type, flag, color-label and text filters do.
 * BuildTimelineUsageMap runs once per Execute and is looked up by entry id, so a clip's MediaRef
 * must equal the entry id exactly (ordinal). The offline and date checks can touch the file
 * system.
 */
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;

namespace Dalrenor.Core.Ui;

/// <summary>Read-only queries over <see cref="Session.ProjectSession"/> for the Media library (inspector, timelines, reveal).</summary>
public static class MediaLibraryQuery
{
	/// <summary>
	/// Groups every clip with a non-blank MediaRef under that ref, across all timelines and tracks.
	/// Keys compare ordinally, so "Clip" and "clip" are separate entries. Each list is sorted by
	/// timeline name (ordinal), then by start frame: two clips in timeline "A" at frames 90 and 10
	/// come out as 10, 90.
	/// </summary>
	public static IReadOnlyDictionary<string, IReadOnlyList<MediaClipUsage>> BuildTimelineUsageMap(Session.ProjectSession session)
	{
		ArgumentNullException.ThrowIfNull(session);
		var map = new Dictionary<string, List<MediaClipUsage>>(StringComparer.Ordinal);
		foreach (var timeline in session.ProjectFile.Timelines)
		{
			// Track types are gathered first because TrackLabels.LabelFor takes the whole
			// track-type layout plus an index to label a single track.
			var clipTypes = new ClipType[timeline.Tracks.Count];
			for (var t = 0; t < clipTypes.Length; t++)
				clipTypes[t] = timeline.Tracks[t].Type;
			for (var ti = 0; ti < timeline.Tracks.Count; ti++)
			{
				var track = timeline.Tracks[ti];
				var trackLabel = TrackLabels.LabelFor(clipTypes, ti);
				foreach (var clip in track.Clips)
				{
					if (string.IsNullOrWhiteSpace(clip.MediaRef))
						continue;
					if (!map.TryGetValue(clip.MediaRef, out var list))
					{
						list = [];
						map[clip.MediaRef] = list;
					}
					// A blank timeline name is stored as "Timeline", and the sort below compares
					// that stored name.
					list.Add(new MediaClipUsage(
						timeline.Id,
						string.IsNullOrWhiteSpace(timeline.Name) ? "Timeline" : timeline.Name,
						track.Id,
						trackLabel,
						clip.Id,
						clip.StartFrame,
						clip.DurationFrames,
						timeline.Rate,
						timeline.UsesDropFrame));
				}
			}
		}
		foreach (var list in map.Values)
		{
			list.Sort(static (a, b) =>
			{
				var cmp = StringComparer.Ordinal.Compare(a.TimelineName, b.TimelineName);
				return cmp != 0 ? cmp : a.StartFrame.CompareTo(b.StartFrame);
			});
		}
		// Copied into a new ordinal dictionary so callers get the lists typed as read-only.
		return map.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<MediaClipUsage>)kv.Value, StringComparer.Ordinal);
	}

	public static bool IsFileNotExpectedYet(string generationStatus)
		=> MediaGenerationPresentation.IsFileNotExpectedYet(generationStatus);

	/// <summary>
	/// A plain prefix test for UNC-style "\\" or "//" paths, with no lookup.
	/// </summary>
	public static bool IsNetworkPath(string path)
		=> path.StartsWith(@"\\", StringComparison.Ordinal)
		   || path.StartsWith("//", StringComparison.Ordinal);

	/// <summary>
	/// Returns true when the entry's media should be present but cannot be found. isBlocked is set
	/// before the early return, so it is filled even for entries whose file is not expected yet,
	/// and those are never offline. Network paths are never probed and count as present.
	/// </summary>
	public static bool IsEntryOffline(
		Session.ProjectSession session,
		MediaManifestEntry entry,
		out string? resolvedPath,
		out bool isBlocked)
	{
		resolvedPath = null;
		isBlocked = session.Resolver.IsBlocked(entry);
		if (IsFileNotExpectedYet(entry.GenerationStatus))
			return false;

		try
		{
			resolvedPath = session.Resolver.ResolvePath(entry);
		}
		catch (Exception ex) when (
			ex is IOException or
			UnauthorizedAccessException or
			ArgumentException or
			NotSupportedException)
		{
			// A resolver failure counts as offline only when the session has a package path;
			// otherwise the entry is reported as present.
			return !string.IsNullOrEmpty(session.PackagePath);
		}

		// A null path is offline when the session has a package path or the entry comes from an
		// external source.
		if (resolvedPath == null)
			return !string.IsNullOrEmpty(session.PackagePath) || entry.Source is MediaSource.ExternalSource;

		// Network shares are not probed and count as available.
		if (IsNetworkPath(resolvedPath))
			return false;

		try
		{
			return !File.Exists(resolvedPath);
		}
		catch (Exception ex) when (
			ex is IOException or
			UnauthorizedAccessException)
		{
			// Probe errors follow the same package-path rule as resolver errors.
			return !string.IsNullOrEmpty(session.PackagePath);
		}
	}

	/// <summary>Generation time → import time → file mtime (when probing) → none.</summary>
	public static DateTimeOffset? DeriveDateAdded(
		MediaManifestEntry entry,
		string? resolvedPath,
		bool probeFileMtime = true)
	{
		if (entry.GenerationInput?.CreatedAt is { } aiCreated)
			return aiCreated;
		if (entry.ImportInput?.CreatedAt is { } imported)
			return imported;
		// Network paths are skipped here just as in IsEntryOffline.
		if (probeFileMtime && !string.IsNullOrEmpty(resolvedPath) && !IsNetworkPath(resolvedPath))
		{
			try
			{
				if (File.Exists(resolvedPath))
					return new DateTimeOffset(File.GetLastWriteTimeUtc(resolvedPath), TimeSpan.Zero);
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
			{
			}
		}

		return null;
	}

	/// <summary>
	/// A single pass over the manifest builds the snapshots and the counts. projectCounts is
	/// tallied before any scope or filter is applied, so it covers every entry, not just the
	/// visible ones. ordinal records manifest order, which SortInPlace uses as its last
	/// tie-breaker.
	/// </summary>
	public static MediaLibraryQueryResult Execute(
		Session.ProjectSession session,
		string? currentFolderId,
		MediaLibraryViewState viewState,
		MediaLibraryFilter? filter = null,
		bool probeFileMtime = true)
	{
		ArgumentNullException.ThrowIfNull(session);
		filter ??= MediaLibraryFilter.Empty;
		var usageMap = BuildTimelineUsageMap(session);
		var entries = session.Manifest.Entries;
		var snapshots = new List<MediaLibraryItemSnapshot>(entries.Count);
		var projectVideo = 0;
		var projectAudio = 0;
		var projectImage = 0;
		var projectSubtitle = 0;
		var projectAi = 0;
		var projectInTimeline = 0;
		var projectUnused = 0;
		var projectOffline = 0;
		for (var ordinal = 0; ordinal < entries.Count; ordinal++)
		{
			var entry = entries[ordinal];
			// An entry with a blank name is shown by its id.
			var displayName = string.IsNullOrWhiteSpace(entry.Name) ? entry.Id : entry.Name;
			var folderPath = Session.MediaLibraryCommands.FolderPathString(session.Manifest, entry.FolderId);
			var isAi = entry.GenerationInput != null;
			var notExpected = IsFileNotExpectedYet(entry.GenerationStatus);
			var isOffline = IsEntryOffline(session, entry, out var resolvedPath, out var isBlocked);
			var usages = usageMap.TryGetValue(entry.Id, out var rows) ? rows : Array.Empty<MediaClipUsage>();
			var dateAdded = DeriveDateAdded(entry, resolvedPath, probeFileMtime);

			// Types outside these four add to no type counter but still count toward the AI,
			// timeline and offline tallies.
			switch (entry.Type)
			{
				case ClipType.video: projectVideo++; break;
				case ClipType.audio: projectAudio++; break;
				case ClipType.image: projectImage++; break;
				case ClipType.subtitle: projectSubtitle++; break;
			}

			if (isAi)
				projectAi++;
			// Each entry counts exactly once as either in a timeline or unused, so those two
			// counts always sum to entries.Count.
			if (usages.Count > 0)
				projectInTimeline++;
			else
				projectUnused++;
			if (isOffline)
				projectOffline++;

			snapshots.Add(new MediaLibraryItemSnapshot(
				entry,
				displayName,
				folderPath,
				ordinal,
				dateAdded,
				isAi,
				isOffline,
				isBlocked,
				notExpected,
				resolvedPath,
				usages,
				Array.Empty<string>()));
		}

		var projectCounts = new MediaFilterCounts(
			projectVideo,
			projectAudio,
			projectImage,
			projectSubtitle,
			projectAi,
			projectInTimeline,
			projectUnused,
			projectOffline);

		// An active filter turns off folder scoping, so the whole project is searched. Only
		// without a filter is the view limited to the folders in scope.
		var searchActive = filter.HasAnyFilter;
		IReadOnlyCollection<string>? scopeVisible = null;
		if (!searchActive)
		{
			scopeVisible = MediaLibraryScope.VisibleFolderIds(
				session.Manifest.Folders, currentFolderId, viewState.Mode);
		}

		// A null search text becomes empty, and text that is blank after trimming does not narrow
		// the results.
		var searchText = (filter.SearchText ?? "").Trim();
		var visibleItems = new List<MediaLibraryItemSnapshot>(snapshots.Count);
		foreach (var snap in snapshots)
		{
			if (!searchActive && scopeVisible is not null)
			{
				if (!MediaLibraryScope.ItemIsVisible(snap.Entry.FolderId, scopeVisible, viewState.Mode))
					continue;
			}

			if (filter.Types is { Count: > 0 } types && !types.Contains(snap.Entry.Type))
				continue;
			if (filter.AiGeneratedOnly && !snap.IsAiGenerated)
				continue;
			if (filter.InTimelineOnly && !snap.IsInTimeline)
				continue;
			if (filter.UnusedOnly && snap.IsInTimeline)
				continue;
			if (filter.OfflineOnly && !snap.IsOffline)
				continue;
			// The label "none" (in any case) keeps only unlabeled entries. Any other label is
			// resolved through MediaLabelPalette on both sides and the ids are compared ignoring
			// case. A wanted label that is not in the palette is compared as typed; an entry whose
			// own label is not in the palette has a null id and so never matches.
			if (!string.IsNullOrWhiteSpace(filter.ColorLabel))
			{
				var want = filter.ColorLabel.Trim();
				if (string.Equals(want, "none", StringComparison.OrdinalIgnoreCase))
				{
					if (!string.IsNullOrWhiteSpace(snap.Entry.ColorLabel))
						continue;
				}
				else
				{
					var have = MediaLabelPalette.Find(snap.Entry.ColorLabel)?.Id;
					var need = MediaLabelPalette.Find(want)?.Id ?? want;
					if (!string.Equals(have, need, StringComparison.OrdinalIgnoreCase))
						continue;
				}
			}

			var matchedTags = Array.Empty<string>();
			if (searchText.Length > 0)
			{
				// Matching is a current-culture, case-insensitive substring test on the display
				// name and on each tag. The item stays if either one matches.
				var nameHit = snap.DisplayName.Contains(searchText, StringComparison.CurrentCultureIgnoreCase);
				List<string>? tagHits = null;
				var tags = snap.Entry.Tags;
				if (tags is { Count: > 0 })
				{
					foreach (var tag in tags)
					{
						if (tag.Contains(searchText, StringComparison.CurrentCultureIgnoreCase))
							(tagHits ??= []).Add(tag);
					}
				}

				if (!nameHit && tagHits is null)
					continue;
				if (tagHits is not null)
					matchedTags = tagHits.ToArray();
			}

			// Only tag hits create a copy with MatchedTags set; a name-only hit keeps the original
			// snapshot.
			visibleItems.Add(matchedTags.Length == 0
				? snap
				: snap with { MatchedTags = matchedTags });
		}

		SortInPlace(visibleItems, viewState.SortField, viewState.SortAscending);

		// entries.Count is passed as the project's total media count, whatever the filters left
		// visible.
		return new MediaLibraryQueryResult(visibleItems, projectCounts, entries.Count, searchActive);
	}

	/// <summary>
	/// The direction flips only the primary key. Ties then go by display name and finally by
	/// manifest order, both always ascending, so the order is stable. Example: sorting by Duration
	/// descending, two 5-second items named "b" and "a" come out "a", then "b". Type compares the
	/// enum names as text. Name and any unlisted field fall to the default case.
	/// </summary>
	public static void SortInPlace(
		List<MediaLibraryItemSnapshot> items,
		MediaLibrarySortField field,
		bool ascending)
	{
		var sign = ascending ? 1 : -1;
		items.Sort((a, b) =>
		{
			int cmp;
			switch (field)
			{
				case MediaLibrarySortField.DateAdded:
					cmp = CompareDateAdded(a, b);
					break;
				case MediaLibrarySortField.Duration:
					cmp = a.Entry.Duration.CompareTo(b.Entry.Duration);
					break;
				case MediaLibrarySortField.Type:
					cmp = StringComparer.OrdinalIgnoreCase.Compare(a.Entry.Type.ToString(), b.Entry.Type.ToString());
					break;
				case MediaLibrarySortField.InTimeline:
					cmp = a.UsageCount.CompareTo(b.UsageCount);
					break;
				default:
					cmp = StringComparer.CurrentCultureIgnoreCase.Compare(a.DisplayName, b.DisplayName);
					break;
			}

			if (cmp != 0)
				return cmp * sign;

			cmp = StringComparer.CurrentCultureIgnoreCase.Compare(a.DisplayName, b.DisplayName);
			if (cmp != 0)
				return cmp;
			return a.ManifestOrder.CompareTo(b.ManifestOrder);
		});
	}

	/// <summary>
	/// In ascending order, undated items sort before dated ones; descending reverses this. Two
	/// undated items, or two equal dates, return 0 so the tie-breakers decide.
	/// </summary>
	private static int CompareDateAdded(MediaLibraryItemSnapshot a, MediaLibraryItemSnapshot b)
	{
		if (a.DateAdded.HasValue && b.DateAdded.HasValue)
		{
			var cmp = a.DateAdded.Value.CompareTo(b.DateAdded.Value);
			if (cmp != 0)
				return cmp;
		}
		else if (a.DateAdded.HasValue != b.DateAdded.HasValue)
		{
			return a.DateAdded.HasValue ? 1 : -1;
		}

		return 0;
	}
}
