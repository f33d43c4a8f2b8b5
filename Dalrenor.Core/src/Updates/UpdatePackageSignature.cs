/*
 * Decides whether a downloaded update package may be installed. Verify opens the zip and requires
 * exactly one AppxManifest.xml and at most one AppxSignature.p7x. It then checks, in order: the
 * manifest identity against the running app, the version against the feed and the installed build,
 * the signer named in the .p7x against the manifest's publisher, and finally a trust verifier,
 * which defaults to UpdatePackageTrust's WinVerifyTrust call. The first check that fails becomes
 * the refusal returned. ReadSigner and PublisherNamesMatch do the .p7x parsing and name
 * comparison. UpdatePackageTrust holds the native interop.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Dalrenor.Core.Updates;

/// <summary>A package's own word against what the known-good feed announced.</summary>
public sealed record UpdatePackageCheck(UpdateRefusal Refusal, string Detail = "")
{
    /// <summary>
    /// Detail is filled only on refusals; an accepted check carries the default empty string.
    /// </summary>
    public bool Accepted => Refusal == UpdateRefusal.None;
}

/// <summary>
/// AppxSignature.p7x, and what the two agree the package is.
///
/// The package carries this file whatever it signs, so its presence proves nothing until
/// <see cref="Verify"/> has checked the signature and the signer's subject against the same
/// package's AppxManifest.xml.
/// </summary>
public static class UpdatePackageSignature
{
    /// <summary>
    /// Matched by IsNamed, so case, backslashes and leading slashes in the zip entry name do not
    /// matter.
    /// </summary>
    public const string EntryName = "AppxSignature.p7x";

    const string SignedDataOid = "1.2.840.113549.1.7.2";
    /// <summary>
    /// Cap on the .p7x bytes ReadEntry hands back (1 MiB = 1048576). Anything longer comes back
    /// empty, and ReadSigner rejects an empty array.
    /// </summary>
    const int MaxSignatureBytes = 1024 * 1024;

    /// <summary>
    /// Four-byte marker ahead of the ASN.1 in a .p7x; ReadSigner checks it and parses only what
    /// follows.
    /// </summary>
    static ReadOnlySpan<byte> Prefix => [(byte)'P', (byte)'K', (byte)'C', (byte)'X'];

    /// <summary>
    /// True only when exactly one entry has the name, so a duplicated signature reads as absent.
    /// Zip errors propagate here, unlike in Verify.
    /// </summary>
    public static bool HasAppxSignature(string packagePath)
    {
        using var archive = System.IO.Compression.ZipFile.OpenRead(packagePath);
        return SingleEntry(archive, EntryName) is not null;
    }

    /* ---------------------------------------------------------------- verify */

    public static UpdatePackageCheck Verify(string packagePath, UpdateExpectation expected,
        string feedVersion, Func<string, UpdateTrustResult>? trust = null)
    {
        // Declared outside the try so both survive the archive's disposal; ReadEntry gives p7x its
        // own array.
        UpdatePackageIdentity? identity;
        byte[]? p7x;
        try
        {
            using var archive = System.IO.Compression.ZipFile.OpenRead(packagePath);

            // One entry of each, at most: a second AppxManifest.xml or AppxSignature.p7x is
            // never what a packaging tool produces, and what a reader sees once would be a
            // guess about what runs.
            if (CountEntries(archive, "AppxManifest.xml") != 1
                || CountEntries(archive, EntryName) > 1)
                return new(UpdateRefusal.NotAPackage, "a package has one manifest and at most one signature");

            // A null identity is refused only after the archive is closed.
            identity = UpdatePackageManifest.TryRead(archive);
            // The count check above already ruled out duplicates, so null here means no entry.
            // That case is reported as Unsigned only after the identity and version checks pass.
            p7x = ReadEntry(SingleEntry(archive, EntryName));
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Only file and zip failures become NotAPackage; any other exception reaches the
            // caller.
            return new(UpdateRefusal.NotAPackage, ex.Message);
        }
        if (identity is null)
            return new(UpdateRefusal.NotAPackage, "no readable package identity");

        // The name is compared ignoring case, but the publisher must match ordinally.
        if (!string.Equals(identity.Name, expected.Name, StringComparison.OrdinalIgnoreCase))
            return new(UpdateRefusal.WrongApp, $"the package is {identity.Name}; this app is {expected.Name}");
        if (!string.Equals(identity.Publisher, expected.Publisher, StringComparison.Ordinal))
            return new(UpdateRefusal.WrongPublisher, $"the package's publisher is {identity.Publisher}; this app's is {expected.Publisher}");

        // A null feedVersion is passed as an empty string. The package's version must equal the
        // announced one after canonicalizing both, not merely be newer.
        if (!UpdateChecker.TryParseNumericVersion(feedVersion ?? "", out var announced)
            || UpdateChecker.Canonical(announced) != UpdateChecker.Canonical(identity.Version))
            return new(UpdateRefusal.VersionMismatch,
                $"the package is {identity.Version}; the feed announced {feedVersion}");
        // Equal versions are refused too, so the installed build is never reinstalled through this
        // path.
        if (UpdateChecker.Canonical(identity.Version) <= UpdateChecker.Canonical(expected.InstalledVersion))
            return new(UpdateRefusal.NotNewer,
                $"the package is {identity.Version}; this app is {expected.InstalledVersion}");

        if (p7x is null)
            return new(UpdateRefusal.Unsigned, $"the package has no {EntryName}");

        // The certificate is disposed once its subject is compared. This checks only that the
        // signer and manifest agree; chain trust is left to the verifier below.
        using (var signer = ReadSigner(p7x))
        {
            if (signer is null)
                return new(UpdateRefusal.Tampered, $"{EntryName} is not a readable signature");
            if (!PublisherNamesMatch(signer.SubjectName, identity.Publisher))
                return new(UpdateRefusal.WrongPublisher,
                    $"signed by {signer.Subject}; the package says {identity.Publisher}");
        }

        // A caller-supplied trust delegate replaces WinVerifyTrust; it receives the same package
        // path.
        var result = (trust ?? UpdatePackageTrust.Verify)(packagePath);
        // The default arm covers Untrusted and any verdict added later, so nothing unrecognized is
        // accepted.
        return result.Verdict switch
        {
            UpdateTrustVerdict.Trusted => new(UpdateRefusal.None),
            UpdateTrustVerdict.Unsigned => new(UpdateRefusal.Unsigned, $"WinVerifyTrust {result.CodeText}"),
            UpdateTrustVerdict.Tampered => new(UpdateRefusal.Tampered, $"WinVerifyTrust {result.CodeText}"),
            UpdateTrustVerdict.Unavailable => new(UpdateRefusal.Untrusted,
                "this platform cannot check a package signature"),
            _ => new(UpdateRefusal.Untrusted, $"WinVerifyTrust {result.CodeText}"),
        };
    }

    /* ------------------------------------------------------------- p7x, read */

    /// <summary>The signer's certificate behind a .p7x, or null when none can be read from it.</summary>
    public static X509Certificate2? ReadSigner(byte[] p7x)
    {
        // Must be longer than the prefix, which rejects the empty array ReadEntry returns for
        // oversized entries.
        if (p7x.Length <= Prefix.Length || !p7x.AsSpan(0, Prefix.Length).SequenceEqual(Prefix))
            return null;
        try
        {
            // BER rather than DER, so indefinite lengths and unsorted sets in the signature still
            // parse.
            var reader = new AsnReader(p7x.AsMemory(Prefix.Length), AsnEncodingRules.BER);
            // ContentInfo is a SEQUENCE of a content-type OID and an explicit [0] content; only
            // SignedData is accepted.
            var contentInfo = reader.ReadSequence();
            if (contentInfo.ReadObjectIdentifier() != SignedDataOid)
                return null;

            // Unwraps the explicit [0], then the SignedData SEQUENCE. Its version, digest
            // algorithms and encapsulated content are skipped unread.
            var signedData = contentInfo
                .ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 0))
                .ReadSequence();
            signedData.ReadInteger();               // version
            signedData.ReadEncodedValue();          // digestAlgorithms
            signedData.ReadEncodedValue();          // encapContentInfo

            // The optional certificates field is an implicit [0] SET; it is absent when no
            // certificate is embedded, which leaves no signer.
            var certificates = new List<ReadOnlyMemory<byte>>();
            if (signedData.HasData)
            {
                var tag = signedData.PeekTag();
                if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
                {
                    // The true argument skips DER sort-order validation of the set.
                    var set = signedData.ReadSetOf(true, new Asn1Tag(TagClass.ContextSpecific, 0));
                    while (set.HasData)
                    {
                        var nextTag = set.PeekTag();
                        var value = set.ReadEncodedValue();
                        // An X509 certificate is a SEQUENCE; v2 attribute certificates do
                        // not select here, and there is nothing to gain from them if they did.
                        if (nextTag.HasSameClassAndValue(Asn1Tag.Sequence))
                            certificates.Add(value);
                    }
                }
            }
            // Revocations [1], when packed, are not read.
            if (signedData.HasData)
            {
                // An implicit [1] here is the revocation list; it is skipped so the reader lands
                // on signerInfos.
                var tag = signedData.PeekTag();
                if (tag.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 1)))
                    signedData.ReadEncodedValue();
            }

            // SignerInfos is read without sort-order validation. An empty set makes ReadSequence
            // throw, and that ends as null below.
            var signerInfos = signedData.ReadSetOf(true);
            var signerInfo = signerInfos.ReadSequence();
            // A signature with more than one signer has no single signer to check.
            if (signerInfos.HasData)
                return null;
            signerInfo.ReadInteger();               // version
            Func<X509Certificate2, bool> matches;

            // The signer identifier is either issuerAndSerialNumber (a SEQUENCE) or a subject key
            // identifier (implicit [0]). Any other tag yields null.
            var sid = signerInfo.PeekTag();
            if (sid.HasSameClassAndValue(Asn1Tag.Sequence))
            {
                var item = signerInfo.ReadSequence();
                var issuerDer = item.ReadEncodedValue();
                var issuer = issuerDer.ToArray();
                var serial = item.ReadInteger();
                // Issuer is compared as raw DER bytes and serial as a signed big-endian integer.
                // For example, serial bytes 00 80 give 128 and match an ASN.1 INTEGER 128.
                matches = c => c.IssuerName.RawData.AsSpan().SequenceEqual(issuer)
                    && new BigInteger(c.SerialNumberBytes.Span, isUnsigned: false, isBigEndian: true) == serial;
            }
            else if (sid.HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
            {
                var keyId = signerInfo.ReadOctetString(new Asn1Tag(TagClass.ContextSpecific, 0));
                // A certificate matches when any of its subject key identifier extensions carries
                // exactly these bytes.
                matches = c => c.Extensions
                    .OfType<X509SubjectKeyIdentifierExtension>()
                    .Any(e => e.SubjectKeyIdentifierBytes.Span.SequenceEqual(keyId));
            }
            else
            {
                return null;
            }

            /* Two different certificates that both match the signer identifier leave the
               signer in doubt, so neither is taken. */
            X509Certificate2? signer = null;
            // A certificate that fails to load throws CryptographicException, which makes the
            // whole read return null.
            foreach (var candidate in certificates)
            {
                var certificate = X509CertificateLoader.LoadCertificate(candidate.Span);
                if (!matches(certificate))
                {
                    certificate.Dispose();
                    continue;
                }
                // The first match is kept; later matches are only compared against it.
                if (signer is null)
                {
                    signer = certificate;
                    continue;
                }
                // Byte-identical copies of the same certificate count as one signer.
                var same = signer.RawDataMemory.Span.SequenceEqual(certificate.RawDataMemory.Span);
                certificate.Dispose();
                if (!same)
                {
                    signer.Dispose();
                    return null;
                }
            }
            // Null when no embedded certificate matched the signer identifier.
            return signer;
        }
        catch (Exception ex) when (ex is AsnContentException
            or System.Security.Cryptography.CryptographicException)
        {
            // Malformed ASN.1 or certificates end as null, which Verify reports as Tampered.
            return null;
        }
    }

    /// <summary>
    /// The same attributes in the same order, with the same values. Anything else in the
    /// RDN contents means a different identity.
    /// </summary>
    public static bool PublisherNamesMatch(X500DistinguishedName subject, string publisher)
    {
        // An unparseable manifest publisher matches no signer.
        X500DistinguishedName publisherName;
        try { publisherName = new X500DistinguishedName(publisher); }
        catch (System.Security.Cryptography.CryptographicException) { return false; }

        // Both names are enumerated in the same direction, so position i refers to the same RDN in
        // each. An empty subject never matches, even an empty publisher.
        var found = subject.EnumerateRelativeDistinguishedNames(reversed: true).ToList();
        var claimed = publisherName.EnumerateRelativeDistinguishedNames(reversed: true).ToList();
        if (found.Count == 0 || found.Count != claimed.Count)
            return false;
        for (var i = 0; i < found.Count; i++)
        {
            var x = found[i];
            var y = claimed[i];
            // Multi-valued RDNs are compared byte for byte, so their encoding and element order
            // must agree.
            if (x.HasMultipleElements || y.HasMultipleElements)
            {
                if (!x.RawData.Span.SequenceEqual(y.RawData.Span))
                    return false;
                continue;
            }
            // Single-valued RDNs compare the attribute OID and the decoded string ordinally.
            // String encoding may differ, but "CN=Example" and "CN=example" do not match.
            if (x.GetSingleElementType().Value != y.GetSingleElementType().Value
                || !string.Equals(x.GetSingleElementValue(), y.GetSingleElementValue(), StringComparison.Ordinal))
                return false;
        }
        return true;
    }

    /* --------------------------------------------------------------- zip */

    internal static System.IO.Compression.ZipArchiveEntry? SingleEntry(
        System.IO.Compression.ZipArchive archive, string name)
    {
        // Null both when the name is missing and when it appears twice.
        System.IO.Compression.ZipArchiveEntry? found = null;
        foreach (var entry in archive.Entries)
        {
            if (!IsNamed(entry, name)) continue;
            // A package with the name twice has no single answer.
            if (found is not null) return null;
            found = entry;
        }
        return found;
    }

    /// <summary>
    /// Uses the same normalization, so "/AppxManifest.xml" and "appxmanifest.xml" count as two
    /// manifests.
    /// </summary>
    static int CountEntries(System.IO.Compression.ZipArchive archive, string name)
        => archive.Entries.Count(entry => IsNamed(entry, name));

    /// <summary>
    /// "\AppxSignature.p7x" becomes "AppxSignature.p7x" and matches. An entry inside a folder keeps
    /// its path and does not.
    /// </summary>
    static bool IsNamed(System.IO.Compression.ZipArchiveEntry entry, string name)
        => entry.FullName.Replace('\\', '/').TrimStart('/')
            .Equals(name, StringComparison.OrdinalIgnoreCase);

    static byte[]? ReadEntry(System.IO.Compression.ZipArchiveEntry? entry)
    {
        if (entry is null) return null;
        // The declared length is checked first, but the read below is capped as well because the
        // stream may deliver more.
        if (entry.Length > MaxSignatureBytes) return [];
        using var stream = entry.Open();
        // One byte larger than the cap, so an over-long stream shows up as total = 1048577 and is
        // returned empty.
        var buffer = new byte[MaxSignatureBytes + 1];
        var total = 0;
        int read;
        while (total < buffer.Length && (read = stream.Read(buffer, total, buffer.Length - total)) > 0)
            total += read;
        // The range copies only the bytes actually read.
        return total > MaxSignatureBytes ? [] : buffer[..total];
    }
}

