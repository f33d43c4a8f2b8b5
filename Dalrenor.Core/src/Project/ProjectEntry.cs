/*
 * Defines the JSON shape of one stored registry entry and two computed, unserialized views of its
 * URL: a display name and whether the folder still exists on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Project;

/// <summary>
/// Holds a registered or discovered project and its Home sort timestamp.
/// On-disk registry file (<c>projects.json</c>) stores entries as
/// <c>{ "id", "url", "createdDate", "lastOpenedDate" }</c>.
/// </summary>
public sealed class ProjectEntry
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; }

    [JsonPropertyName("url")]
    public string Url { get; set; } = string.Empty;

    [JsonPropertyName("createdDate")]
    public DateTimeOffset CreatedDate { get; set; }

    [JsonPropertyName("lastOpenedDate")]
    public DateTimeOffset LastOpenedDate { get; set; }

    /// <summary>
    /// Project name derived from <see cref="Url"/> (file name without its package extension).
    /// This is display metadata only; it is not serialized.
    /// </summary>
    [JsonIgnore]
    public string Name
    {
        get
        {
            try
            {
                // URLs starting with "file:" are parsed as URIs to get a local path; anything else
                // is used as a plain path, and any failure gives an empty name. Only a package
                // extension is dropped, so a folder named "My.Project" keeps its whole name.
                return ProjectConstants.ProjectName(Url.StartsWith("file:") ? new Uri(Url).LocalPath : Url);
            }
            catch
            {
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// True when the project folder still exists on disk.
    /// This is display metadata only; it is not serialized.
    /// </summary>
    [JsonIgnore]
    public bool IsAccessible
    {
        get
        {
            try
            {
                // Queries the disk on every read, and an unparseable URL counts as inaccessible.
                var path = Url.StartsWith("file:") ? new Uri(Url).LocalPath : Url;
                return Directory.Exists(path);
            }
            catch
            {
                return false;
            }
        }
    }
}
