/*
 * Validates image payloads against a hosted-model policy and decides which images go into a
 * request, so that invalid or over-limit images are left out and named in the text instead.
 * Accepted decodes and checks each payload, reading its dimensions from the PNG or JPEG header.
 * Compose applies it to one turn's tool results with per-result, per-request and base64 caps, then
 * drops the newest attachments until the serialized results fit the byte cap. AttachToHistory
 * walks an existing conversation newest first, sharing one image count and one byte budget between
 * tool-result and user images, and MeasuredBytes sizes a request with each accepted image priced
 * by Tokens rather than by its base64.
 */
using System.Text;
using Nodes = System.Text.Json.Nodes;

namespace Dalrenor.Core.Agent;

/// <summary>
/// Hosted-model image attachments: the caps a request is held under, the policy's image
/// limits, and the ledger that keeps a conversation's attachments inside them. Image bytes
/// are never rewritten - only omitted, with the omission said in the text sent.
/// </summary>
public static class HostedImages
{
   /// <summary>The most bytes a request body is held under.</summary>
   public const int RequestBytes = 3670016;

   /// <summary>The most base64 the images attached to one request may total.</summary>
   public const int RequestImageChars = 3145728;

   /// <summary>The most base64 the images re-attached to a conversation's history may total.</summary>
   public const int HistoryImageChars = 2097152;

   /// <summary>
   /// The most bytes a history's messages and the images re-attached to them may total together.
   /// </summary>
   public const int HistoryRequestChars = 3145728;

   /// <summary>The most images a history re-attaches across one request.</summary>
   public const int HistoryImages = 8;

   /// <summary>One image part's framing in a request body, beside its base64 payload.</summary>
   const int PartOverheadBytes = 64;

   /// <summary>
   /// Whether an image part is one the policy accepts: a declared type it lists, plain base64
   /// that decodes to no more than <see cref="HostedImagePolicy.MaxBytes"/>, and bytes whose
   /// own dimensions fall within the policy's side and pixel caps. The payload's length and
   /// characters are checked before a byte is decoded. Answers those dimensions, or null.
   /// </summary>
   public static (int Width, int Height)? Accepted(HostedImagePolicy policy, string mediaType, string data)
   {
      // Null or empty input is refused before the policy is read, so a missing payload never
      // reaches the decoder.
      if (mediaType == null || data == null || data.Length == 0)
      {
         return null;
      }

      // The cheap checks run first: a policy with no media types refuses everything, base64 must
      // come in 4-char groups, and the length cap is the most chars MaxBytes can encode. For
      // example, a MaxBytes of 1,000,000 gives (1,000,002 / 3) * 4 = 1,333,336 chars. The
      // character filter admits '=' anywhere and leaves its placement to the decoder.
      if (policy.MediaTypes is not { } types
         || !types.Contains(mediaType, StringComparer.Ordinal)
         || data.Length % 4 != 0
         || data.Length > (policy.MaxBytes + 2L) / 3 * 4
         || data.Any(c => c is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '+' or '/' or '=')))
      {
         return null;
      }

      // The buffer is sized for a full last group, but padding makes the decoded length up to two
      // bytes shorter, so MaxBytes is checked again on the real length.
      var bytes = new byte[data.Length / 4 * 3];
      if (!Convert.TryFromBase64String(data, bytes, out var length) || length > policy.MaxBytes)
      {
         return null;
      }

      // Only PNG and JPEG are parsed, so any other type the policy lists yields no size and is
      // refused.
      var size = mediaType switch
      {
         "image/png" => Png(bytes.AsSpan(0, length)),
         "image/jpeg" => Jpeg(bytes.AsSpan(0, length)),
         _ => ((int Width, int Height)?)null,
      };

