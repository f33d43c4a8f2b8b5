/*
 * Checks the skill store's import path, from a folder holding a SKILL.md through to the agent's
 * lookup and the prompt index. It also checks how the frontmatter parser handles multi-line
 * values, comments and quoted strings. The first test sets the static SkillLibrary.Current and
 * clears it in finally.
 */
using Dalrenor.Core.Agent.Skills;
using Xunit;

namespace Dalrenor.Tests.Core;

public class SkillLibraryTests
{
    [Fact]
    public void ImportedSkillIsReadByTheAgentAndListedInThePrompt()
    {
        var root = Directory.CreateTempSubdirectory("skills-").FullName;
        try
        {
            var source = Path.Combine(root, "incoming", "trim-silence");
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "SKILL.md"),
                "---\nname: trim-silence\ndescription: Cuts long pauses out of interviews.\n---\n\nFind the pauses, then cut them.\n");
            var store = new SkillStore(Path.Combine(root, "user"), statePath: Path.Combine(root, "state.json"));

            // Import takes two steps. PrepareImport parses the folder and reports whether it would
            // replace a user skill, and CommitImport installs it, switched on, with an imported
            // origin.
            var import = store.PrepareImport(source);
            Assert.Equal("trim-silence", import.Document.Name);
            Assert.False(import.ReplacesUserSkill);
            var entry = store.CommitImport(import);

            Assert.True(entry.IsOn);
            Assert.Equal("imported", entry.Origin!.Kind);
            Assert.Equal("Cuts long pauses out of interviews.", store.ReadForAgent("trim-silence").Document.Description);
            SkillLibrary.Current = store;
            Assert.Contains("trim-silence", SkillLibrary.IndexSection());
            // Reading an unknown skill throws instead of returning null.
            Assert.Throws<InvalidOperationException>(() => store.ReadForAgent("missing-skill"));
        }
        finally
        {
            SkillLibrary.Current = null;
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void FrontmatterReadsACommentInsideAMapAndKeepsEveryBlankLine()
    {
        var parsed = SkillDocument.Parse(
            "---\nname: trim-silence\ndescription: Cuts pauses.\n\n\n  Keeps breaths.\nmetadata:\n  author: editor\n# the release\n  version: \"1.0\"\n---\n",
            "trim-silence");

        Assert.True(parsed.Ok, parsed.Error);
        // The two blank lines before the indented continuation come out as two line breaks. The
        // comment line inside metadata is skipped, and the quoted 1.0 stays a string.
        Assert.Equal("Cuts pauses.\n\nKeeps breaths.", parsed.Document!.Description);
        Assert.Equal("1.0", parsed.Document.Metadata["version"]);
    }
}
