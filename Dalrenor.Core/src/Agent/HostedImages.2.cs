/*
 * Validates base64 PNG and JPEG images against a HostedImagePolicy and reads their width and
 * height from the file headers. Compose uses that check to attach images to new tool results,
 * under per-result, per-request and size budgets. AttachToHistory uses it to attach images to
 * earlier messages within a budget. Both record the 1-based position of each image they skip and
 * append a note saying which images were left out. MeasuredBytes estimates a request's size by
 * swapping each attached image for a token cost.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;

namespace Dalrenor.Core.Agent;

public static class HostedImages
{
  public const int RequestBytes = 3670016;
  public const int RequestImageChars = 3145728;
  public const int HistoryImageChars = 2097152;
  public const int HistoryRequestChars = 3145728;
  public const int HistoryImages = 8;

  /// <summary>
  /// Added to each image's cost in AttachToHistory and in MeasuredBytes.
  /// </summary>
  const int PartOverheadBytes = 64;

  /// <summary>
  /// Returns the decoded dimensions, or null on any failed check. The length bound is the longest
  /// base64 text that can decode to MaxBytes bytes: with MaxBytes 10, that is ((10 + 2) / 3) * 4 =
  /// 16 characters.
  /// </summary>
  public static (int Width, int Height)? Accepted(HostedImagePolicy policy, string mediaType, string data)
  {
    if (mediaType is null
      || data is null
      || data.Length <= 0
      || !policy.MediaTypes.Contains(mediaType, StringComparer.Ordinal)
      || data.Length % 4 != 0
      || data.Length > ((policy.MaxBytes + 2L) / 3L) * 4L
      || data.Any(c => !((c is >= 'A' and <= 'Z') || (c is >= 'a' and <= 'z') || (c is >= '0' and <= '9') || c is '+' or '/' or '=')))
      return null;
    // Four characters decode to at most three bytes, so 8 characters need 6 bytes. Trailing '='
    // padding makes count smaller than the buffer.
    var bytes = new byte[data.Length / 4 * 3];
    if (!Convert.TryFromBase64String(data, bytes, out var count) || count > policy.MaxBytes)
      return null;
    var span = bytes.AsSpan(0, count);
    // A media type the policy allows that is neither PNG nor JPEG still gives null here, so the
    // image is refused.
    var size = mediaType == "image/png" ? Png(span) : mediaType == "image/jpeg" ? Jpeg(span) : null;
    // The width is widened to long before the product, so a large width times a large height
    // cannot wrap past int.
    if (size is not { Width: >= 1, Height: >= 1 } dimensions
      || dimensions.Width > policy.MaxSide || dimensions.Height > policy.MaxSide || (long)dimensions.Width * dimensions.Height > policy.MaxPixels)
      return null;
    return dimensions;
  }

  static (int Width, int Height)? Png(ReadOnlySpan<byte> bytes)
  {
    ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
    // The first 24 bytes are the 8-byte signature, then the IHDR chunk's length and type, then
    // width and height as big-endian 32-bit values.
    if (bytes.Length < 24 || !bytes[..8].SequenceEqual(signature) || !bytes.Slice(12, 4).SequenceEqual("IHDR"u8))
      return null;
    var width = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(16, 4));
    var height = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.Slice(20, 4)); return width > int.MaxValue || height > int.MaxValue ? null : ((int Width, int Height)?)((int)width, (int)height);
  }

  static (int Width, int Height)? Jpeg(ReadOnlySpan<byte> bytes)
  {
    // The data must open with the JPEG start-of-image marker, 0xFF 0xD8.
    if (bytes.Length < 4 || bytes[0] != 255 || bytes[1] != 216)
      return null;
    int index = 2;
    // Each pass needs four readable bytes: 0xFF, the marker, and a two-byte length.
    while (index + 3 < bytes.Length)
    {
      if (bytes[index] != 255)
        return null;
      var marker = bytes[index + 1];
      // Repeated 0xFF fill bytes are skipped one at a time until a real marker appears.
      if (marker == 255)
      {
        index++;
        continue;
      }
      // Restart markers 208–215 and marker 1 carry no length field, so only their two bytes are
      // skipped.
      if (marker is >= 208 and <= 215 or 1)
      {
        index += 2;
        continue;
      }
      // End of image or start of scan reached before any frame header: no size can be read.
      if (marker == 217 || marker == 218)
        return null;
      // The length counts its own two bytes, so the segment ends at index + 2 + length.
      int length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index + 2, 2));
      if (length < 2 || index + 2 + length > bytes.Length)
        return null;
      // Start-of-frame markers are 192–207, except 196, 200 and 204. The frame header stores
      // precision at index+4, height at index+5 and width at index+7. A length of at least 7 keeps
      // both fields inside the segment.
      if (marker is >= 192 and <= 207 and not (196 or 200 or 204))
        return length >= 7
          ? ((int Width, int Height)?)(System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index + 7, 2)), System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(bytes.Slice(index + 5, 2)))
          : null;
      index += 2 + length;
    }
    return null;
  }

  /// <summary>
  /// Rounds pixels per token upward. A 100×100 image with 750 pixels per token gives (10000 + 749)
  /// / 750 = 14 tokens on top of BaseTokens.
  /// </summary>
  public static long Tokens(HostedImagePolicy policy, int width, int height)
    => policy.BaseTokens + ((long)width * height + policy.PixelsPerToken - 1) / Math.Max(1, policy.PixelsPerToken);

  static IEnumerable<AgentToolResultBlock> ImageBlocks(IEnumerable<AgentToolResultBlock>? content) => (content ?? []).Where(c => c.Kind == "image");

  /// <summary>
  /// One position gives "image 3 of 5". An ascending run gives "images 2–4 of 5". Anything else
  /// gives "images 1, 3 and 5 of 5". The run test assumes the list is ascending.
  /// </summary>
  public static string Positions(IReadOnlyList<int> positions, int total)
  {
    if (positions.Count == 1)
      return $"image {positions[0]} of {total}";
    var list = positions.Zip(positions.Skip(1)).All(p => p.Second == p.First + 1)
      ? $"{positions[0]}–{positions[^1]}"
      : string.Join(", ", positions.Take(positions.Count - 1)) + " and " + positions[^1];
    return $"images {list} of {total}";
  }

  /// <summary>
  /// A null policy returns copies that carry only Id and Content, so no images are sent.
  /// </summary>
  public static List<HostedToolResult> Compose(IReadOnlyList<HostedToolResult> results, Func<string, IReadOnlyList<AgentToolResultBlock>?> blocks, HostedImagePolicy? policy)
  {
    if (policy is null)
      return [.. results.Select(r => new HostedToolResult { Id = r.Id, Content = r.Content })];
    var drafts = new List<Draft>();
    int attached = 0;
    long bytes = 0;
    foreach (var result in results)
    {
      var images = ImageBlocks(blocks(result.Id)).ToList();
      var draft = new Draft(result, images.Count);
      for (int i = 0; i < images.Count; i++)
      {
        var image = images[i];
        if (Accepted(policy, image.MediaType, image.Base64) is null)
          draft.Refused.Add(i + 1);
        else if (draft.Attached.Count >= policy.MaxPerResult || attached >= policy.MaxPerRequest || bytes + image.Base64.Length > RequestImageChars)
          draft.Over.Add(i + 1);
        else
        {
          draft.Attached.Add((i + 1, new HostedToolImage { MediaType = image.MediaType, Data = image.Base64 }));
          attached++;
          bytes += image.Base64.Length;
        }
      }
      drafts.Add(draft);
    }
    var candidate = drafts.Select(d => d.Render()).ToList();
    // Measures the rendered results. While they are too large, the last attached image of the last
    // result that still has one is moved to Over. The loop stops once nothing is attached, even if
    // the results are still too large.
    while (HostedAgentClient.ToolResultsBytes(candidate) > RequestBytes)
    {
      var removable = drafts.LastOrDefault(d => d.Attached.Count > 0);
      if (removable is null)
        break;
      removable.Over.Add(removable.Attached[^1].Image);
      removable.Attached.RemoveAt(removable.Attached.Count - 1);
      candidate = drafts.Select(d => d.Render()).ToList();
    }
    return candidate;
  }

  public static void AttachToHistory(JsonArray messages, IReadOnlyDictionary<JsonObject, IReadOnlyList<AgentToolResultBlock>> blocks, HostedImagePolicy policy)
  {
    // The budget is whatever the serialized history leaves below HistoryRequestChars, capped at
    // HistoryImageChars. If the budget is negative, no image fits.
    long bytes = Math.Min(HistoryRequestChars - Encoding.UTF8.GetByteCount(messages.ToJsonString()), HistoryImageChars);
    int attached = 0;
    // Walks backwards, so the newest tool results get images before older ones.
    for (int m = messages.Count - 1; m >= 0; m--)
    {
      if (messages[m] is not JsonObject message || !blocks.TryGetValue(message, out var result))
        continue;
      var images = ImageBlocks(result).ToList();
      var attachedForResult = new JsonArray();
      var limitFor = new List<int>();
      for (int i = 0; i < images.Count; i++)
      {
        var image = images[i];
        if (Accepted(policy, image.MediaType, image.Base64) is null)
          limitFor.Add(i + 1);
        else
        {
          int cost = image.Base64.Length + PartOverheadBytes;
          if (attachedForResult.Count >= policy.MaxPerResult || attached >= Math.Min(HostedImages.HistoryImages, policy.MaxPerRequest) || cost > bytes)
            limitFor.Add(i + 1);
          else
          {
            attachedForResult.Add(new JsonObject { ["mediaType"] = image.MediaType, ["data"] = image.Base64 });
            attached++;
            bytes -= cost;
          }
        }
      }
      // Refused and over-budget images share a single "not attached" note. When the content is
      // missing, the note becomes the whole content.
      if (limitFor.Count > 0)
        message["content"] = message["content"]?.GetValue<string>() + $"\n[Dalrenor: {Positions(limitFor, images.Count)} from this tool result {(limitFor.Count == 1 ? "is" : "are")} not attached.]";
      if (attachedForResult.Count > 0)
        message["images"] = attachedForResult;
    }
  }

  public static long MeasuredBytes(JsonArray messages, HostedImagePolicy policy)
  {
    // Works on a deep clone, so the caller's messages keep their images.
    if (policy is null || !messages.Any(m => m is JsonObject o && o.ContainsKey("images")))
      return Encoding.UTF8.GetByteCount(messages.ToJsonString());
    var draft = (JsonArray)messages.DeepClone();
    long tokens = 0;
    foreach (var message in draft.OfType<JsonObject>())
      if (message["images"] is JsonArray images)
      {
        foreach (var attachment in images.OfType<JsonObject>())
          if (Accepted(policy, attachment["mediaType"]?.GetValue<string>(), attachment["data"]?.GetValue<string>()) is var dimensions && dimensions is not null)
            tokens += Tokens(policy, dimensions.Value.Width, dimensions.Value.Height) + PartOverheadBytes;
        message.Remove("images");
      }
    // Sums the text's UTF-8 byte count and the image token estimates into one number.
    return Encoding.UTF8.GetByteCount(draft.ToJsonString()) + tokens;
  }

  /// <summary>
  /// Holds one result's outcome during Compose. The lists hold 1-based image positions within that
  /// result.
  /// </summary>
  sealed class Draft
  {
    public Draft(HostedToolResult result, int total)
    {
      Result = result;
      Total = total;
    }
    public HostedToolResult Result { get; }
    public int Total { get; }
    public List<(int Image, HostedToolImage Payload)> Attached { get; } = [];
    public List<int> Over { get; } = [];
    public List<int> Refused { get; } = [];

    public HostedToolResult Render()
    {
      var content = Result.Content;
      // Over is sorted here because Compose's trimming loop appends positions out of order.
      if (Over.Count > 0)
        content += Note([.. Over.Order()], Total, "over the hosted size limit");
      if (Refused.Count > 0)
        content += Note(Refused, Total, "not a PNG or JPEG the hosted service accepts");
      // Images stays null when nothing is attached.
      return new HostedToolResult { Id = Result.Id, Content = content, Images = Attached.Count > 0 ? [.. Attached.Select(a => a.Payload)] : null };
    }
  }

  static string Note(IReadOnlyList<int> positions, int total, string state)
    => $"\n[Dalrenor: {Positions(positions, total)} from this tool result {(positions.Count == 1 ? "was" : "were")} not sent: {state}.]";
}
