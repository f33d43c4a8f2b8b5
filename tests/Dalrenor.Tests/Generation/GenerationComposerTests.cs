/*
 * Drives the static rules behind the Generate panel. These cover picking a default model and
 * operation from a hosted catalog, grouping models by whether they need references, offering
 * preset or custom sizes within stated limits, flagging a quote above the credit balance, and
 * building the hosted submit body. Op builds an available operation profile that takes no inputs
 * when minSources is 0, and otherwise takes one first_frame image input whose minimum is
 * minSources.
 */
using Dalrenor.Core.Account;
using Dalrenor.Generation;
using Xunit;

namespace Dalrenor.Tests.Generation;

/// <summary>The rules the Generate panel picks models, operations and prices by.</summary>
public sealed class GenerationComposerTests
{
    static HostedMediaOperationProfile Op(string name, int minSources) =>
        new() { Operation = name, Available = true, Inputs = minSources == 0 ? [] : [new() { Role = "first_frame", Kinds = ["image"], Min = minSources, Max = 1 }] };

    [Fact]
    public void MediaModelsStartOnAnOperationThatFitsTheirSourcesAndListByReferences()
    {
        var prompted = new HostedMediaProfile { Id = "m1", DisplayName = "Motion", Category = "video",
            Operations = [Op("text_to_video", 0), Op("image_to_video", 1)] };
        var referenced = new HostedMediaProfile { Id = "m2", DisplayName = "Refs", Category = "video",
            Operations = [Op("reference_to_video", 1)] };
        // Enabled operations are listed as "model:operation" pairs, and the referenced model is
        // listed first.
        var catalog = new HostedMediaCatalog { Configured = true, AcceptJobs = true, Models = [referenced, prompted],
            EnabledOperations = ["m1:text_to_video", "m1:image_to_video", "m2:reference_to_video"] };

        // For video the default is m2; with no audio model in the catalog, the default is null.
        Assert.Equal("m2", GenerationModelGrouping.PreferredDefaultModelId(catalog, GenerationKind.Video));
        Assert.Null(GenerationModelGrouping.PreferredDefaultModelId(catalog, GenerationKind.Audio));
        // A requested image_to_video falls back to text_to_video when both flags are false, and
        // becomes image_to_video when either flag is true.
        Assert.Equal("text_to_video", GenerationModelGrouping.PreferredOperation(catalog, prompted, "image_to_video", false, false)!.Operation);
        Assert.Equal("image_to_video", GenerationModelGrouping.PreferredOperation(catalog, prompted, null, true, false)!.Operation);
        Assert.Equal("image_to_video", GenerationModelGrouping.PreferredOperation(catalog, prompted, "image_to_video", false, true)!.Operation);

        // m2's only operation needs a source, so it is the model marked as requiring references.
        var choices = catalog.Models.Select(m => new GenerationModelChoice(m.Id, m.DisplayName, GenerationModelGrouping.RequiresReferences(catalog, m)));
        var sections = GenerationModelGrouping.Group(choices);
        // The untitled section comes first and shows no header, while the "Needs references"
        // section shows one.
        Assert.Equal([("", "m1"), ("Needs references", "m2")], sections.Select(s => (s.Title, s.Models.Single().Id)));
        Assert.Equal([false, true], sections.Select(GenerationModelGrouping.ShouldShowHeader));
    }

    [Fact]
    public void TheSizePickerOffersCustomSizesOnlyWithinTheModelsLimits()
    {
        // The limits text lets custom sizes through, and reading the custom choice with 1536 ×
        // 1024 returns "1536x1024".
        var open = ResolutionChoices.For("size", [], "1024x1024", "Sides 256..2048 px, area 0.25MP..4MP.")!;
        Assert.True(open.AllowsCustom);
        Assert.Equal("1024x1024", open.Selected);
        Assert.Equal("1536x1024", open.Read(ResolutionChoices.Custom, 1536, 1024));
        // A 4096 px side exceeds the 2048 px limit, so reading it throws with the side-limit
        // message.
        Assert.Equal("Each side must be 256 to 2048 px.", Assert.Throws<InvalidOperationException>(() => open.Read(ResolutionChoices.Custom, 4096, 1024)).Message);

        // With a fixed list, the default "auto" is not among the choices, so the selection is
        // empty and reading it returns null. Custom sizes are refused.
        var listed = ResolutionChoices.For("size", ["1024x1024", "1536x1024"], "auto", "")!;
        Assert.Equal("", listed.Selected);
        Assert.Null(listed.Read(listed.Selected));
        Assert.Throws<InvalidOperationException>(() => listed.Read(ResolutionChoices.Custom, 1024, 1024));
    }

    [Fact]
    public void AQuotedPriceOverTheBalanceIsShownAsAnErrorAndTheSubmitCarriesTheQuote()
    {
        // This balance has 5 credits available, so a quote of 12 cannot be covered but a quote of
        // 5 can.
        var balance = new CreditBalance(5, 0, 5);
        var estimate = GenerationCreditEstimate.Resolve(false, false, true, true, false, false, 12, true,
            balance.CanCover(12), balance.Available);
        Assert.True(estimate.IsError);
        Assert.StartsWith("Needs 12 credits; 5 available.", estimate.ToolTip);
        Assert.True(balance.CanCover(5));

        // The submit method is upscale_media, and its body carries the quote id, the 12-credit
        // cap, the model and the operation; the prompt "sharper" is not in it.
        var (method, body) = GenerationComposerSubmission.BuildHostedMediaSubmit(GenerationKind.Upscale, "q1", 12, "m3", "upscale_video", "sharper", true);
        Assert.Equal("upscale_media", method);
        Assert.Equal("""{"quoteId":"q1","maxCredits":12,"model":"m3","operation":"upscale_video"}""", body.ToJsonString());
    }
}
