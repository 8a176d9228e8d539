using System.Globalization;
using System.Text.RegularExpressions;

namespace SytaNor.Core.Ventas;

/// <summary>Resultado de leer el peso de la balanza.</summary>
public sealed record ResultadoPeso(bool Ok, decimal Peso, string Estado = "ok", string Mensaje = "")
{
    /// <summary>Un error con su estado.</summary>
    public static ResultadoPeso Error(string estado, string mensaje) => new(false, 0, estado, mensaje);
}

/// <summary>
/// Un paquete del lector serie ya interpretado. <c>Tipo</c> es uno de <c>peso</c>,
/// <c>cero</c>, <c>inestable</c>, <c>sobrecarga</c>, <c>no_lista</c>, <c>escaneo</c>
/// y <c>desconocido</c>; el peso y el código no llevan nada especial en otro caso.
/// </summary>
public sealed record MensajeBalanza(string Tipo, decimal Peso = 0m, string? Codigo = null);

/// <summary>
/// Reglas del protocolo de la balanza de la caja: el comando que se le manda y la
/// interpretación de lo que contesta. El patrón personalizado lleva un grupo ( ) con
/// el peso; los números sin punto se escalan por los decimales configurados.
/// </summary>
public sealed class ProtocoloBalanza
{
    /// <summary>
    /// Group 1 is an optional minus sign, digits, and at most one point or comma followed by
    /// digits.
    /// </summary>
    private static readonly Regex NumeroDecimal = new(@"(-?\d+(?:[.,]\d+)?)", RegexOptions.CultureInvariant);
    private readonly Regex? _patron;

    public ProtocoloBalanza(ConfigBalanzaCaja c)
    {
        Config = c;
        // The pattern is compiled once here. An invalid Patron throws at construction, so the
        // configuration should pass Error() first. With a blank Patron every message misses the
        // pattern.
        _patron = Config.Protocolo == "personalizado" && !string.IsNullOrWhiteSpace(Config.Patron)
            ? new Regex(Config.Patron, RegexOptions.CultureInvariant)
            : null;
    }

    /// <summary>La caja envuelta.</summary>
    public ConfigBalanzaCaja Config { get; }

    /// <summary>El comando que se manda a la báscula (bytes en crudo), o <c>null</c> si este protocolo no tiene comando propio: `S11` para Zebra, `W` para W y, en `personalizado`, el comando configurado ya desescapado.</summary>
    public byte[]? Comando() => Config.Protocolo switch
    {
        "zebra" => "S11\r"u8.ToArray(),
        "w" => "W\r"u8.ToArray(),
        "personalizado" when !string.IsNullOrEmpty(Config.Comando) => Desescapar(Config.Comando!),
        _ => null,
    };

