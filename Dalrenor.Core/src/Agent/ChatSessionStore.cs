using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Dalrenor.Core.Models;

namespace Dalrenor.Core.Agent;

/// <summary>Persists chat sessions one file per chat under the package directory.</summary>
public static class ChatSessionStore
{
    public static string DirectoryName => "chat";

    public static string DirectoryPath(string packageDirectory) =>
        Path.Combine(packageDirectory, DirectoryName);

    /// <summary>File name for a stored session, derived from its id.</summary>
    public static string FileName(ChatSession session) =>
        FileName(session.Id);

    public static string FileName(Guid id) =>
        id.ToString("D") + ".json";

    /// <summary>Serialized copy of the transcript while its owner is locked.</summary>
    public static byte[] Encode(ChatSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        lock (session.SyncRoot)
        {
            // Serializing under the session lock keeps the bytes consistent with a single moment
            // of the transcript.
            return JsonSerializer.SerializeToUtf8Bytes(session, ChatJson.Options);
        }
    }

    /// <summary>Detached copy of <paramref name="session"/>.</summary>
    public static ChatSession Snapshot(ChatSession session) =>
        Decode(Encode(session));

    public static ChatSession Decode(ReadOnlySpan<byte> utf8Json)
    {
        ChatSession? session = JsonSerializer.Deserialize<ChatSession>(
            JsonOptions.StripUtf8Bom(utf8Json),
            ChatJson.Options);
        if (session is null)
        {
            // A JSON literal null deserializes to null; treating it as malformed lets Load skip it
            // like any other bad file.
            throw new JsonException("Chat session JSON was empty.");
        }

        return session;
    }

    public static ChatSession Decode(string json) =>
        Decode(Encoding.UTF8.GetBytes(json));

    /// <summary>Loads sessions newest first. Files with invalid JSON are skipped; an absent directory is empty.</summary>
    public static IReadOnlyList<ChatSession> Load(string packageDirectory)
    {
        if (string.IsNullOrWhiteSpace(packageDirectory))
        {
            return [];
        }

        string directory = DirectoryPath(packageDirectory);
        if (!Directory.Exists(directory))
        {
            return [];
        }

        List<ChatSession> sessions = [];
        foreach (string file in Directory.EnumerateFiles(directory, "*.json"))
        {
            try
            {
                // Only JsonException is skipped; I/O errors still propagate to the caller.
                sessions.Add(Decode(File.ReadAllBytes(file)));
            }
            catch (JsonException)
            {
                // One bad chat must not hide the rest.
            }
        }

        // Sorts by the stored UpdatedAt since directory enumeration order is not guaranteed.
        sessions.Sort((a, b) => b.UpdatedAt.CompareTo(a.UpdatedAt));
        return sessions;
    }

    public static void Save(string packageDirectory, ChatSession session)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        ArgumentNullException.ThrowIfNull(session);
        lock (session.SyncRoot)
        {
            string directory = DirectoryPath(packageDirectory);
            Directory.CreateDirectory(directory);
            string destination = Path.Combine(directory, FileName(session));
            byte[] bytes = Encode(session);
            // Writing to a side file then moving over the destination means a crash mid-write
            // leaves the previous file whole.
            string temp = destination + ".tmp";
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, destination, true);
        }
    }

    /// <summary>Delete every file carrying the id; an absent file is already gone.</summary>
    /// <remarks>
    /// Scans the directory: a file whose name is a guid matches by that name, any other
    /// by the id embedded in its content.
    /// </remarks>
    public static void Delete(string packageDirectory, Guid id)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        string directory = DirectoryPath(packageDirectory);
        if (!Directory.Exists(directory))
        {
            return;
        }

        // The listing is materialized first so deleting files does not disturb the enumeration.
        foreach (string file in Directory.EnumerateFiles(directory, "*.json").ToList())
        {
            if (StoredId(file) is Guid found && found == id)
            {
                File.Delete(file);
            }
        }
    }

    private static Guid? StoredId(string file)
    {
        // A guid-shaped name is trusted without reading the file, so its content is never checked
        // against the id.
        if (Guid.TryParse(Path.GetFileNameWithoutExtension(file), out Guid fromName))
        {
            return fromName;
        }

        try
        {
            return Decode(File.ReadAllBytes(file)).Id;
        }
        catch (JsonException)
        {
            // Unreadable content yields no id, so such a file is left in place.
            return null;
        }
    }

    /// <summary>
    /// Replace the entire chat history directory with one current file per
    /// given session.
    /// </summary>
    public static void SaveAll(string packageDirectory, IEnumerable<ChatSession> sessions)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packageDirectory);
        ArgumentNullException.ThrowIfNull(sessions);
        string directory = DirectoryPath(packageDirectory);
        Directory.CreateDirectory(directory);
        HashSet<string> kept = new(StringComparer.OrdinalIgnoreCase);
        foreach (ChatSession session in sessions)
        {
            Save(packageDirectory, session);
            kept.Add(FileName(session));
        }

        // Every other existing entry, including files for chats not in the given set, is removed
        // only after all given chats are written.
        foreach (string file in Directory.EnumerateFiles(directory).ToList())
        {
            if (!kept.Contains(Path.GetFileName(file)))
            {
                File.Delete(file);
            }
        }

        foreach (string sub in Directory.EnumerateDirectories(directory).ToList())
        {
            Directory.Delete(sub, true);
        }
    }
}
