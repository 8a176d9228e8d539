/*
 * Draws tickets onto a white 700×1400 bitmap and measures the ink instead of comparing images.
 * Dibujar turns the drawing into a dark-pixel grid, and Tinta reads three measures from it: the
 * lowest inked row (Fondo), the longest dark horizontal run (Racha) and the coverage of a
 * rectangle. Fondo differences show how many rows a layout added, Racha reveals a QR, and coverage
 * locates the logo.
 */
using System.Drawing;
using System.Drawing.Imaging;
using SytaNor.Impresion;

namespace SytaNor.Tests.Impresion;

/// <summary>MotorTicket sobre un bitmap en blanco, como lo haría la página de la impresora.</summary>
public sealed class MotorTicketTests
{
    const string Url = "https://ecf.dgii.gov.do/ConsultaTimbre?RncEmisor=101010101&ENCF=E310000000001";

    /// <summary>Filas con tinta (píxel oscuro) y la racha horizontal oscura más larga.</summary>
    sealed record Tinta(bool[,] Oscuro)
    {
        /// <summary>
        /// Last throws when no row has ink, so a blank drawing fails here.
        /// </summary>
        public int Fondo => Enumerable.Range(0, Oscuro.GetLength(0)).Last(y => Enumerable.Range(0, Oscuro.GetLength(1)).Any(x => Oscuro[y, x]));
        public int Racha => Enumerable.Range(0, Oscuro.GetLength(0)).Max(y =>
        {
            int max = 0, n = 0;
            // n counts the current run of dark pixels and resets on a light one; max keeps the
            // longest.
            for (int x = 0; x < Oscuro.GetLength(1); x++) max = Math.Max(max, n = Oscuro[y, x] ? n + 1 : 0);
            return max;
        });
        /// <summary>
        /// The share of dark pixels inside r, from 0 to 1.
        /// </summary>
        public double Cubierto(Rectangle r) =>
            (from y in Enumerable.Range(r.Top, r.Height) from x in Enumerable.Range(r.Left, r.Width) where Oscuro[y, x] select 1).Count()
            / (double)(r.Width * r.Height);
    }

