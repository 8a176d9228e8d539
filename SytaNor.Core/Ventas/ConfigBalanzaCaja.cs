using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace SytaNor.Core.Ventas;

/// <summary>
/// Configuración de la balanza de la caja (lector serie u OPOS). `Baudios`/`Paridad`/`BitsDatos`/`BitsParada`
/// describen el puerto serie; `Protocolo` es `zebra` | `w` | `continuo` | `opos` (con `Puerto` = nombre del
/// dispositivo OPOS) | `personalizado` (`Comando` opcional con escapes y `Patron`, expresión regular con un
/// grupo para el peso). `Decimales` son los que se aplican a los números que llegan sin punto (de 0 a 3).
/// `Escaner` indica si por la misma conexión llegan también lecturas de código de barras. Con `Puerto` en
/// blanco la balanza está desactivada (`Apagada`).
/// </summary>
public sealed record ConfigBalanzaCaja(
    string Puerto = "",
    int Baudios = 9600,
    string Paridad = "ninguna",
    int BitsDatos = 8,
    int BitsParada = 1,
    string Protocolo = "zebra",
    string? Comando = null,
    string? Patron = null,
    int Decimales = 2,
    bool Escaner = true,
    string Unidad = "lb",
    string? NombreEscaner = null)
{
    /// <summary>Desactivada: la que resulta de un JSON vacío o inválido.</summary>
    public static readonly ConfigBalanzaCaja Apagada = new();

    /// <summary>Está activa si el puerto no está en blanco.</summary>
    public bool Activa => !string.IsNullOrWhiteSpace(Puerto);

    /// <summary>
    /// Lee la caja del JSON del ajuste; un JSON en blanco o inválido deja la caja apagada.
    /// Usa las opciones por defecto del serializador (nombres de campo tal como las propiedades).
    /// </summary>
    public static ConfigBalanzaCaja Leer(string? json)
    {
        // Blank or whitespace-only text never reaches the serializer; it gives the switched-off
        // configuration.
        if (string.IsNullOrWhiteSpace(json)) return Apagada;
        try
        {
            // The JSON literal null deserializes to null, which also falls back to Apagada.
            // Properties missing from the JSON take the constructor defaults.
            return JsonSerializer.Deserialize<ConfigBalanzaCaja>(json) ?? Apagada;
        }
        catch (JsonException)
        {
            // Only malformed JSON is absorbed here; other exceptions propagate.
            return Apagada;
        }
    }

    /// <summary>El JSON de este ajuste para guardarlo tal cual.</summary>
    public string Guardar() => JsonSerializer.Serialize(this);

    /// <summary>
    /// Lo que el formulario debe corregir antes de guardar: <c>null</c> si la caja está apagada
    /// o si todos los valores son válidos; si no, el mensaje para la persona.
    /// </summary>
    public string? Error()
    {
        if (!Activa) return null;
        // For OPOS, Puerto holds a device name, so the serial-port checks below are skipped.
        if (Protocolo == "opos")
        {
            if (!Regex.IsMatch(Puerto.Trim(), @"^[A-Za-z0-9_.\- ]{1,60}$")) return "Escriba el nombre OPOS de la balanza (p. ej. ZEBRA_SCALE).";
            // The scanner name is required only when Escaner is on.
            if (Escaner && !Regex.IsMatch((NombreEscaner ?? "").Trim(), @"^[A-Za-z0-9_.\- ]{1,60}$")) return "Escriba el nombre OPOS del escáner (p. ej. ZEBRA_SCANNER).";
            return null;
        }
        // Accepts COM1 through COM999 in any letter case.
        if (!Regex.IsMatch(Puerto.Trim(), @"^COM\d{1,3}$", RegexOptions.IgnoreCase)) return "Elija el puerto (COM1, COM3…).";
        if (Baudios is < 1200 or > 115200) return "Velocidad inválida.";
        if (BitsDatos is not (7 or 8)) return "Bits de datos: 7 u 8.";
        if (BitsParada is not (1 or 2)) return "Bits de parada: 1 o 2.";
        if (Decimales is < 0 or > 3) return "Decimales: de 0 a 3.";
        // opos is absent from this list because it already returned above.
        if (Protocolo is not ("zebra" or "w" or "continuo" or "personalizado")) return "Protocolo desconocido.";
        if (Protocolo == "personalizado")
        {
            if (string.IsNullOrWhiteSpace(Patron)) return "Indique el patrón del peso (expresión regular con un grupo).";
            try
            {
                // GetGroupNumbers always includes group 0, so fewer than two entries means there
                // is no capture group for the weight.
                if (new Regex(Patron).GetGroupNumbers().Length < 2) return "El patrón necesita un grupo ( ) con el peso.";
            }
            catch (ArgumentException ex)
            {
                // An invalid pattern makes the Regex constructor throw ArgumentException; its
                // message is shown to the user.
                return $"El patrón no es válido: {ex.Message}";
            }
        }
        return null;
    }
}
