/*
 * Checks how CalculoVenta turns cart lines and an optional global discount percent into per-line
 * and whole-sale amounts. It covers the order in which discounts apply, clamping of the global
 * discount, R2 rounding, splitting of bases by ITBIS rate, and rejected input. Each test builds
 * lines through L and reads the returned Lineas and totals.
 */
using SytaNor.Core.Ventas;

namespace SytaNor.Tests.Core;

public class CalculoVentaTests
{
    /// <summary>
    /// Product id and name are fixed. The defaults are one unit, no line discount and 18 % ITBIS,
    /// so each case states only the values it changes.
    /// </summary>
    static LineaCarrito L(decimal precio, decimal cant = 1, decimal desc = 0, decimal itbis = 18) =>
        new(1, "Producto", precio, cant, desc, itbis);

    [Fact]
    public void DescuentoDeLineaYGlobalSeEncadenanAntesDelItbis()
    {
        // Worked example: 100 less the 10 % line discount is 90, and the 5 % global discount gives
        // 85.5. The discount amount is 14.50, ITBIS at 18 % of 85.5 is 15.39, and the total is
        // 85.50 + 15.39 = 100.89.
        var t = CalculoVenta.Calcular([L(100m, desc: 10m)], 5m);
        var l = Assert.Single(t.Lineas);
        Assert.Equal(85.5m, l.PrecioNeto);
        Assert.Equal((85.50m, 14.50m, 15.39m), (l.Base, l.DescuentoMonto, l.Impuesto));
        Assert.Equal((100m, 14.50m, 85.50m, 15.39m, 100.89m), (t.SubtotalBruto, t.Descuento, t.Subtotal, t.Itbis, t.Total));
    }

    /// <summary>
    /// The global percent is clamped to the 0 to 100 range. At 150 the sale costs nothing. At -5 no
    /// discount applies, so 100 plus 18 % ITBIS gives 118.
    /// </summary>
    [Theory]
    [InlineData(150, 0)]     // tope 100 %: todo gratis
    [InlineData(-5, 118)]    // un negativo no encarece
    public void DescuentoGlobalSeAcota(decimal pct, decimal total) =>
        Assert.Equal(total, CalculoVenta.Calcular([L(100m)], pct).Total);

    /// <summary>
    /// Only a midpoint moves away from zero, in either sign. A third decimal below 5 is dropped.
    /// </summary>
    [Theory]
    [InlineData(2.345, 2.35)]
    [InlineData(-2.345, -2.35)]
    [InlineData(2.344, 2.34)]
    public void R2RedondeaLejosDeCero(decimal v, decimal r) => Assert.Equal(r, CalculoVenta.R2(v));

    [Fact]
    public void RedondeaPorLineaYElItbisSaleDelNetoSinRedondear()
    {
        // 0.025 → base 0.03; ITBIS de 0.025 (0.0045 → 0.00), no de 0.03 (0.0054 → 0.01).
        var t = CalculoVenta.Calcular([L(0.025m), L(0.025m)]);
        Assert.All(t.Lineas, l => Assert.Equal((0.03m, 0m), (l.Base, l.Impuesto)));
        Assert.Equal(0.06m, t.Total);
    }

    [Fact]
    public void SeparaBasesPorTasa()
    {
        // Worked example: 100 at 18 % gives base I1 100 and ITBIS 18. Two units of 50 at 16 % give
        // base I2 100 and ITBIS 16. The 30 at 0 % is exempt. The sale totals 230 + 34 = 264.
        var t = CalculoVenta.Calcular([L(100m), L(50m, 2, itbis: 16), L(30m, itbis: 0)]);
        Assert.Equal((100m, 18m), (t.GravadoI1, t.ItbisI1));
        Assert.Equal((100m, 16m), (t.GravadoI2, t.ItbisI2));
        Assert.Equal(30m, t.Exento);
        Assert.Equal((230m, 34m, 264m), (t.Subtotal, t.Itbis, t.Total));
    }

    /// <summary>
    /// Every case throws ArgumentException: an unsupported rate (8 %), a zero quantity, or a
    /// negative quantity, which is not accepted as a return.
    /// </summary>
    [Theory]
    [InlineData(1, 8)]     // tasa no soportada
    [InlineData(0, 18)]    // cantidad cero
    [InlineData(-1, 18)]   // devolución como línea negativa
    public void RechazaLineasInvalidas(decimal cantidad, decimal itbis) =>
        Assert.Throws<ArgumentException>(() => CalculoVenta.Calcular([L(10m, cantidad, itbis: itbis)]));

    [Fact]
    public void RechazaCarritoVacioYPrecioNegativo()
    {
        // An empty cart and a negative unit price are rejected before any totals are computed.
        Assert.Throws<ArgumentException>(() => CalculoVenta.Calcular([]));
        Assert.Throws<ArgumentException>(() => CalculoVenta.Calcular([L(-1m)]));
    }
}
