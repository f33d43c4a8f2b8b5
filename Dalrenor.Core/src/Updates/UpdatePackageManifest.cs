namespace Dalrenor.Core.Updates;

using System;
using System.IO;
using System.IO.Compression;
using System.Xml;

/// <summary>
/// Package name, publisher and version as declared by a package's AppxManifest.xml.
/// </summary>
/// <remarks>
/// These are plain attributes of XML text and carry no trust on their own. A caller that relies
/// on them must have already required a valid Authenticode signature, because the signature is
/// what binds this text to a publisher.
/// </remarks>
public sealed record UpdatePackageIdentity(string Name, string Publisher, Version Version);

/// <summary>
/// Reads identity from a package archive; the result is meaningful only after the signature has
/// been checked.
/// </summary>
public static class UpdatePackageManifest
{
    public const string EntryName = "AppxManifest.xml";

    // Only a root <Package> element in the Windows 10 foundation namespace is accepted.
    private const string FoundationNamespace = "http://schemas.microsoft.com/appx/manifest/foundation/windows10";

    // Refuse pathological manifests instead of buffering them: a real one is a few KB.
    private const int MaxManifestCharacters = 1 << 20;

    /// <summary>Reads the package identity, or null when it cannot be established.</summary>
    /// <remarks>
    /// Only the single, unencrypted <c>AppxManifest.xml</c> counts. A package with two entries of
    /// that name is rejected rather than letting us guess which one the signature covers.
    /// </remarks>
    public static UpdatePackageIdentity TryRead(ZipArchive archive)
    {
        // SingleEntry must return null on duplicates, which makes the duplicate rule described
        // above hold.
        var entry = UpdatePackageSignature.SingleEntry(archive, EntryName);
        // Compressed and uncompressed lengths are bytes, not characters; this is only an early
        // cap, and MaxCharactersInDocument enforces the limit during parsing.
        if (entry is null || entry.Length > MaxManifestCharacters)
        {
            return null;
        }

        var settings = new XmlReaderSettings
        {
            // Explicitly forbid DTDs and resolvers: this manifest is attacker-controlled input.
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = MaxManifestCharacters,
            IgnoreComments = true,
        };

        try
        {
            using var stream = entry.Open();
            using var reader = XmlReader.Create(stream, settings);

            // Anything other than a foundation-namespace Package root means no identity.
            if (reader.MoveToContent() != XmlNodeType.Element
                || reader.LocalName != "Package"
                || reader.NamespaceURI != FoundationNamespace)
            {
                return null;
            }

            // Only <Package>'s own direct <Identity> child: foundation-level <Dependencies> and
            // <Capabilities> also carry Name/Publisher/Version, and iterating into those would let
            // a hostile package borrow its identity from an unrelated element.
            while (reader.Read())
            {
                // Depth 1 is a direct child of the root element.
                if (reader.NodeType != XmlNodeType.Element
                    || reader.Depth != 1
                    || reader.LocalName != "Identity"
                    || reader.NamespaceURI != FoundationNamespace)
                {
                    continue;
                }

                // A present but incomplete Identity ends the search with null instead of looking
                // for another.
                var name = reader.GetAttribute("Name");
                var publisher = reader.GetAttribute("Publisher");
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(publisher))
                {
                    return null;
                }

                // Full four-part version: no Version.ToString() normalization, and a revision of
                // -1 ("not set") is rejected too since no real MSIX identity writes that.
                return !Version.TryParse(reader.GetAttribute("Version"), out var version) || version.Revision < 0
                    ? null
                    : new UpdatePackageIdentity(name, publisher, version);
            }
        }
        catch (XmlException)
        {
            // Malformed or oversized XML, including a DTD, yields no identity instead of an
            // exception.
            return null;
        }
        catch (InvalidDataException)
        {
            // A corrupt compressed entry is treated like a missing manifest.
            return null;
        }

        // No direct Identity child was found.
        return null;
    }
}

/// <summary>
/// The identity an update package must present before it may install, derived from the
/// currently installed Dalrenor package.
/// </summary>
public sealed record UpdateExpectation(string Name, string Publisher, Version InstalledVersion);
