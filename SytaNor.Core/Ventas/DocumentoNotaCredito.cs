/*
 * Builds the JSON body of a type-34 electronic credit note from a return, and prorates original
 * invoice lines for partial returns. Prorratear yields LineaDevuelta values, the same line type
 * that Construir reads from DatosNotaCredito.Totales. Construir rejects a bad eNCF or an empty
 * return, then classifies each line by the effective rate from Porcentaje. That one classification
 * fills both the header totals and the per-item billing indicator, so the two always agree. The
 * result points to the modified invoice by its number, date and total.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SytaNor.Core.Ventas;

/// <summary>
/// Servicios holds product ids to be reported as services; when it is null, every item is reported
/// as a good.
/// </summary>
public sealed record DatosNotaCredito(string Encf, DateOnly FechaEmision,
    string RncEmisor, string RazonSocialEmisor, string DireccionEmisor,
    string RncComprador, string NombreComprador,
    TotalesDevolucion Totales,
    string EncfModificado, DateOnly FechaModificado, decimal TotalModificado,
    ISet<long>? Servicios = null);

public static partial class DocumentoNotaCredito
{
    /// <summary>
    /// Accepts 9 to 11 digits and nothing else, so a buyer id with dashes or spaces inside fails
    /// the check.
    /// </summary>
    private static readonly Regex RncValidoRegex = new(@"^[0-9]{9,11}$");
    private static Regex RncValido() => RncValidoRegex;

    /// <summary>
    /// Invariant culture keeps the day-month-year layout and digits the same on any machine locale.
    /// </summary>
    private static string FechaDgii(DateOnly d) => d.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Porcentaje real de la línea (impuesto/base), aunque el producto diga otra cosa.</summary>
    public static int Porcentaje(LineaDevuelta l)
        => l.Base > 0 ? (int)Math.Round(l.Impuesto / l.Base * 100, MidpointRounding.AwayFromZero) : 0;

    /// <summary>
    /// Lines are walked twice in the same order, once to sum totals and once to number the items
    /// from 1.
    /// </summary>
    public static JsonObject Construir(DatosNotaCredito d)
    {
        // Requires the E34 prefix followed by exactly 10 digits.
        if (!Regex.IsMatch(d.Encf, @"^E34\d{10}$"))
            throw new ArgumentException($"Una nota de crédito electrónica debe ser E34 (recibió {d.Encf}).");
        if (d.Totales.Lineas.Count == 0) throw new ArgumentException("La devolución no tiene líneas.");

        // Whole-day difference, so a note issued 31 days after the invoice sets the indicator to
        // 1, while exactly 30 leaves it at 0.
        int dias = d.FechaEmision.DayNumber - d.FechaModificado.DayNumber;
        var idDoc = new JsonObject
        {
            ["TipoeCF"] = 34,
            ["eNCF"] = d.Encf,
            ["IndicadorNotaCredito"] = dias > 30 ? 1 : 0,   // modifica una factura de más de 30 días
            ["IndicadorEnvioDiferido"] = 1,
            ["IndicadorMontoGravado"] = 0,
            ["TipoIngresos"] = "01",                        // operaciones
            ["TipoPago"] = 1,
        };

        // A null, blank or malformed buyer id is replaced by the fixed eleven-zero value rather
        // than rejected.
        var rnc = d.RncComprador?.Trim() ?? "";
        var comprador = new JsonObject
        {
            ["RNCComprador"] = RncValido().IsMatch(rnc) ? rnc : "00000000000",
            ["RazonSocialComprador"] = (string.IsNullOrWhiteSpace(d.NombreComprador) ? "CONSUMIDOR FINAL" : d.NombreComprador).ToUpperInvariant(),
        };

        decimal gravado18 = 0, impto18 = 0, gravado16 = 0, impto16 = 0, exento = 0;
        foreach (var l in d.Totales.Lineas)
        {
            // A rate of 17 or more counts in the 18 bucket and 1 to 16 in the 16 bucket. For
            // example, base 100 with tax 18 gives 18, and with tax 16 gives 16. A line with base 0
            // or less gives 0 and is added to exento.
            int pct = Porcentaje(l);
            if (pct >= 17) { gravado18 += l.Base; impto18 += l.Impuesto; }
            else if (pct > 0) { gravado16 += l.Base; impto16 += l.Impuesto; }
            else exento += l.Base;
        }

        var totales = new JsonObject();
        // Gravado keys appear only when their sums are positive, but MontoExento is always
        // written, even as 0.
        if (gravado18 > 0 || gravado16 > 0) totales["MontoGravadoTotal"] = CalculoVenta.R2(gravado18 + gravado16);
        if (gravado18 > 0) totales["MontoGravadoI1"] = CalculoVenta.R2(gravado18);
        if (gravado16 > 0) totales["MontoGravadoI2"] = CalculoVenta.R2(gravado16);
        totales["MontoExento"] = CalculoVenta.R2(exento);
        // Rate and tax keys are skipped entirely when the return's ITBIS is not positive.
        // TotalITBIS copies that figure rather than adding impto18 and impto16.
        if (d.Totales.Itbis > 0)
        {
            if (gravado18 > 0) totales["ITBIS1"] = 18;
            if (gravado16 > 0) totales["ITBIS2"] = 16;
            totales["TotalITBIS"] = d.Totales.Itbis;
            if (impto18 > 0) totales["TotalITBIS1"] = CalculoVenta.R2(impto18);
            if (impto16 > 0) totales["TotalITBIS2"] = CalculoVenta.R2(impto16);
        }
        // The total comes from the return totals, not from summing the lines.
        totales["MontoTotal"] = d.Totales.Total;

        var items = new JsonArray();
        int n = 0;
        foreach (var l in d.Totales.Lineas)
        {
            int pct = Porcentaje(l);
            string nombre = l.Descripcion.ToUpperInvariant();
            // Names are upper-cased, then cut to their first 80 characters.
            if (nombre.Length > 80) nombre = nombre[..80];
            items.Add(new JsonObject
            {
                ["NumeroLinea"] = ++n,
                ["IndicadorFacturacion"] = pct == 0 ? CalculoVenta.Exenta : pct <= 16 ? CalculoVenta.Tasa16 : CalculoVenta.Tasa18,
                ["NombreItem"] = nombre,
                ["IndicadorBienoServicio"] = l.ProductoId is long id && d.Servicios is not null && d.Servicios.Contains(id) ? 2 : 1,
                ["CantidadItem"] = l.Cantidad,
                ["UnidadMedida"] = l.UnidadMedida > 0 ? l.UnidadMedida : 43,
                ["PrecioUnitarioItem"] = Math.Round(l.Precio, 4, MidpointRounding.AwayFromZero),
                ["MontoItem"] = l.Base,
            });
        }

        // Emitter name and address are upper-cased, but the emitter RNC is passed through
        // unchecked.
        return new JsonObject
        {
            ["ECF"] = new JsonObject
            {
                ["Encabezado"] = new JsonObject
                {
                    ["Version"] = "1.0",
                    ["IdDoc"] = idDoc,
                    ["Emisor"] = new JsonObject
                    {
                        ["RNCEmisor"] = d.RncEmisor,
                        ["RazonSocialEmisor"] = d.RazonSocialEmisor.ToUpperInvariant(),
                        ["DireccionEmisor"] = d.DireccionEmisor.ToUpperInvariant(),
                        ["FechaEmision"] = FechaDgii(d.FechaEmision),
                    },
                    ["Comprador"] = comprador,
                    ["Totales"] = totales,
                },
                ["DetallesItems"] = new JsonObject { ["Item"] = items },
                ["InformacionReferencia"] = new JsonObject
                {
                    // es el NCF del comprobante modificado — la clave por la que DGII lo descuenta de ventas
                    ["NCFModificado"] = d.EncfModificado,
                    ["FechaNCFModificado"] = FechaDgii(d.FechaModificado),
                    ["CodigoModificacion"] = d.Totales.Total >= d.TotalModificado ? "1" : "3",
                },
            },
        };
    }

    public static LineaDevuelta Prorratear(LineaFacturaOrigen o, decimal cantidad)
    {
        // Devuelta is the quantity already returned. For example, with 4 sold and 1 returned, 3
        // remain, and asking for 4 throws.
        decimal disponible = o.Cantidad - o.Devuelta;
        if (cantidad <= 0 || cantidad > disponible)
            throw new ArgumentException($"Cantidad a devolver inválida en \"{o.Descripcion}\" (disponible {disponible}).");

        // devolución total sin devoluciones previas: la línea tal cual
        if (o.Devuelta == 0 && cantidad == o.Cantidad)
            return new LineaDevuelta(o.ProductoId, o.Descripcion, cantidad, o.Precio, o.Descuento,
                                     o.Impuesto, o.Total, o.PresentacionId, o.Presentacion, o.Factor, o.UnidadMedida);

        // Prorating by share: returning 1 of 4 gives f = 0.25, so tax 7.20 becomes 1.80 and total
        // 47.20 becomes 11.80. Precio stays the unit price and is not scaled.
        decimal f = cantidad / o.Cantidad;
        decimal imp = CalculoVenta.R2(o.Impuesto * f);
        decimal tot = CalculoVenta.R2(o.Total * f);
        return new LineaDevuelta(o.ProductoId, o.Descripcion, cantidad, o.Precio, CalculoVenta.R2(o.Descuento * f),
                                 imp, tot, o.PresentacionId, o.Presentacion, o.Factor, o.UnidadMedida);
    }
}
