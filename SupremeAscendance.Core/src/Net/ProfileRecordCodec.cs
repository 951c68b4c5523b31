using System.Text.Json;
using SupremeAscendance.Core.Cognitive;

namespace SupremeAscendance.Net;

/// <summary>A profile log: one JSON record per line, appended as games finish.</summary>
public static class ProfileRecordCodec
{
    /// <summary>One line, without its line break.</summary>
    public static string Encode(ProfileRecord record) => JsonSerializer.Serialize(record, ProtocolCodec.Options);

    /// <summary>
    /// Every line that decodes, oldest first. A line that does not (say, one cut short when the app was killed
    /// mid-write) is skipped, so one bad line never costs the rest of the history.
    /// </summary>
    public static IReadOnlyList<ProfileRecord> DecodeLog(string text)
    {
        var records = new List<ProfileRecord>();
        foreach (var line in text.Split('\n'))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            try
            {
                records.Add(JsonSerializer.Deserialize<ProfileRecord>(line, ProtocolCodec.Options));
            }
            catch (JsonException)
            {
            }
        }
        return records;
    }
}
