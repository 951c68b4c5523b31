using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using SupremeAscendance.Core.Rules;
using SupremeAscendance.Core.War;

namespace SupremeAscendance.Net;

/// <summary>
/// One JSON text frame per message. A message, and a Command or WarCommand inside one, carries its concrete type
/// name in <c>"type"</c>. A server frame wraps its message with the version the server declares:
/// <c>{"version":3,"message":{"type":"Rejected","reason":"not your turn"}}</c>.
/// </summary>
public static class ProtocolCodec
{
    /// <summary>The abstract types sent by their concrete type; every sealed subtype in their assembly is one.</summary>
    private static readonly Type[] Polymorphic = { typeof(ClientMessage), typeof(ServerMessage), typeof(Command), typeof(WarCommand) };

    /// <summary>Shared with the profile and cohort codecs, so a record reads the same on disk and on the wire.</summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // Computed members such as DomainScore.Measured follow from the others, so they are not sent.
        IgnoreReadOnlyProperties = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { AddDerivedTypes } },
    };

    private sealed record ServerFrame(int Version, ServerMessage Message);

    public static string EncodeClient(ClientMessage message) => JsonSerializer.Serialize(message, Options);

    /// <summary>Throws on a frame that is not a client message.</summary>
    public static ClientMessage DecodeClient(string text)
        => JsonSerializer.Deserialize<ClientMessage>(text, Options) ?? throw new JsonException("empty client frame");

    public static string EncodeServer(ServerMessage message, int version)
        => JsonSerializer.Serialize(new ServerFrame(version, message), Options);

    /// <summary>Throws on a frame that is not a server message, whatever its version.</summary>
    public static ServerMessage DecodeServer(string text)
        => JsonSerializer.Deserialize<ServerFrame>(text, Options)?.Message ?? throw new JsonException("server frame without a message");

    /// <summary>The version a server frame declares, or 0 when it declares none or cannot be read.</summary>
    public static int PeekVersion(string text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number
                && v.TryGetInt32(out var version) ? version : 0;
        }
        catch (JsonException)
        {
            return 0;
        }
    }

    private static void AddDerivedTypes(JsonTypeInfo info)
    {
        if (!Polymorphic.Contains(info.Type)) return;
        info.PolymorphismOptions = new JsonPolymorphismOptions { TypeDiscriminatorPropertyName = "type" };
        foreach (var t in info.Type.Assembly.GetTypes().Where(t => t.IsSubclassOf(info.Type) && !t.IsAbstract))
            info.PolymorphismOptions.DerivedTypes.Add(new JsonDerivedType(t, t.Name));
    }
}
