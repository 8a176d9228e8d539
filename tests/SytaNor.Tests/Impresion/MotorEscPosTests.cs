/*
 * Renders invoices, reports and test pages to ESC/POS bytes and looks for exact byte sequences in
 * them with Contiene. It covers the cp850 code page, the native versus rasterized QR, the column
 * layout and the final feed and cut.
 */
using System.Text;
using SytaNor.Impresion;

namespace SytaNor.Tests.Impresion;

/// <summary>Render ESC/POS a bytes: factura, reporte y prueba.</summary>
public sealed class MotorEscPosTests
{
    const string Url = "https://ecf.dgii.gov.do/ConsultaTimbre?RncEmisor=101010101&ENCF=E310000000001";

    /// <summary>
    /// The accents in the names exercise the cp850 translation.
    /// </summary>
    static FacturaFiscal Factura(string ncf) => new()
    {
        empresa = "Ferretería Peña", ncf = ncf, qr_url = Url, codigo_seguridad = "A1B2C3", fecha_firma = "01-02-2025 10:00:00",
        subtotal = 100m, itbis = 18m, total = 118m,
        detalles = [new ItemFactura { cant = 2, precio = 50m, desc = "Cañón de ducha" }],
    };

    /// <summary>
    /// A plain contiguous subsequence search: it tries every start position in b.
    /// </summary>
    static bool Contiene(byte[] b, params byte[] parte) =>
        Enumerable.Range(0, b.Length - parte.Length + 1).Any(i => b.Skip(i).Take(parte.Length).SequenceEqual(parte));

