using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SytaNor.Core.Ventas;

/// <summary>
/// Construye el cuerpo del documento electrónico para Factura Digital Pro (FD Pro),
/// que se encarga de firmar, enviar y recibir el e-CF ante la DGII.
/// </summary>
public static partial class DocumentoEcf
{
    private const int DiasPlazoCobro = 30;

    /// <summary>
    /// Only 9 to 11 plain digits count; dashes or spaces send the buyer to the placeholder id.
    /// </summary>
    private static readonly Regex RncValidoRegex = new("^[0-9]{9,11}$");
    private static Regex RncValido() => RncValidoRegex;

    /// <summary>Tipo de comprobante derivado del eNCF (las posiciones 2-3).</summary>
    public static int TipoDe(string encf) => int.Parse(encf.Substring(1, 2), CultureInfo.InvariantCulture);

    /// <summary>
    /// Arma el documento <c>ECF</c> completo. La estructura es la de DGII:
    /// totales por tasa de ITBIS, línea por línea el indicador <c>IndicadorFacturacion</c>.
    /// </summary>
    public static JsonObject Construir(DatosEcf d)
    {
        if (!Regex.IsMatch(d.Encf, "^E\\d{12}$"))
        {
            throw new ArgumentException($"eNCF inválido: {d.Encf}");
        }

        // The regex above guarantees 13 characters, so reading two digits after the E cannot go
        // out of range; E310000000001 gives 31.
        int tipo = TipoDe(d.Encf);
        if (tipo is not (31 or 32 or 44 or 45))
        {
            throw new ArgumentException(
                $"K-POS solo emite E31, E32, E44 y E45 (recibió E{tipo}).");
        }
        // Any nonzero ITBIS is rejected for E44, negative amounts included.
        if (tipo == 44 && d.Totales.Itbis != 0)
        {
            throw new ArgumentException("El E44 (régimen especial) va exento de ITBIS.");
        }

        TotalesVenta t = d.Totales;
        var idDoc = new JsonObject
        {
            ["TipoeCF"] = tipo,
            ["eNCF"] = d.Encf,
        };
        // FechaVencimientoSecuencia no se requiere en el E32; los demás tipos deben incluirla.
        if (tipo != 32)
        {
            if (string.IsNullOrEmpty(d.FechaVencimientoSecuencia))
            {
                throw new ArgumentException(
                    $"El E{tipo} requiere la fecha de vencimiento de la secuencia.");
            }
            // The input must be yyyy-MM-dd or ParseExact throws; the document carries it as
            // dd-MM-yyyy.
            idDoc["FechaVencimientoSecuencia"] = DateOnly
                .ParseExact(d.FechaVencimientoSecuencia, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                .ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }
        idDoc["IndicadorEnvioDiferido"] = 1;
        idDoc["IndicadorMontoGravado"] = 0;
        idDoc["TipoIngresos"] = d.TipoIngresos;
        idDoc["TipoPago"] = d.EsCredito ? 2 : 1;
        if (d.EsCredito)
        {
            // Plazo de cobro de las ventas a crédito.
            idDoc["FechaLimitePago"] = d.FechaEmision.AddDays(DiasPlazoCobro)
                .ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);
        }

        // La guía exige RNC/Cédula y Razón Social del comprador sin excepción, así
        // que el consumidor final se emite con 00000000000 / CONSUMIDOR FINAL.
        var emisor = new JsonObject
        {
            ["RNCEmisor"] = d.RncEmisor,
            ["RazonSocialEmisor"] = d.RazonSocialEmisor.ToUpperInvariant(),
            ["DireccionEmisor"] = d.DireccionEmisor.ToUpperInvariant(),
            ["FechaEmision"] = d.FechaEmision.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture),
        };

        // A null buyer id becomes an empty string, which fails the pattern and falls back to the
        // eleven-zero consumer id.
        string raw = d.RncComprador?.Trim() ?? "";
        var comprador = new JsonObject
        {
            ["RNCComprador"] = RncValido().IsMatch(raw) ? raw : "00000000000",
            ["RazonSocialComprador"] = (string.IsNullOrWhiteSpace(d.NombreComprador) ? "CONSUMIDOR FINAL" : d.NombreComprador).ToUpperInvariant(),
        };

        // Solo se incluyen los grupos que tienen monto.
        var subtotal = new JsonObject();
        // The taxed total sums both rate bases; the exempt amount is kept apart.
        decimal gravadoTotal = t.GravadoI1 + t.GravadoI2;
        if (gravadoTotal > 0)
        {
            subtotal["MontoGravadoTotal"] = gravadoTotal;
        }
        if (t.GravadoI1 > 0)
        {
            subtotal["MontoGravadoI1"] = t.GravadoI1;
        }
        if (t.GravadoI2 > 0)
        {
            subtotal["MontoGravadoI2"] = t.GravadoI2;
        }
        if (t.Exento > 0)
        {
            subtotal["MontoExento"] = t.Exento;
        }
        if (t.Itbis > 0)
        {
            // Rate 18 is also emitted when neither taxed base is positive, so a positive ITBIS
            // always carries at least one rate.
            if (t.GravadoI1 > 0 || t.GravadoI2 == 0)
            {
                subtotal["ITBIS1"] = 18;   // Tasa general.
            }
            if (t.GravadoI2 > 0)
            {
                subtotal["ITBIS2"] = 16;   // Bienes industrializados.
            }
            subtotal["TotalITBIS"] = t.Itbis;
            // As with the rates, TotalITBIS1 is written whenever there is no rate-16 ITBIS, even
            // if it is zero.
            if (t.ItbisI1 > 0 || t.ItbisI2 == 0)
            {
                subtotal["TotalITBIS1"] = t.ItbisI1;
            }
            if (t.ItbisI2 > 0)
            {
                subtotal["TotalITBIS2"] = t.ItbisI2;
            }
        }
        // MontoTotal is always written, even when it is zero.
        subtotal["MontoTotal"] = t.Total;
        var documento = new JsonObject
        {
            ["Encabezado"] = new JsonObject
            {
                ["Version"] = "1.0",
                ["IdDoc"] = idDoc,
                ["Emisor"] = emisor,
                ["Comprador"] = comprador,
                ["Totales"] = subtotal,
            },
        };
        var items = new JsonArray();
        int n = 0;
        foreach (LineaCalculada l in t.Lineas)
        {
            string nombre = l.Origen.Descripcion.ToUpperInvariant();
            // The cut happens after upper-casing, so the limit applies to the text actually sent.
            if (nombre.Length > 80)
            {
                nombre = nombre[..80];   // FD Pro: NombreItem máximo 80 caracteres.
            }
            items.Add(new JsonObject
            {
                ["NumeroLinea"] = ++n,
                ["IndicadorFacturacion"] = CalculoVenta.Tasa(l),
                ["NombreItem"] = nombre,
                ["IndicadorBienoServicio"] = l.Origen.ProductoId is long id && (d.Servicios?.Contains(id) ?? false) ? 2 : 1,
                ["CantidadItem"] = l.Origen.Cantidad,
                ["UnidadMedida"] = l.Origen.UnidadMedida > 0 ? l.Origen.UnidadMedida : 43,
                // El precio conserva hasta 4 decimales; la base se calcula al céntimo.
                ["PrecioUnitarioItem"] = decimal.Round(l.Origen.Precio, 4, MidpointRounding.AwayFromZero),
                ["MontoItem"] = l.Base,
            });
        }
        documento["DetallesItems"] = new JsonObject { ["Item"] = items };
        return new JsonObject { ["ECF"] = documento };
    }
}
