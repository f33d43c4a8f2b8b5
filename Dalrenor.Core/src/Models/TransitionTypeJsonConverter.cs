using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalrenor.Core.Models;

/// <summary>
/// Serializes every TransitionType value as its camelCase name; integer
/// values are not accepted when reading.
/// </summary>
public sealed class TransitionTypeJsonConverter : JsonStringEnumConverter<TransitionType>
{
    /// <summary>
    /// CrossDissolve is written as "crossDissolve". Reading an integer kind throws JsonException.
    /// </summary>
    public TransitionTypeJsonConverter() : base(JsonNamingPolicy.CamelCase, allowIntegerValues: false) { }
}