/// <summary>What WinVerifyTrust found, as a verdict together with the code it returned.</summary>
public sealed record UpdateTrustResult(UpdateTrustVerdict Verdict, int Code)
{
    /// <summary>
    /// Eight hex digits, two's complement for negative codes, e.g. TRUST_E_NOSIGNATURE prints as
    /// 0x800B0100.
    /// </summary>
    public string CodeText => $"0x{Code:X8}";
}

/// <summary>
/// WinVerifyTrust over a package file, with no UI and no revocation lookups.
/// </summary>
public static class UpdatePackageTrust
{
    /// <summary>
    /// WINTRUST_ACTION_GENERIC_VERIFY_V2, the Authenticode policy provider.
    /// </summary>
    static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Values mirror wintrust.h: no UI, no revocation checks, a file subject, a verify then close
    /// state action, and MD2/MD4 hashes refused.
    /// </summary>
    const uint WtdUiNone = 2;
    const uint WtdRevokeNone = 0;
    const uint WtdChoiceFile = 1;
    const uint WtdStateActionVerify = 1;
    const uint WtdStateActionClose = 2;
    const uint WtdRevocationCheckNone = 0x10;
    const uint WtdDisableMd2Md4 = 0x00002000;

    /// <summary>
    /// HRESULTs for a missing signature, an unrecognized subject format and a digest mismatch;
    /// Classify maps them to verdicts.
    /// </summary>
    const int TrustENoSignature = unchecked((int)0x800B0100);
    const int TrustESubjectFormUnknown = unchecked((int)0x800B0003);
    const int TrustEBadDigest = unchecked((int)0x80096010);

