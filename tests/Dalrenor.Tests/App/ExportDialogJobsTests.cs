/*
 * Exercises the library calls behind the export dialog. The package test saves a project with one
 * media entry for each case: a file inside the package, a missing package file, an approved
 * outside file and an unapproved one. It reopens the project and checks what
 * DalrenorProjectExporter copies, collects, reports missing or refuses, and that a destination
 * inside the open package throws. The size test checks how ExportOutputSize scales to a named
 * resolution, fits a custom frame with padding, and rejects sizes over its limits.
 */
using Dalrenor.Core.Export;
using Dalrenor.Core.Models;
using Dalrenor.Core.Session;
using Xunit;

namespace Dalrenor.Tests.App;

/// <summary>The export dialog's jobs end in these library calls, made the way ExportCoordinator makes them.</summary>
public class ExportDialogJobsTests
{
    [Fact]
    public void PackageExportCopiesProjectAndAllowedMediaAndNamesWhatItLeftOut()
    {
        // Everything is written under this one folder, which finally deletes.
        var dir = Directory.CreateTempSubdirectory("dalrenor-export-").FullName;
        try
        {
            var package = Path.Combine(dir, "p.dalrenor");
            var allowed = Path.Combine(dir, "allowed.png");
            var unallowed = Path.Combine(dir, "unallowed.png");
            File.WriteAllBytes(allowed, [1, 2]);
            File.WriteAllBytes(unallowed, [3]);
            var created = ProjectSession.CreateNew();
            MediaManifestEntry Entry(string id, MediaSource source) =>
                new() { Id = id, Name = id + ".png", Type = ClipType.image, Source = source };
            created.Manifest.Entries.AddRange(
            [
                Entry("inside", MediaSource.Project("media/inside.png")),
                Entry("gone", MediaSource.Project("media/gone.png")),
                Entry("allowed", MediaSource.External(allowed)),
                Entry("unallowed", MediaSource.External(unallowed)),
            ]);
            // Save creates the package folder, and inside.png is written into its media folder
            // only afterwards. gone.png is never written.
            created.Save(package);
            File.WriteAllBytes(Path.Combine(package, "media", "inside.png"), [4, 5, 6]);
            var session = ProjectSession.Open(package);
            // Only the allowed file is approved; unallowed is left unapproved.
            session.AllowExternalMedia([allowed]);

            var destination = Path.Combine(dir, "out", "copy.dalrenor");
            var report = DalrenorProjectExporter.Export(
                session.ProjectFile, session.Manifest, session.PackagePath, destination, resolver: session.Resolver);

            // TotalBytes of 5 is the 3 bytes of inside plus the 2 of allowed; the byte in
            // unallowed is not counted.
            Assert.Equal(1, report.CopiedInternal);
            Assert.Equal(["allowed"], report.Collected);
            Assert.Equal(["gone"], report.Missing.Select(m => m.Id));
            Assert.Equal(["unallowed"], report.NotAllowed.Select(m => m.Id));
            Assert.Equal(5, report.TotalBytes);
            var copy = ProjectSession.Open(destination);
            // The package holds its own copy of the allowed outside file.
            Assert.StartsWith(destination, copy.Resolver.ResolvePath("allowed"));
            Assert.Equal([1, 2], File.ReadAllBytes(copy.Resolver.ResolvePath("allowed")!));
            Assert.Equal([4, 5, 6], File.ReadAllBytes(copy.Resolver.ResolvePath("inside")!));
            // A destination inside the open package is refused before anything is written.
            Assert.Throws<InvalidOperationException>(() => DalrenorProjectExporter.Export(
                session.ProjectFile, session.Manifest, session.PackagePath, Path.Combine(package, "nested.dalrenor")));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
    [Fact]
    public void ResolutionChoicesPutTheNamedSideOnTheShortAxisAndCustomSizesFitWithPadding()
    {
        ExportPreset Preset(ExportResolution resolution, int? width = null, int? height = null) =>
            new() { Resolution = resolution, CustomWidth = width, CustomHeight = height };

        // A named size sets the short side, so 1000x563 at 720p gets a height of 720. The width
        // follows the aspect ratio, 1000 * 720 / 563 ≈ 1278.9, and comes out as 1278.
        Assert.Equal((1278, 720), ExportOutputSize.Resolve(1000, 563, Preset(ExportResolution.R720p)));
        // A portrait 1080x1920 timeline keeps 1080 on its short side, which here is the width.
        Assert.Equal((1080, 1920), ExportOutputSize.Resolve(1080, 1920, Preset(ExportResolution.R1080p)));
        // MatchTimeline with odd sides 1921x1081 gives 1920x1080, one less on each side.
        Assert.Equal((1920, 1080), ExportOutputSize.Resolve(1921, 1081, Preset(ExportResolution.MatchTimeline)));
        // A very wide timeline at 4K passes the pixel limit: the dialog labels the choice and refuses it.
        Assert.EndsWith("over the limit", ExportOutputSize.ChoiceLabel(ExportResolution.R4k, 4000, 400));
        Assert.False(ExportOutputSize.TryResolve(4000, 400, Preset(ExportResolution.R4k), out _, out _, out var error));
        Assert.NotNull(error);
        // A 1000x1000 custom frame from 1920x1080 holds a picture 1000 wide and 562 high (1080 *
        // 1000 / 1920 = 562.5). The last two values, 0 and 219, are about half of the leftover 0
        // and 438 in each direction.
        Assert.Equal(new ExportOutputSize.FittedExport(1000, 1000, 1000, 562, 0, 219),
            ExportOutputSize.ResolveFrame(1920, 1080, Preset(ExportResolution.MatchTimeline, 1000, 1000)));
        // 1001 fails the even-size rule, and 2000 is wider than the 1920 source while upscaling is
        // off.
        Assert.False(ExportOutputSize.TryValidateCustom(1001, 1000, 1920, 1080, allowUpscale: false, requireEven: true, out _));
        Assert.False(ExportOutputSize.TryValidateCustom(2000, 1000, 1920, 1080, allowUpscale: false, requireEven: true, out _));
    }
}
