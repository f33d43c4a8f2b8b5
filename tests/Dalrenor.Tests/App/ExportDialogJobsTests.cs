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
            created.Save(package);
            File.WriteAllBytes(Path.Combine(package, "media", "inside.png"), [4, 5, 6]);
            var session = ProjectSession.Open(package);
            session.AllowExternalMedia([allowed]);

            var destination = Path.Combine(dir, "out", "copy.dalrenor");
            var report = DalrenorProjectExporter.Export(
                session.ProjectFile, session.Manifest, session.PackagePath, destination, resolver: session.Resolver);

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
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