    static Tinta Dibujar(Action<Graphics> dibujar)
    {
        // The bitmap is 24 bits per pixel, so each pixel is three bytes in BGR order.
        using var bmp = new Bitmap(700, 1400, PixelFormat.Format24bppRgb);
        using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); dibujar(g); }
        var o = new bool[bmp.Height, bmp.Width];
        var d = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var px = new byte[d.Stride * bmp.Height];
        System.Runtime.InteropServices.Marshal.Copy(d.Scan0, px, 0, px.Length);
        bmp.UnlockBits(d);
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                o[y, x] = px[y * d.Stride + x * 3 + 1] < 128;
        return new Tinta(o);
    }

    static FacturaFiscal Factura(string ncf, List<LayoutBlock>? layout = null) => new()
    {
        empresa = "Ferretería Peña", ncf = ncf, qr_url = Url, codigo_seguridad = "A1B2C3", fecha_firma = "01-02-2025 10:00:00",
        subtotal = 100m, itbis = 18m, total = 118m, layout = layout,
        detalles = [new ItemFactura { cant = 2, precio = 50m, desc = "Cañón de ducha cromado con manguera de acero" }],
    };

    [Theory]
    [InlineData("E310000000001", true)]
    [InlineData("B0100000001", false)]   // NCF de papel: sin QR ni código de seguridad
    public void Factura_por_defecto_lleva_qr_solo_con_eNcf(string ncf, bool conQr)
    {
        // false picks the thermal layout, and the logo provider returns no image.
        var t = Dibujar(g => MotorTicket.DibujarFactura(g, Factura(ncf), false, _ => null));
        // Los patrones de posición del QR (7 módulos × 3 px) son la única racha oscura de 21 px.
        Assert.Equal(conQr, t.Racha >= 21);
        Assert.InRange(t.Fondo, 40, 1300);
    }

    [Fact]
    public void Reporte_de_turno_con_formas_de_pago()
    {
        ReporteGeneral Reporte(List<ReporteFormaPago>? formas) => new()
        {
            reporte = "CIERRE DE TURNO", subtotal = 1000m, itbis = 180m, total = 1180m, formas_pago = formas,
            layout =
            [
                new LayoutBlock { type = "header", value = "CIERRE DE TURNO" },
                new LayoutBlock { type = "field", label = "Cajero:", value = "Ana" },
                new LayoutBlock { type = "formas_pago" },
                new LayoutBlock { type = "total", key = "total", bold = true },
                new LayoutBlock { type = "footer", value = "Firma del cajero" },
            ],
        };
        // Two payment forms against none, all else equal.
        var con = Dibujar(g => MotorTicket.DibujarReporte(g, Reporte(
            [new() { descripcion = "Efectivo", total = 1000m }, new() { descripcion = "Tarjeta", total = 180m }]), false, _ => null));
        var sin = Dibujar(g => MotorTicket.DibujarReporte(g, Reporte(null), false, _ => null));

        // Cada forma de pago es una fila de 18 unidades que empuja el resto del reporte.
        Assert.Equal(2 * 18, con.Fondo - sin.Fondo);
        var r = Reporte(null);
        r.layout = null;   // sin layout solo sale el título
        Assert.InRange(Dibujar(g => MotorTicket.DibujarReporte(g, r, false, _ => null)).Fondo, 10, 30);
    }

    [Theory]
    [InlineData(false, 18, 73, 10)]    // térmica: margen 5, 32 columnas (256) y filas de 18
    [InlineData(true, 22, 215, 20)]    // matricial: margen 15, 65 columnas (520) y filas de 22
    public void Layout_con_todos_los_bloques(bool matricial, int fila, int xLogo, int yLogo)
    {
        using var logo = new Bitmap(120, 60);
        using (var g = Graphics.FromImage(logo)) g.Clear(Color.Black);
        var pedidos = new List<string>();
        List<LayoutBlock> Layout(string? tabla) =>
        [
            new() { type = "logo", value = "mediano" },
            new() { type = "header", value = "FERRETERÍA PEÑA" },
            new() { type = "subheader", value = "RNC: 101010101", bold = true },
            new() { type = "divider", value = "=" },
            new() { type = "divider", @char = "*" },
            new() { type = "divider", value = " " },
            new() { type = "field", label = "NCF:", value = "E310000000001", bold = true },
            new() { type = "text", value = "CANT DESCRIPCION          VALOR" },
            new() { type = "items_table", value = tabla },
            new() { type = "formas_pago" },
            new() { type = "total", label = "SUBTOTAL", key = "subtotal" },
            new() { type = "total", key = "descuento" },
            new() { type = "total", key = "total", bold = true },
            new() { type = "qr_ecf" },
            new() { type = "footer", value = "Gracias por su compra" },
            new() { type = "desconocido", value = "x" },
        ];
        // Records every requested key and always returns the black logo.
        Image? Logo(string k) { pedidos.Add(k); return logo; }

        var completa = Dibujar(g => MotorTicket.DibujarFactura(g, Factura("E310000000001", Layout("desc_completa")), matricial, Logo));
        var corta = Dibujar(g => MotorTicket.DibujarFactura(g, Factura("E310000000001", Layout(null)), matricial, Logo));

        // Each of the two drawings requested the logo once, by its size value.
        Assert.Equal(["mediano", "mediano"], pedidos);
        // The logo is centered: the thermal x is 5 + (256 − 120) / 2 = 73 and the matrix x is 15 +
        // (520 − 120) / 2 = 215.
        Assert.True(completa.Cubierto(new Rectangle(xLogo, yLogo, 120, 60)) > 0.7);
        // The qr_ecf block drew a QR. The unknown block type is skipped without failing.
        Assert.True(completa.Racha >= 21);
        // "desc_completa" parte la descripción (44 caracteres): 2 filas extra en térmica (17 columnas), ninguna en matricial (45).
        Assert.Equal((matricial ? 0 : 2) * fila, completa.Fondo - corta.Fondo);
    }
}
