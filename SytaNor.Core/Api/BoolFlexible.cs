/*
 * Lets System.Text.Json read loosely typed values: booleans from numbers or text, and text from
 * numbers or booleans. Each converter writes its plain type back.
 */
using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaNor.Core.Api;

/// <summary>Lee booleanos que la red entrega como texto ("true"/"false"/"1"/"0"/"Sí"); escribe boolean.</summary>
internal sealed class BoolFlexible : JsonConverter<bool>
{
    /// <summary>
    /// Null reads as false. A number is true when it is nonzero, tried as an integer first and then
    /// as a double, so 0.0 is false and 2 is true. Arrays and objects throw.
    /// </summary>
    public override bool Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => r.TokenType switch
    {
        JsonTokenType.True => true,
        JsonTokenType.False => false,
        JsonTokenType.Null => false,
        JsonTokenType.Number => r.TryGetInt64(out var l) ? l != 0 : r.GetDouble() != 0,
        JsonTokenType.String => ParsearTexto(r.GetString()),
        _ => throw new JsonException($"No se puede leer {r.TokenType} como booleano"),
    };

    /// <summary>
    /// Trims and lowercases before matching, so " Sí " becomes "sí" and reads true. Null (through
    /// ?.), "0", "yes" and any other text read false.
    /// </summary>
    private static bool ParsearTexto(string v) => v?.Trim().ToLowerInvariant() switch
    {
        "1" or "true" or "si" or "sí" => true,
        _ => false,
    };

    public override void Write(Utf8JsonWriter w, bool v, JsonSerializerOptions o) => w.WriteBooleanValue(v);
}

/// <summary>Lee cualquier valor JSON textual (cadena, número o booleano) como texto; escribe cadena.</summary>
internal sealed class TextoFlexible : JsonConverter<string>
{
    /// <summary>
    /// With HandleNull false, the serializer does not pass JSON null tokens to Read for this
    /// converter.
    /// </summary>
    public override bool HandleNull => false;

    /// <summary>
    /// A number keeps its raw text, so 1.50 stays "1.50". A value split across buffer segments is
    /// copied into an array before it is decoded.
    /// </summary>
    public override string Read(ref Utf8JsonReader r, Type t, JsonSerializerOptions o) => r.TokenType switch
    {
        JsonTokenType.String => r.GetString(),
        JsonTokenType.Number => Encoding.UTF8.GetString(r.HasValueSequence ? r.ValueSequence.ToArray() : r.ValueSpan),
        JsonTokenType.True => "true",
        JsonTokenType.False => "false",
        JsonTokenType.Null => null,
        _ => throw new JsonException($"No se puede leer {r.TokenType} como texto"),
    };

    public override void Write(Utf8JsonWriter w, string v, JsonSerializerOptions o) => w.WriteStringValue(v);
}
