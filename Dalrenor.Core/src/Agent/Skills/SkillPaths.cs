using System;
using System.Collections.Generic;
using System.IO;
using Dalrenor.Core.Project;

namespace Dalrenor.Core.Agent.Skills;

/// <summary>
/// Every failure here is an InvalidOperationException with a "read_skill:" prefix; only a missing
/// file returns null.
/// </summary>
public static class SkillPaths
{
    public static void RequireName(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("read_skill: id is required");
        if (!SkillDocument.IsValidName(id)) throw new InvalidOperationException($"read_skill: id '{SkillDocument.Shown(id)}' is not a skill name.");
    }

    // Lexical join first, so a link cannot pull the path-check off the folder it
    // left; then resolve links, so a symlinked SKILL.md cannot point out either
    public static string TryResolve(string id, string root)
    {
        // Checked before any path is built, so separators or dot segments in id never reach
        // Path.Combine.
        RequireName(id);
        var canonical = Path.GetFullPath(root);
        var joined = Path.GetFullPath(Path.Combine(canonical, id, "SKILL.md"));
        if (!PathContainment.IsLexicalChild(canonical, joined))
            throw new InvalidOperationException($"read_skill: id '{id}' escapes its skill root.");

        // A missing file is not an error: null lets Require try the next root.
        if (!File.Exists(joined)) return null;

        var resolved = PathContainment.Resolve(joined);
        // Containment is checked again after links resolve, because a lexically inside SKILL.md
        // can still link elsewhere.
        if (!PathContainment.IsInside(canonical, resolved))
            throw new InvalidOperationException($"read_skill: '{id}' resolves outside its skill root.");
        return resolved;
    }

    // the first root holding a skill, in the given order
    public static string Require(string id, IReadOnlyList<string> roots)
    {
        RequireName(id);
        foreach (var root in roots)
        {
            // Blank roots are skipped rather than resolved against the working directory.
            if (string.IsNullOrWhiteSpace(root)) continue;
            // An escape in an earlier root throws here and stops the search instead of falling
            // through.
            var path = TryResolve(id, root);
            if (path != null) return path;
        }
        throw new InvalidOperationException(NotFound(id));
    }

    public static string NotFound(string id) =>
        $"Skill '{id}' not found. Skills live in ~/.dalrenor/skills and in the app's skills folder; " +
        "the user manages them in Settings > Skills.";
}