    public static UpdateTrustResult Verify(string packagePath)
    {
        // Off Windows no call is made; Verify turns Unavailable into an Untrusted refusal.
        if (!OperatingSystem.IsWindows())
            return new(UpdateTrustVerdict.Unavailable, 0);

        // Both unmanaged blocks are freed in finally. The full path keeps the result independent
        // of the current directory.
        var pathPtr = Marshal.StringToHGlobalUni(Path.GetFullPath(packagePath));
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            // fDeleteOld is false because the freshly allocated block holds no prior structure to
            // release.
            Marshal.StructureToPtr(new WintrustFileInfo
            {
                CbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
                PcwszFilePath = pathPtr,
            }, fileInfoPtr, fDeleteOld: false);

            var data = new WintrustData
            {
                CbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                DwUIChoice = WtdUiNone,
                FdwRevocationChecks = WtdRevokeNone,
                DwUnionChoice = WtdChoiceFile,
                PFile = fileInfoPtr,
                DwStateAction = WtdStateActionVerify,
                DwProvFlags = WtdDisableMd2Md4 | WtdRevocationCheckNone,
            };
            var actionId = GenericVerifyV2;
            // A zero window handle together with WtdUiNone keeps the provider from showing any UI.
            var hr = WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);

            // The state the trust provider opens has to be closed whatever the verdict was.
            data.DwStateAction = WtdStateActionClose;
            // The close call's return value is ignored; only hr from the verify call decides the
            // verdict.
            WinVerifyTrust(IntPtr.Zero, ref actionId, ref data);

