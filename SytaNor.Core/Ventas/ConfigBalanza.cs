using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace SytaNor.Core.Ventas;

/// <summary>
/// Configuración de la balanza que imprime etiquetas con el peso o el precio
/// incrustado en el código de barras. Se guarda como JSON; los prefijos van
/// separados por coma, punto y coma o espacio, p.ej. "20,21,22" o "20-29".
/// </summary>
public sealed record ConfigBalanza(
    string Prefijos = "",
    int DigitosCodigo = 5,
    bool ValorEsPrecio = false,
    int Decimales = 3,
    string Unidad = "lb")
{
    /// <summary>Apagada: ningún prefijo, igual que recién instalada.</summary>
    public static readonly ConfigBalanza Apagada = new();

    /// <summary>
    /// Algún prefijo válido configurado? Sin prefijos el equipo no tiene
    /// balanza y ningún código se interpreta como etiqueta de balanza.
    /// </summary>
    public bool Activa => ListaPrefijos().Count > 0;

    public static ConfigBalanza Leer(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Apagada;
        try
        {
            return JsonSerializer.Deserialize<ConfigBalanza>(json) ?? Apagada;
        }
        // Un JSON dañado deja la balanza apagada.
        catch (JsonException) { return Apagada; }
    }

    public string Guardar() => JsonSerializer.Serialize(this);

    /// <summary>Prefijos con que empieza una etiqueta de balanza.</summary>
    /// <remarks>
    /// La configuración los acepta sueltos o como rango, con separadores
    /// (p.ej. "20,22,25" o "20-29").
    /// </remarks>
    public IReadOnlyList<string> ListaPrefijos()
    {
        var salida = new List<string>();
        var partes = (Prefijos ?? "").Split([",", ";", " "], StringSplitOptions.RemoveEmptyEntries);
        foreach (var parte in partes)
        {
            // Rango "20-29": todos los prefijos entre los dos, con su ancho.
            var limites = parte.Split('-');
            // Both ends must be non-empty and the same length. A range that fails this, or the size
            // check below, still has a '-' and so is dropped by the single-prefix check.
            if (limites.Length == 2 && limites[0].Length > 0 && limites[0].Length == limites[1].Length
                && limites[0].All(char.IsDigit) && limites[1].All(char.IsDigit))
            {
                var desde = int.Parse(limites[0], CultureInfo.InvariantCulture);
                var hasta = int.Parse(limites[1], CultureInfo.InvariantCulture);
                // Un rango invertido o de 100 o más prefijos no se expande.
                if (desde <= hasta && hasta - desde < 100)
                {
                    for (var valor = desde; valor <= hasta; valor++)
                        salida.Add(valor.ToString(new string('0', limites[0].Length), CultureInfo.InvariantCulture));
                    continue;
                }
            }
            // Prefijo suelto: de 1 a 4 dígitos.
            if (parte.Length >= 1 && parte.Length <= 4 && parte.All(char.IsDigit))
                salida.Add(parte);
        }
        // Overlapping entries such as "20-29,25" yield each prefix once, in first-seen order.
        return [.. salida.Distinct()];
    }

    /// <summary>
    /// Valida la configuración. Devuelve el mensaje del primer problema o
    /// null si es válida.
    /// </summary>
    /// <remarks>
    /// La etiqueta tiene 13 dígitos: prefijo, código del producto, valor y
    /// dígito de control. El código debe tener de 4 a 6 dígitos y el valor
    /// que queda, de 4 a 6 según el prefijo.
    /// </remarks>
    public string? Error()
    {
        // Empty prefixes mean no scale and count as valid. Text that yields no prefix is an error.
        if (!Activa)
            return string.IsNullOrWhiteSpace(Prefijos)
                ? null
                : "Los prefijos no son válidos. Ejemplos: 99 · 20-29 · 20,21,99";
        if (DigitosCodigo is < 4 or > 6)
            return "El código del producto en la etiqueta debe tener de 4 a 6 dígitos.";
        if (Decimales is < 0 or > 3)
            return "Los decimales del valor deben ser de 0 a 3.";
        foreach (var prefijo in ListaPrefijos())
        {
            // The 13 label digits are prefix, product code, value and one check digit. With prefix
            // "20" and 5 code digits the value gets 13 - 2 - 5 - 1 = 5 digits. Each prefix is
            // checked on its own because prefixes can differ in length.
            var digitos = 13 - prefijo.Length - DigitosCodigo - 1;
            if (digitos is < 4 or > 6)
                return $"Con el prefijo {prefijo} y {DigitosCodigo} dígitos de código, el valor quedaría de {digitos} dígitos (debe ser de 4 a 6).";
        }
        return null;
    }
}