      // A zero side read from a header is rejected here, and the pixel product is taken as long so
      // that sides such as 50,000 x 50,000 do not overflow int.
      return size is { } s && s.Width >= 1 && s.Height >= 1 && s.Width <= policy.MaxSide && s.Height <= policy.MaxSide && (long)s.Width * s.Height <= policy.MaxPixels
         ? s
         : null;
   }

   /// <summary>
   /// Reads the IHDR chunk that must follow the signature: bytes 8–11 hold its length, 12–15 its
   /// type, 16–19 the width and 20–23 the height, all big-endian, which is why 24 bytes are the
   /// minimum.
   /// </summary>
   static (int Width, int Height)? Png(ReadOnlySpan<byte> b)
   {
      ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
      if (b.Length < 24 || !b[..8].SequenceEqual(signature) || !b.Slice(12, 4).SequenceEqual("IHDR"u8))
      {
         return null;
      }

      var width = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b[16..]);
      var height = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b[20..]);
      // Values above int.MaxValue are refused rather than cast, since the cast would turn them
      // negative.
      return width <= int.MaxValue && height <= int.MaxValue ? ((int)width, (int)height) : null;
   }

   /// <summary>
   /// The dimensions in a JPEG's frame header. The markers before it are skipped by their own
   /// lengths; a marker whose segment does not fit inside the payload answers nothing, as does
   /// reaching the end of image or the start of scan first.
   /// </summary>
   static (int Width, int Height)? Jpeg(ReadOnlySpan<byte> b)
   {
      // The payload must open with 0xff 0xd8, the start-of-image marker.
      if (b.Length < 4 || b[0] != 0xff || b[1] != 0xd8)
      {
         return null;
      }

      // The bound i + 3 < b.Length keeps a marker and its two-byte length readable at every step.
      for (var i = 2; i + 3 < b.Length;)
      {
         if (b[i] != 0xff)
         {
            return null;
         }

         var marker = b[i + 1];
         // A repeated 0xff is fill before a marker and is skipped one byte at a time.
         if (marker == 0xff)
         {
            i++;
         }
         else if (marker is (>= 0xd0 and <= 0xd7) or 0x01)
         {
            // These markers stand alone with no length field, so only their two bytes are skipped.
            i += 2;
         }
         else if (marker is 0xd9 or 0xda)
         {
            return null;
         }
         else
         {
            // The segment length counts its own two bytes but not the marker, so it must be at
            // least 2, and the segment ends at i + 2 + length.
            var length = System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b[(i + 2)..]);
            if (length < 2 || i + 2 + length > b.Length)
            {
               return null;
            }

            // Frame headers are the 0xc0–0xcf markers other than 0xc4, 0xc8 and 0xcc. After the
            // length come a precision byte at i + 4, the height at i + 5 and the width at i + 7,
            // so the length must be at least 7; the tuple is built width first.
            if (marker is >= 0xc0 and <= 0xcf and not (0xc4 or 0xc8 or 0xcc))
            {
               return length >= 7
                  ? (System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b[(i + 7)..]),
                     System.Buffers.Binary.BinaryPrimitives.ReadUInt16BigEndian(b[(i + 5)..]))
                  : null;
            }

            i += 2 + length;
         }
      }

      return null;
   }

   /// <summary>The tokens an image of the given size is estimated at under the policy.</summary>
   public static long Tokens(HostedImagePolicy policy, int width, int height)
      => policy.BaseTokens + ((long)width * height + policy.PixelsPerToken - 1) / Math.Max(1, policy.PixelsPerToken);

   /// <summary>The image blocks of a tool result's content.</summary>
   static IEnumerable<AgentToolResultBlock> ImageBlocks(IEnumerable<AgentToolResultBlock>? content)
      => (content ?? []).Where(c => c.Kind == "image");

   /// <summary>"images 1–3 of 12" - the positions concerned, as a range where they run on.</summary>
   public static string Positions(IReadOnlyList<int> positions, int total)
   {
      if (positions.Count == 1)
      {
         return $"image {positions[0]} of {total}";
      }

      // Consecutive positions print as a range and others as a list ending in "and", so [1, 3, 5]
      // of 6 gives "images 1, 3 and 5 of 6". Every caller passes a non-empty list, since
      // positions[0] is read.
      var contiguous = positions.Zip(positions.Skip(1)).All(p => p.Second == p.First + 1);
      var range = contiguous
         ? $"{positions[0]}–{positions[^1]}"
         : string.Join(", ", positions.Take(positions.Count - 1)) + " and " + positions[^1];
      return $"images {range} of {total}";
   }

   /// <summary>
   /// The note starts with a newline so it sits on its own line after the result's text, and its
   /// verb agrees with the number of positions named.
   /// </summary>
   static string Note(IReadOnlyList<int> positions, int total, string state)
      => $"\n[Dalrenor: {Positions(positions, total)} from this tool result {(positions.Count == 1 ? "was" : "were")} not sent: {state}.]";

   /// <summary>
   /// Composes tool-result content under the policy: its images per result and per request,
   /// and the base64 one request's images may total. An image that is refused or over a limit
   /// is omitted and said in the text sent. Without a policy no images are attached.
   /// </summary>
   public static List<HostedToolResult> Compose(
      IReadOnlyList<HostedToolResult> results,
      Func<string, IReadOnlyList<AgentToolResultBlock>> blocks,
      HostedImagePolicy? policy)
   {
      // Without a policy each result is copied with only its id and content, so no images and no
      // note are sent.
      if (policy == null)
      {
         return results.Select(r => new HostedToolResult { Id = r.Id, Content = r.Content }).ToList();
      }

      var drafts = new List<Draft>();
      // The counters sent and kept run across all results, so an early result's images use up the
      // request's count and base64 budget. Refused images count against neither.
      var sent = 0;
      long kept = 0;
      foreach (var result in results)
      {
         // Positions are 1-based among the result's image blocks only, which matches the numbers
         // shown in the notes.
         var images = ImageBlocks(blocks(result.Id)).ToList();
         var draft = new Draft(result, images.Count);
         for (var i = 0; i < images.Count; i++)
         {
            var image = images[i];
            if (Accepted(policy, image.MediaType, image.Base64) == null)
            {
               draft.Refused.Add(i + 1);
            }
            else if (draft.Attached.Count >= policy.MaxPerResult || sent >= policy.MaxPerRequest
               || kept + image.Base64.Length > HistoryRequestChars)
            {
               // An accepted image is over when its result already holds MaxPerResult, the request
               // already holds MaxPerRequest, or its base64 would push the running total past
               // HistoryRequestChars.
               draft.Over.Add(i + 1);
            }
            else
            {
               draft.Attached.Add((i + 1, new HostedToolImage { MediaType = image.MediaType, Data = image.Base64 }));
               sent++;
               kept += image.Base64.Length;
            }
         }

         drafts.Add(draft);
      }

      // Every result is rendered, including those without images, so the list keeps the input's
      // order and count.
      var composed = drafts.Select(d => d.Render()).ToList();
      // While the composed results pass the request's byte cap, the most recent attachment is dropped.
      while (HostedAgentClient.ToolResultsBytes(composed) > RequestBytes)
      {
         // Trimming takes the last attachment of the last result that still holds one, so the
         // earliest results keep theirs longest. The loop ends once the results are under the cap
         // or nothing is left to drop.
         var last = drafts.LastOrDefault(d => d.Attached.Count > 0);
         if (last == null)
         {
            break;
         }

         // The position moves to Over so the rendered note names it. Render sorts Over because a
         // trimmed position can be lower than ones already there.
         last.Over.Add(last.Attached[^1].Position);
         last.Attached.RemoveAt(last.Attached.Count - 1);
         composed = drafts.Select(d => d.Render()).ToList();
      }

      return composed;
   }

   /// <summary>
   /// Re-attaches the images of earlier tool results and user messages to a conversation's
   /// history, newest first, within the history's caps; what is left out is said in the
   /// message's content.
   /// </summary>
   public static void AttachToHistory(Nodes.JsonArray messages, System.Collections.Generic.IReadOnlyDictionary<Nodes.JsonObject, IReadOnlyList<AgentToolResultBlock>> blocks, HostedImagePolicy? policy)
      => AttachToHistory(messages, blocks, policy, new System.Collections.Generic.Dictionary<Nodes.JsonObject, IReadOnlyList<AgentImageAttachment>>(), null);

   public static void AttachToHistory(Nodes.JsonArray messages,
      IReadOnlyDictionary<Nodes.JsonObject, IReadOnlyList<AgentToolResultBlock>> blocks,
      HostedImagePolicy? toolPolicy,
      IReadOnlyDictionary<Nodes.JsonObject, IReadOnlyList<AgentImageAttachment>> userImages,
      HostedImagePolicy? userPolicy)
   {
      // The room is the smaller of the history image cap and what the serialized messages leave of
      // HistoryRequestChars; messages of 1,500,000 bytes, for example, leave 1,645,728. If the
      // messages alone pass that cap, the room is negative and only the message being sent can
      // keep images.
      long room = Math.Min(HistoryImageChars, HistoryRequestChars - Encoding.UTF8.GetByteCount(messages.ToJsonString()));
      var sent = 0;
      // The walk goes newest first, so recent messages claim the shared count and room before
      // older ones.
      for (var i = messages.Count - 1; i >= 0; i--)
      {
         if (messages[i] is not Nodes.JsonObject message)
         {
            continue;
         }

         // A message that has user images is handled only as a user message and is never looked up
         // as a tool result.
         if (userImages.TryGetValue(message, out var attached))
         {
            // Only the last message in the array is treated as the one being sent.
            AttachUserImages(message, attached, userPolicy, sending: i == messages.Count - 1, ref sent, ref room);
            continue;
         }

         if (toolPolicy == null || !blocks.TryGetValue(message, out var content))
         {
            continue;
         }

         var images = ImageBlocks(content).ToList();
         var arr = new Nodes.JsonArray();
         var dropped = new List<int>();
         for (var j = 0; j < images.Count; j++)
         {
            var image = images[j];
            if (Accepted(toolPolicy, image.MediaType, image.Base64) == null)
            {
               dropped.Add(j + 1);
               continue;
            }

            // Each image costs its base64 plus the part framing, the same framing charge that
            // MeasuredBytes adds per image.
            var bytes = image.Base64.Length + PartOverheadBytes;
            // The counter sent is shared with AttachUserImages by ref, so user and tool images
            // together stay within min(HistoryImages, MaxPerRequest).
            if (arr.Count >= toolPolicy.MaxPerResult || sent >= Math.Min(HistoryImages, toolPolicy.MaxPerRequest) || bytes > room)
            {
               dropped.Add(j + 1);
               continue;
            }

            arr.Add((Nodes.JsonNode?)new Nodes.JsonObject { ["mediaType"] = image.MediaType, ["data"] = image.Base64 });
            sent++;
            room -= bytes;
         }

         if (dropped.Count > 0)
         {
            // A null content becomes just the note, because concatenating null yields an empty
            // string.
            message["content"] = message["content"]?.GetValue<string>() + $"\n[Dalrenor: {Positions(dropped, images.Count)} from this tool result {(dropped.Count == 1 ? "is" : "are")} not attached.]";
         }

         if (arr.Count > 0)
         {
            // The images array is set only when something was kept, so a message with none gains
            // no empty array.
            message["images"] = arr;
         }
      }
   }

   /// <summary>
   /// Attaches the images the user attached to one message. The message being sent keeps its
   /// images within the per-message cap alone; earlier messages also count against the
   /// history's image count and room.
   /// </summary>
   static void AttachUserImages(Nodes.JsonObject message, IReadOnlyList<AgentImageAttachment> all, HostedImagePolicy? policy, bool sending, ref int count, ref long room)
   {
      if (all.Count == 0)
      {
         return;
      }

      // Without a policy every user image is left out, and a single note gives their count.
      if (policy == null)
      {
         AppendNote(message, $"[Dalrenor: the user attached {all.Count} image{(all.Count == 1 ? "" : "s")} to this message; this model does not take images, so {(all.Count == 1 ? "it was" : "they were")} not sent.]");
         return;
      }

      var arr = new Nodes.JsonArray();
      var dropped = new List<int>();
      // A policy with no positive per-message or per-request cap falls back to 4 images per
      // message and HistoryImages per request.
      var perMessage = policy.MaxPerMessage > 0 ? policy.MaxPerMessage : 4;
      var perRequest = policy.MaxPerRequest > 0 ? Math.Min(HistoryImages, policy.MaxPerRequest) : HistoryImages;
      for (var i = 0; i < all.Count; i++)
      {
         var image = all[i];
         // A null payload is priced at the framing alone, and Accepted refuses it anyway.
         var bytes = (image.Base64?.Length ?? 0) + PartOverheadBytes;
         // The message being sent is held only to acceptance and the per-message cap. It still
         // adds to count and subtracts from room, so its images shrink what older messages can
         // keep, and room can go below zero this way.
         if (Accepted(policy, image.MediaType, image.Base64) == null || arr.Count >= perMessage
            || (!sending && (count >= perRequest || bytes > room)))
         {
            dropped.Add(i + 1);
            continue;
         }

         arr.Add((Nodes.JsonNode?)new Nodes.JsonObject { ["mediaType"] = image.MediaType, ["data"] = image.Base64 });
         count++;
         room -= bytes;
      }

      if (dropped.Count > 0)
      {
         AppendNote(message, $"[Dalrenor: {Positions(dropped, all.Count)} the user attached to this message {(dropped.Count == 1 ? "is" : "are")} no longer attached.]");
      }

      if (arr.Count > 0)
      {
         message["images"] = arr;
      }
   }

   static void AppendNote(Nodes.JsonObject message, string note)
   {
      var content = message["content"]?.GetValue<string>() ?? "";
      // The note goes on its own line after any existing text, or stands alone when there is none.
      message["content"] = content.Length == 0 ? note : content + "\n" + note;
   }

   /// <summary>
   /// The bytes a request's messages measure at, with each accepted attached image counted at
   /// three bytes per estimated token plus its part framing instead of its base64.
   /// </summary>
   public static long MeasuredBytes(Nodes.JsonArray messages, HostedImagePolicy? policy)
   {
      // With no policy, or when no message carries images, the plain serialized size is the
      // measure.
      if (policy == null || !messages.Any(m => m is Nodes.JsonObject o && o.ContainsKey("images")))
      {
         return Encoding.UTF8.GetByteCount(messages.ToJsonString());
      }

      // Measuring and stripping a clone leaves the caller's messages with their images.
      var probe = (Nodes.JsonArray)messages.DeepClone();
      long tokens = 0;
      foreach (var message in probe.OfType<Nodes.JsonObject>())
      {
         if (message["images"] is Nodes.JsonArray arr)
         {
            foreach (var image in arr.OfType<Nodes.JsonObject>())
            {
               // An image the policy refuses adds nothing, because its part is removed with the
               // rest below.
               if (Accepted(policy, image["mediaType"]?.GetValue<string>(), image["data"]?.GetValue<string>()) is var size && size != null)
               {
                  // With BaseTokens 85 and PixelsPerToken 750, a 1000 x 1000 image costs 85 +
                  // ceil(1,000,000 / 750) = 1,419 tokens at three bytes each, plus 64 for framing,
                  // for 4,321 in all.
                  tokens += 3L * Tokens(policy, size.Value.Width, size.Value.Height) + PartOverheadBytes;
               }
            }

            message.Remove("images");
         }
      }

      return Encoding.UTF8.GetByteCount(probe.ToJsonString()) + tokens;
   }

   /// <summary>One tool result's composition, with what its own limits omitted recorded by position.</summary>
   sealed class Draft(HostedToolResult result, int total)
   {
      public HostedToolResult Result { get; } = result;
      public int Total { get; } = total;
      /// <summary>
      /// Each part is paired with its position so that a trimmed part can be named in Over.
      /// </summary>
      public List<(int Position, HostedToolImage Part)> Attached { get; } = [];
      public List<int> Over { get; } = [];
      public List<int> Refused { get; } = [];

      public HostedToolResult Render()
      {
         // Content starts from the unchanged result on every call, so rendering again after a trim
         // does not stack notes.
         var content = Result.Content;
         if (Over.Count > 0)
         {
            content += Note([.. Over.Order()], Total, "over the hosted size limit");
         }

         if (Refused.Count > 0)
         {
            // Refused needs no sort because it is filled in position order.
            content += Note(Refused, Total, "not a PNG or JPEG the hosted service accepts");
         }

         // Images stays null when nothing was attached.
         return new HostedToolResult { Id = Result.Id, Content = content, Images = Attached.Count > 0 ? [.. Attached.Select(a => a.Part)] : null };
      }
   }
}
