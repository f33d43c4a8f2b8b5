/*
 * Runs EffectStackCommands on a session set through ProjectHub: adds, reorders, applies in place,
 * disables, undoes and removes effects on one image clip, reading the stack back each time through
 * Stack. Every command returns a result whose Ok the test checks, including the refusals for an
 * unknown type and an out-of-range move.
 */
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Xunit;

namespace Dalrenor.Tests.Core;

/// <summary>The inspector's effect stack, run on the session ProjectHub hands out.</summary>
[Collection("ProjectHub")]
public class EffectStackTests
{
    [Fact]
    public void InspectorBuildsReordersAndUndoesAnEffectStack()
    {
        ProjectHub.ActiveSession = ProjectSession.CreateNew();
        var session = ProjectHub.ActiveSession!;
        var clip = new Clip { MediaRef = "still", MediaType = ClipType.image, SourceClipType = ClipType.image, DurationFrames = 60 };
        Assert.True(EditCommands.AddClip(session, 0, clip).Ok);
        List<Effect>? Stack() => session.ActiveTimeline.Tracks[0].Clips.Single().Effects;

        Assert.True(EffectStackCommands.AddEffect(session, clip.Id, "color.contrast").Ok);
        Assert.True(EffectStackCommands.AddEffect(session, clip.Id, "color.exposure").Ok);
        // Each add puts the new effect first, so exposure, added second, leads.
        Assert.Equal(["color.exposure", "color.contrast"], Stack()!.Select(e => e.Type));
        Assert.False(EffectStackCommands.AddEffect(session, clip.Id, "no.such").Ok);

        var contrast = Stack()![1];
        Assert.True(EffectStackCommands.MoveEffect(session, clip.Id, contrast.Id, 0).Ok);
        Assert.Equal(contrast.Id, Stack()![0].Id);
        // Index 2 is past the end of a two-effect stack.
        Assert.False(EffectStackCommands.MoveEffect(session, clip.Id, contrast.Id, 2).Ok);

        Assert.True(EffectStackCommands.ApplyNumericEffectInPlace(
            session, clip.Id, "color.lut", new Dictionary<string, double> { ["intensity"] = 0.5 }, out var lut).Ok);
        Assert.Equal(0.5, lut!.Params["intensity"].Value);
        Assert.True(EffectStackCommands.SetEffectEnabled(session, clip.Id, lut.Id, false).Ok);
        Assert.False(lut.Enabled);

        // Undo reverts only the last command, the disable.
        session.Undo();
        Assert.True(Stack()!.Single(e => e.Type == "color.lut").Enabled);
        foreach (var effect in Stack()!.ToList())
            Assert.True(EffectStackCommands.RemoveEffect(session, clip.Id, effect.Id).Ok);
        // Removing the last effect leaves Effects null, not an empty list.
        Assert.Null(Stack());
    }
}
