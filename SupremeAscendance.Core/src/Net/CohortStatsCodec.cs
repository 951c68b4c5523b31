using System.Text.Json;
using SupremeAscendance.Core.Cognitive;

namespace SupremeAscendance.Net;

/// <summary>The cached cohort snapshot, stored as the same JSON the server sends.</summary>
public static class CohortStatsCodec
{
    public static string Encode(CognitiveStatsSnapshot snapshot) => JsonSerializer.Serialize(snapshot, ProtocolCodec.Options);

    /// <summary>Throws on text that is not a snapshot.</summary>
    public static CognitiveStatsSnapshot Decode(string text)
        => JsonSerializer.Deserialize<CognitiveStatsSnapshot>(text, ProtocolCodec.Options) ?? throw new JsonException("no cohort snapshot");
}