            return new(Classify(hr), hr);
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(pathPtr);
        }
    }

    /// <summary>
    /// Only 0 is trusted. Any unlisted nonzero code, such as a chain error, is Untrusted rather
    /// than Unsigned or Tampered.
    /// </summary>
    internal static UpdateTrustVerdict Classify(int code) => code switch
    {
        0 => UpdateTrustVerdict.Trusted,
        TrustENoSignature or TrustESubjectFormUnknown => UpdateTrustVerdict.Unsigned,
        TrustEBadDigest => UpdateTrustVerdict.Tampered,
        _ => UpdateTrustVerdict.Untrusted,
    };

    /// <summary>
    /// Field order and nint pointer fields must match native WINTRUST_DATA on both 32- and 64-bit;
    /// CbStruct tells the provider which layout it received.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WintrustData
    {
        public uint CbStruct;
        public nint PPolicyCallbackData;
        public nint PSipClientData;
        public uint DwUIChoice;
        public uint FdwRevocationChecks;
        public uint DwUnionChoice;
        public nint PFile;
        public uint DwStateAction;
        public nint HWvtStateData;
        public nint PwszUrlReference;
        public uint DwProvFlags;
        public uint DwUIContext;
        public nint PSignatureSettings;
    }

    /// <summary>
    /// Native WINTRUST_FILE_INFO. Only the path is set, leaving the file handle and known-subject
    /// fields zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct WintrustFileInfo
    {
        public uint CbStruct;
        public nint PcwszFilePath;
        public nint HFile;
        public nint PgKnownSubject;
    }

    /// <summary>
    /// Returns the trust result as a LONG, zero on success, which Classify interprets.
    /// </summary>
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid pgActionId, ref WintrustData pWvtData);
}
