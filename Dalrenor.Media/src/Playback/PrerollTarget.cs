namespace Dalrenor.Media.Playback;

/// <summary>The renderer-facing projection of one preroll target: the clip's media resolved to a project-independent path.</summary>
public readonly record struct PrerollTarget(string MediaPath, double SourceSeconds, int NeededAtFrame);
