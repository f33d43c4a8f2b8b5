using System.Buffers.Binary;
using Dalrenor.Core.IO;
using Whisper.net.Ggml;

namespace Dalrenor.Media.Transcription;

/// <summary>
/// The packaged Whisper English model (ggml-base.en): where it lives, fetching it once through Whisper.net's model
/// downloader, and checking that a file is that model before it is loaded. <c>DALRENOR_WHISPER_MODEL</c> pins a path;
/// a pinned path is used as it is and never downloaded to.
/// </summary>
public static class WhisperModelStore
{
    public const string ModelFileName = "ggml-base.en.bin";
    public const string PathVariable = "DALRENOR_WHISPER_MODEL";

    // ggml header of the base English model: magic "ggml", English-only vocabulary, 512-wide audio state, 6 layers.
    private const uint GgmlMagic = 0x67676d6c;
    private const int EnglishVocabulary = 51864;
    private const int BaseAudioState = 512;
    private const int BaseAudioLayers = 6;

    private static readonly SemaphoreSlim DownloadGate = new(1, 1);

    public static string ModelPath =>
        EnvCompat.Get(PathVariable) is { Length: > 0 } pinned
            ? pinned
            : Path.Combine(UserDataRoots.LocalAppDataRoot, "whisper", ModelFileName);

    public static bool IsReady => File.Exists(ModelPath);

    /// <summary>The model's path, downloading it first when it is missing.</summary>
    public static async Task<string> EnsureDefaultAsync(CancellationToken cancellationToken = default)
    {
        string path = ModelPath;
        if (File.Exists(path)) return path;
        if (EnvCompat.Get(PathVariable) is { Length: > 0 })
            throw new FileNotFoundException($"No Whisper model at {path} ({PathVariable}).", path);

        await DownloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (File.Exists(path)) return path;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string partial = path + ".partial";
            try
            {
                await using (var source = await WhisperGgmlDownloader.Default
                    .GetGgmlModelAsync(GgmlType.BaseEn, QuantizationType.NoQuantization, cancellationToken).ConfigureAwait(false))
                await using (var target = File.Create(partial))
                    await source.CopyToAsync(target, cancellationToken).ConfigureAwait(false);
                VerifyPinned(partial);
                File.Move(partial, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(partial)) File.Delete(partial);
            }
            return path;
        }
        finally
        {
            DownloadGate.Release();
        }
    }

    /// <summary>Throws unless <paramref name="modelPath"/> holds a ggml base English model.</summary>
    public static void VerifyPinned(string modelPath)
    {
        Span<byte> header = stackalloc byte[24];
        using (var stream = File.OpenRead(modelPath))
        {
            if (stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) < header.Length)
                throw new InvalidDataException($"{modelPath} is too short to be a Whisper model.");
        }
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(header);
        int vocabulary = BinaryPrimitives.ReadInt32LittleEndian(header[4..]);
        int audioState = BinaryPrimitives.ReadInt32LittleEndian(header[12..]);
        int audioLayers = BinaryPrimitives.ReadInt32LittleEndian(header[20..]);
        if (magic != GgmlMagic)
            throw new InvalidDataException($"{modelPath} is not a ggml Whisper model.");
        if (vocabulary != EnglishVocabulary || audioState != BaseAudioState || audioLayers != BaseAudioLayers)
            throw new InvalidDataException($"{modelPath} is not the Whisper base English model ({ModelFileName}).");
    }
}