    /// <summary>Clasifica un mensaje del lector serie: respuestas Zebra <c>S14</c> (estado o peso) y <c>S08</c> (código de barras, sin prefijo de simbología), la línea de W/`continuo` o el grupo del patrón propio cuando <c>Protocolo == "personalizado"</c>. Si nada de eso da un resultado, una <c>escaneo</c> si el escáner está activo y el mensaje es un código creíble.</summary>
    public MensajeBalanza Clasificar(string mensaje)
    {
        var t = mensaje.Trim();
        if (t.Length == 0) return new MensajeBalanza("desconocido");

        switch (Config.Protocolo)
        {
            case "zebra":
                {
                    // At least four characters are needed so that the status digit at index 3
                    // exists.
                    if (t.StartsWith("S14", StringComparison.Ordinal) && t.Length >= 4)
                    {
                        var dato = t[3];
                        if (dato == '0') return new MensajeBalanza("no_lista");
                        if (dato == '1') return new MensajeBalanza("inestable");
                        if (dato == '2') return new MensajeBalanza("sobrecarga");
                        if (dato == '3') return new MensajeBalanza("cero");
                        // Only '4' means a stable weight, which is read from the rest of the line.
                        if (dato != '4') return new MensajeBalanza("desconocido");
                        // Peso estable: un valor de 0 cuenta como cero.
                        var dc = Numero(t.Substring(4));
                        if (dc is null) return new MensajeBalanza("desconocido");
                        var pc = dc.GetValueOrDefault();
                        return pc == 0 ? new MensajeBalanza("cero") : new MensajeBalanza("peso", pc);
                    }
                    if (t.StartsWith("S08", StringComparison.Ordinal))
                        return new MensajeBalanza("escaneo", Codigo: QuitarSimbologia(t.Substring(3)));
                    break;
                }
            case "w":
            case "continuo":
                {
                    var m = NumeroDecimal.Match(t);
                    // "continuo" needs a point or comma before a line is read as a weight; "w"
                    // also accepts bare digits. A continuo line without a separator can therefore
                    // end up as escaneo below.
                    if (m.Success && (t.Contains('.') || t.Contains(',') || Config.Protocolo == "w"))
                    {
                        // The unstable markers are checked only after a number has been found.
                        if (t.Contains('?') || t.StartsWith("US", StringComparison.OrdinalIgnoreCase)
                            || t.Contains("MOTION", StringComparison.OrdinalIgnoreCase))
                            return new MensajeBalanza("inestable");
                        var d = Numero(m.Groups[1].Value);
                        if (d is null) break;
                        var pd = d.GetValueOrDefault();
                        return pd > 0 ? new MensajeBalanza("peso", pd) : new MensajeBalanza("cero");
                    }
                    break;
                }
            case "personalizado":
                {
                    var m = _patron?.Match(t);
                    if (m is not null && m.Success)
                    {
                        // If the pattern has no group, Groups[1] is empty, Numero gives null and
                        // the message falls through to the scan check.
                        var d = Numero(m.Groups[1].Value);
                        if (d is not null)
                        {
                            var pd = d.GetValueOrDefault();
                            return pd > 0 ? new MensajeBalanza("peso", pd) : new MensajeBalanza("cero");
                        }
                    }
                    break;
                }
        }

        // This fallback runs only when the protocol branch returned nothing. It accepts 3 to 64
        // characters from the barcode set.
        if (Config.Escaner && Regex.IsMatch(t, @"^[0-9A-Za-z\-\.\$/\+%]{3,64}$"))
            return new MensajeBalanza("escaneo", Codigo: t);

        return new MensajeBalanza("desconocido");
    }

    // Número de peso de texto: deja dígitos, punto y signo (con coma decimal →
    // punto) y lo escala por los decimales si el texto no trae uno real.
    private decimal? Numero(string s)
    {
        s = s.Trim().Replace(',', '.');
        // Units and other text are dropped, so "12.50 lb" becomes "12.50". A '-' anywhere is kept,
        // so "12-3" fails to parse.
        var limpio = new string(s.Where(c => char.IsDigit(c) || c is '.' or '-').ToArray());
        if (!decimal.TryParse(limpio, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v)) return null;
        // With no point, the digits are scaled: "1234" with Decimales = 2 gives 12.34.
        if (!limpio.Contains('.'))
            for (var i = 0; i < Config.Decimales; i++) v /= 10m;
        return v;
    }

    /// <summary>Quita el prefijo de simbología de un dato de código.</summary>
    private static string QuitarSimbologia(string s)
    {
        // Longer prefixes come first so "FF" wins over "F". A prefix is removed only when a digit
        // follows it.
        foreach (var simb in new[] { "FF", "B1", "B2", "B3", "R4", "A", "E", "F" })
            if (s.StartsWith(simb, StringComparison.Ordinal) && s.Length > simb.Length && char.IsDigit(s[simb.Length]))
                return s[simb.Length..];
        return s;
    }

    /// <summary>Desescapa un comando ya almacenado: \r \n y \xNN.</summary>
    public static byte[] Desescapar(string s)
    {
        var b = new List<byte>();
        for (var i = 0; i < s.Length; i++)
        {
            // A trailing backslash or an unknown escape is copied literally.
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                var c = s[i + 1];
                if (c == 'r') { b.Add((byte)'\r'); i++; continue; }
                if (c == 'n') { b.Add((byte)'\n'); i++; continue; }
                // i += 3 plus the loop increment skips the backslash, the x and the two hex
                // digits.
                if (c == 'x' && i + 3 < s.Length && byte.TryParse(s.AsSpan(i + 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var hex))
                { b.Add(hex); i += 3; continue; }
            }
            b.Add((byte)s[i]);
        }
        return [.. b];
    }
}
