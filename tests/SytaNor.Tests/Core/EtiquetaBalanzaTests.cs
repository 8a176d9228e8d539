/*
 * Checks EtiquetaBalanza and ConfigBalanza. Leer decodes a scale label barcode into a product code
 * and a weight or price. Calcular turns that reading into a quantity, a stored unit price and a
 * total that matches the label. ConfigBalanza parses prefix lists, validates them, and saves to
 * and reloads from JSON.
 */
using SytaNor.Core.Ventas;

namespace SytaNor.Tests.Core;

public class EtiquetaBalanzaTests
{
    /// <summary>
    /// "2012345012509" splits into prefix 20, product 12345, value 01250 and check digit 9. That
    /// reads as 1.250 with 3 decimals or 12.50 with 2. When both "2" and "21" match, 21 wins.
    /// </summary>
    [Theory]
    [InlineData("20", false, 3, "2012345012509", "12345", 1.250)]    // peso en libras, 3 decimales
    [InlineData("20", true, 2, "2012345012509", "12345", 12.50)]     // precio
    [InlineData("2", false, 3, "212345012505", "12345", 1.250)]      // UPC de 12 dígitos
    [InlineData("2,21", false, 3, "2112345012506", "12345", 1.250)]  // el prefijo más largo gana
    [InlineData("20", false, 3, "2012345012508", null, 0)]           // dígito verificador errado
    [InlineData("20", false, 3, "2012345000001", null, 0)]           // valor cero
    [InlineData("25", false, 3, "2012345012509", null, 0)]           // otro prefijo
    [InlineData("", false, 3, "2012345012509", null, 0)]             // balanza apagada
    [InlineData("20", false, 3, "20123A5012509", null, 0)]
    public void Leer(string prefijos, bool esPrecio, int decimales, string codigo, string? producto, decimal valor)
    {
        // A code that does not apply yields null rather than an error.
        var l = EtiquetaBalanza.Leer(codigo, new ConfigBalanza(prefijos, ValorEsPrecio: esPrecio, Decimales: decimales));
        Assert.Equal(producto, l?.CodigoProducto);
        if (producto is not null) Assert.Equal(valor, l!.Valor);
    }

    /// <summary>
    /// Worked example: price 50 at 18 % with 1.235 weighed gives quantity 1.24. The stored price
    /// becomes 49.8018 so that 1.24 × 49.8018 × 1.18 still equals the label's 1.235 × 59 = 72.87.
    /// In price mode, 29.50 read at 59 per unit gives 0.5.
    /// </summary>
    [Theory]
    // modo peso: total = peso × precio con ITBIS; la cantidad guardada va a 2 decimales
    [InlineData(false, 100, 0, 1.25, 1.25, 1.25, 100, 125.00)]
    [InlineData(false, 50, 18, 1.235, 1.235, 1.24, 49.8018, 72.87)]
    [InlineData(false, 100, 0, 0.004, 0.004, 0.01, 40, 0.40)]        // cantidad mínima 0.01
    // modo precio: la cantidad sale del total leído
    [InlineData(true, 50, 18, 29.50, 0.5, 0.5, 50, 29.50)]
    [InlineData(true, 33.33, 18, 10.00, 0.254, 0.25, 33.8983, 10.00)]
    public void CalcularCuadraElTotalDeLaEtiqueta(bool esPrecio, decimal precio, decimal itbis, decimal valor,
        decimal peso, decimal cantidad, decimal precioGuardado, decimal total)
    {
        var c = new ConfigBalanza("20", ValorEsPrecio: esPrecio);
        var l = EtiquetaBalanza.Calcular(precio, itbis, new LecturaBalanza("12345", valor), c);
        Assert.Equal((peso, cantidad, precioGuardado, total), (l.Peso, l.Cantidad, l.Precio, l.Total));
        // TotalLinea recomputes the total from the stored price and quantity and must reproduce
        // the label total.
        Assert.Equal(total, EtiquetaBalanza.TotalLinea(l.Precio, l.Cantidad, itbis));
    }

    [Fact]
    public void DetalleMuestraPesoUnidadYPrecioConItbis()
    {
        // The unit is trimmed, and the price is shown with ITBIS: 50 × 1.18 = 59.00.
        var l = EtiquetaBalanza.Calcular(50m, 18m, new LecturaBalanza("1", 1.235m), new ConfigBalanza("20", Unidad: " kg "));
        Assert.Equal("1.235 kg x 59.00", l.Detalle);
    }

    /// <summary>
    /// A range expands only when both ends have the same width and ascend. A spaced hyphen splits
    /// into separate prefixes. Tokens longer than 4 digits or not numeric are dropped.
    /// </summary>
    [Theory]
    [InlineData("20-22, 25", "20,21,22,25")]
    [InlineData("20-29,25", "20,21,22,23,24,25,26,27,28,29")]
    [InlineData("00-02", "00,01,02")]
    [InlineData("29-20", "")]           // rango invertido
    [InlineData("2-29", "")]            // anchos distintos
    [InlineData("20 - 29", "20,29")]    // el guion suelto no es rango
    [InlineData("12345;x 99", "99")]    // más de 4 dígitos o no numérico
    public void ListaPrefijos(string prefijos, string esperado) =>
        Assert.Equal(esperado, string.Join(",", new ConfigBalanza(prefijos).ListaPrefijos()));

    /// <summary>
    /// An empty prefix list is not an error. Each prefix is checked on its own, so one bad prefix
    /// fails the whole config.
    /// </summary>
    [Theory]
    [InlineData("", 5, null)]
    [InlineData("20", 5, null)]
    [InlineData("2", 5, null)]                    // 13-1-5-1 = 6 dígitos de valor
    [InlineData("abc", 5, "no son válidos")]
    [InlineData("20", 3, "de 4 a 6 dígitos")]
    [InlineData("2", 4, "de 7 dígitos")]
    [InlineData("20,2000", 5, "prefijo 2000")]    // cada prefijo se revisa aparte
    public void Error(string prefijos, int digitos, string? error)
    {
        var e = new ConfigBalanza(prefijos, digitos).Error();
        if (error is null) Assert.Null(e); else Assert.Contains(error, e);
    }

    [Fact]
    public void LeerGuardadoYJsonDanado()
    {
        // Positional values are prefixes, product digits, price mode, decimals and unit. Leer on
        // broken JSON returns an inactive config instead of throwing.
        var c = new ConfigBalanza("20-21", 4, true, 2, "kg");
        Assert.Equal(c, ConfigBalanza.Leer(c.Guardar()));
        Assert.False(ConfigBalanza.Leer("{roto").Activa);
    }
}
