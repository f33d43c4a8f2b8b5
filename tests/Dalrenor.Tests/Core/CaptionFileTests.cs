/*
 * Parses a two-cue SRT from bytes through SubtitleFile, checks the first cue's 2.5 s end and the
 * second cue's text, and serialises the cues back to the same text, ignoring surrounding
 * whitespace.
 */
using Dalrenor.Core.Captions;
using Xunit;

namespace Dalrenor.Tests.Core;

public class CaptionFileTests
{
    [Fact]
    public void SrtFileReadsCuesAndWritesThemBack()
    {
        var srt = "1\n00:00:01,000 --> 00:00:02,500\nHello\n\n2\n00:00:03,000 --> 00:00:04,000\nWorld\n";
        var parsed = SubtitleFile.Parse(System.Text.Encoding.UTF8.GetBytes(srt), ".srt");

        Assert.Equal(2, parsed.Entries.Count);
        Assert.Equal(2.5, parsed.Entries[0].EndSeconds, 3);
        Assert.Equal("World", parsed.Entries[1].Text);
        Assert.Equal(srt.Trim(), SrtParser.Serialize(parsed.Entries).Trim());
    }
}
