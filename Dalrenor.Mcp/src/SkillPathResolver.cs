/*
 * Chooses the skill root folders for MCP lookups and resolves a skill id against a root list by
 * handing the lookup to SkillPaths.
 */
using System.Collections.Generic;
using Dalrenor.Core.Agent.Skills;

namespace Dalrenor.Mcp
{
    /// <summary>Resolves MCP skill roots against the shared library set, falling back to the user root then the built-in root.</summary>
    public static class SkillPathResolver
    {
        /// <summary>
        /// A null SkillLibrary.Current, or a null Roots on it, yields the two-entry fallback list.
        /// </summary>
        public static IReadOnlyList<string> DefaultRoots() =>
            SkillLibrary.Current?.Roots ?? new[] { SkillStore.DefaultUserRoot, SkillStore.DefaultBuiltInRoot };

        public static string Require(string id, IReadOnlyList<string> roots) =>
            SkillPaths.Require(id, roots);
    }
}
