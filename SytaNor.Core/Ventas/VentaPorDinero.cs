using System.Globalization;

namespace SytaNor.Core.Ventas;

/// <summary>
/// El producto que se pesa, pero se pide por el monto que cuesta.
///
/// En el mostrador casi ningún producto de peso se pide en libras:
/// el cliente viene por <c>RD$300 DE COLA DE RES</c>, no por kilos.
///
/// En lugar de inventar un cálculo nuevo, esto reutiliza
/// <see cref="EtiquetaBalanza.Calcular"/> con un monto en vez de un peso.
/// Los mismos pesos inválidos, los mismos topes, los mismos redondeos:
/// una venta hecha por el reverso y una hecha por el frente no pueden
/// dar precios distintos.
/// </summary>
public static class VentaPorDinero
{
    /// <summary>
    /// El tope del monto de una línea.
    /// </summary>
    /// <remarks>
    /// Leche, azúcar o café pasan de RD$150 y se venden sin balanza, así que
    /// el tope es un seguro contra la errata, no un límite del negocio.
    /// </remarks>
    public static readonly decimal MontoMaximo = 1_000_000m;

    /// <summary>
    /// La línea que corresponde a pedir <paramref name="monto"/> de lo que cuesta <paramref name="p"/>.
    /// </summary>
    /// <param name="unidad">
    /// La unidad con la que se muestra el peso que sale del dinero.
    /// </param>
    public static LineaBalanza Calcular(ProductoLocal p, decimal monto, string unidad = "lb")
    {
        // Zero, negative and amounts above MontoMaximo are refused. Exactly 1,000,000 is still
        // accepted.
        if (monto <= 0 || monto > MontoMaximo)
            throw new ArgumentException("El monto no es válido.");
        // This is checked here so the error names the product before any weight is derived from
        // the money.
        if (p.Precio <= 0)
            throw new ArgumentException($"\"{p.Descripcion}\" no tiene precio.");

        // The amount takes the place of a weight reading, so a sale by money goes through the same
        // checks and rounding as a weighed one. The unidad value only changes how the weight is
        // labelled.
        return EtiquetaBalanza.Calcular(p.Precio, p.ImpuestoPct, new LecturaBalanza("", monto),
            new ConfigBalanza("", 5, true, 2, unidad));
    }

    /// <summary>
    /// Lo que el costo de una línea muestra después del nombre del producto.
    /// </summary>
    /// <remarks>
    /// El total de la venta por monto lo fija la caja, no el producto, así que
    /// el costo muestra el peso que sale del dinero: la línea completa
    /// <c>DESCRIPCION  RD$ 300.00 · 0.239 lb</c> es lo que el comprobante debe
    /// leer y lo que el ticket del cliente ya decía.
    /// </remarks>
    public static string Detalle(LineaBalanza b, decimal monto, string unidad = "lb") =>
        $"RD$ {monto.ToString("N2", CultureInfo.InvariantCulture)} · {b.Peso.ToString("0.000", CultureInfo.InvariantCulture)} {unidad}";
}