    [Fact]
    public void Factura_eNcf_cp850_qr_nativo_y_corte()
    {
        var b = MotorEscPos.Factura(Factura("E310000000001"), new OpcionesEscPos { QrNativo = true, LineasAlFinal = 3 });

        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1B, 0x74, 0x02 }, b.Take(5));                   // reset + página cp850
        var url = Encoding.ASCII.GetBytes(Url);
        // The GS ( k store-data length counts the three bytes 0x31 0x50 0x30 plus the data. The
        // URL has 77 characters, so pL is 80, sent as low byte 80 and high byte 0.
        var pL = url.Length + 3;
        Assert.True(Contiene(b, new byte[] { 0x1D, 0x28, 0x6B, (byte)(pL % 256), (byte)(pL / 256), 0x31, 0x50, 0x30 }.Concat(url).ToArray()));
        Assert.True(Contiene(b, Encoding.ASCII.GetBytes("A1B2C3")));
        // La fila: cantidad, descripción en cp850 (ñ 0xA4, ó 0xA2) y valor alineado a 48 columnas.
        var fila = Encoding.ASCII.GetBytes("2    Ca").Concat(new byte[] { 0xA4, 0xA2 })
            .Concat(Encoding.ASCII.GetBytes("n de ducha" + new string(' ', 17) + "100.00".PadLeft(12) + "\n"));
        // The row fills 48 columns: 5 for quantity, 31 for description and 12 for the value, 2 ×
        // 50 = 100.00.
        Assert.True(Contiene(b, fila.ToArray()));
        // The total is right-aligned to the full 48 columns.
        Assert.True(Contiene(b, Encoding.ASCII.GetBytes("TOTAL: 118.00".PadLeft(48))));
        // The ticket ends with ESC d 3, which feeds LineasAlFinal lines, and then GS V 66 0, the
        // feed-and-cut.
        Assert.Equal(new byte[] { 0x1B, 0x64, 3, 0x1D, 0x56, 0x42, 0x00 }, b.Skip(b.Length - 7));
    }

    [Theory]
    [InlineData("B0100000001", false)]   // NCF de papel: nunca QR
    [InlineData("E310000000001", true)]
    public void Factura_qr_solo_para_eNcf_y_rasterizado_sin_qr_nativo(string ncf, bool conQr)
    {
        // The imagen callback returns a fixed GS v 0 header for a one-byte image, so the
        // rasterized QR can be found verbatim.
        var raster = new byte[] { 0x1D, 0x76, 0x30, 0x00, 0x01, 0x00, 0x01, 0x00, 0xFF };
        var b = MotorEscPos.Factura(Factura(ncf), new OpcionesEscPos { QrNativo = false, Cortar = false }, qrImagen: _ => raster);

        Assert.Equal(conQr, Contiene(b, raster));
        Assert.Equal(conQr, Contiene(b, Encoding.ASCII.GetBytes("A1B2C3")));
        // With QrNativo off, no GS ( k appears, and with Cortar off, no cut appears.
        Assert.False(Contiene(b, 0x1D, 0x28, 0x6B));
        Assert.False(Contiene(b, 0x1D, 0x56, 0x42));
        // Sin imagen rasterizada queda el aviso.
        var sin = MotorEscPos.Factura(Factura(ncf), new OpcionesEscPos());
        Assert.Equal(conQr, Contiene(sin, Encoding.ASCII.GetBytes("[QR no disponible]")));
    }

    [Fact]
    public void Reporte_con_formas_de_pago_y_sin_layout()
    {
        var r = new ReporteGeneral
        {
            subtotal = 1000m, itbis = 180m, total = 1180m,
            formas_pago = [new ReporteFormaPago { descripcion = "Efectivo", total = 1234.5m }],
            layout =
            [
                new LayoutBlock { type = "header", value = "CIERRE DE TURNO" },
                new LayoutBlock { type = "formas_pago" },
                new LayoutBlock { type = "total", key = "itbis" },
                new LayoutBlock { type = "total", key = "descuento" },
            ],
        };
        // At 32 columns a payment row is 20 for the description plus 12 for the amount, with a
        // thousands separator.
        var o = new OpcionesEscPos { Columnas = 32 };
        var b = MotorEscPos.Reporte(r, o);

        Assert.True(Contiene(b, Encoding.ASCII.GetBytes("Efectivo".PadRight(20) + "1,234.50".PadLeft(12) + "\n")));
        Assert.True(Contiene(b, Encoding.ASCII.GetBytes("ITBIS: 180.00".PadLeft(32))));
        // descuento is not set on the report, and its total block prints nothing.
        Assert.False(Contiene(b, Encoding.ASCII.GetBytes("DESCUENTO")));

        r.layout = null;
        // With no layout, the default report is printed under the title REPORTE FISCAL.
        Assert.True(Contiene(MotorEscPos.Reporte(r, o), Encoding.ASCII.GetBytes("REPORTE FISCAL")));
    }

    [Theory]
    [InlineData(Intensidad.Normal, CodigoPagina.Cp850)]
    [InlineData(Intensidad.Oscura, CodigoPagina.Cp850)]
    [InlineData(Intensidad.MuyOscura, CodigoPagina.Ascii)]
    public void Prueba_intensidad_y_pagina(Intensidad intensidad, CodigoPagina pagina)
    {
        var b = MotorEscPos.Prueba("PRUEBA", "Caja 1", new OpcionesEscPos { Intensidad = intensidad, Pagina = pagina });

        // ESC t 2 is sent only for cp850. The ASCII page replaces accented letters with plain ones
        // and ¿ ¡ with ? !.
        Assert.Equal(pagina == CodigoPagina.Cp850, Contiene(b, 0x1B, 0x74, 0x02));
        Assert.True(Contiene(b, pagina == CodigoPagina.Cp850
            ? [0xA0, 0x82, 0xA1, 0xA2, 0xA3, 0x20, 0xB5, 0x90, 0xD6, 0xE0, 0xE9, 0x20, 0xA4, 0x20, 0xA5, 0x20, 0x81, 0x20, 0xA8, 0x3F, 0x20, 0xAD, 0x21]
            : Encoding.ASCII.GetBytes("aeiou AEIOU n N u ?? !!")));
        // Oscura y MuyOscura dejan la negrita encendida todo el ticket; MuyOscura suma doble golpe.
        Assert.Equal(intensidad != Intensidad.Normal, !Contiene(b, 0x1B, 0x45, 0x00));
        // ESC G 1, double-strike, appears only at MuyOscura.
        Assert.Equal(intensidad == Intensidad.MuyOscura, Contiene(b, 0x1B, 0x47, 0x01));
        // Every test page ends with the feed-and-cut.
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x42, 0x00 }, b.Skip(b.Length - 4));
    }
}
