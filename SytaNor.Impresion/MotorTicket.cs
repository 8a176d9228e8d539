/*
 * Draws fiscal invoices and reports onto a Graphics surface as lines of fixed-width text, for
 * either a dot-matrix or a thermal printer. DibujarFactura and DibujarReporte both call Preparar
 * first, which sets the per-thread double-pass flag that Escribir reads. They then build a font
 * set and a totals dictionary and hand a list of layout blocks to Bloques. Bloques walks the
 * blocks in order and advances one shared y coordinate by reference; Centrar, Derecha, DibujarLogo
 * and the QR step each move it down by what they drew. Thermal logos are rescaled to device pixels
 * and dithered to pure black and white by LogoTermico.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using QRCoder;

namespace SytaNor.Impresion;

/// <summary>
/// Renderiza en <see cref="Graphics"/> cualquier layout. Si la factura no
/// trae layout, se arma uno por defecto con los campos de siempre.
/// </summary>
public static class MotorTicket
{
    /// <summary>
    /// Thread-static, so concurrent renders on different threads keep separate flags; Preparar
    /// writes it and Escribir reads it.
    /// </summary>
    [ThreadStatic] private static bool _doble;

    /// <summary>
    /// Owns the three fonts used for one render; callers wrap it in using so the GDI font handles
    /// are released when drawing ends.
    /// </summary>
    private sealed class Fuentes : IDisposable
    {
        public readonly Font Titulo, Normal, Negrita;

        /// <summary>
        /// Matrix printers get fonts one point larger (12/10 instead of 10/9).
        /// </summary>
        public Fuentes(bool esMatricial, Intensidad intensidad = Intensidad.Normal)
        {
            Titulo = new Font("Courier New", esMatricial ? 12 : 10, FontStyle.Bold);

            // Only Normal gets regular Lucida Console; every other intensity gets bold
            // Courier New for body text.
            Normal  = intensidad == Intensidad.Normal
                ? new Font("Lucida Console", esMatricial ? 10 : 9, FontStyle.Regular)
                : new Font("Courier New",    esMatricial ? 10 : 9, FontStyle.Bold);

            Negrita = new Font("Courier New", esMatricial ? 10 : 9, FontStyle.Bold);
        }

        public void Dispose()
        {
            Titulo.Dispose();
            Normal.Dispose();
            Negrita.Dispose();
        }
    }

    // ── Intensidad: modo doble pasada ────────────────────────────────────────
    // En modo doble cada texto se dibuja otra vez corrido 0.6 px a la derecha
    // para que salga más oscuro.
    private static void Escribir(Graphics g, string s, Font f, Brush b, float x, float y)
    {
        g.DrawString(s, f, b, x, y);
        // The flag holds whatever the last Preparar on this thread set, so a render that skips
        // Preparar would inherit the previous intensity.
        if (_doble) g.DrawString(s, f, b, x + 0.6f, y);
    }

    /// <summary>
    /// Se llama al empezar a dibujar cada ticket/reporte: activa el modo doble
    /// en MuyOscura y, con cualquier intensidad distinta de Normal, dibuja el
    /// texto a un bit por píxel ajustado a la grilla.
    /// </summary>
    private static void Preparar(Graphics g, Intensidad intensidad)
    {
        _doble = intensidad == Intensidad.MuyOscura;
        // With Normal the text rendering hint is not touched, so the Graphics keeps whatever hint
        // it already had.
        if (intensidad != Intensidad.Normal)
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
    }

    public static void DibujarFactura(Graphics g, FacturaFiscal factura, bool esMatricial,
        Func<string, Image?> logo, Intensidad intensidad = Intensidad.Normal)
    {
        Preparar(g, intensidad);
        using var f = new Fuentes(esMatricial, intensidad);
        // Matrix output starts further from the top-left corner than thermal output, which uses 10
        // and 5.
        int y = esMatricial ? 20 : 10;
        int x = esMatricial ? 15 : 5;
        // Width in characters of one printed line; Centrar, Derecha and the divider pad or cut
        // text to it, and image centering uses it times 8.
        int ancho = esMatricial ? 65 : 32;

        var totales = new Dictionary<string, decimal>
        {
            ["subtotal"] = factura.subtotal,
            ["itbis"]    = factura.itbis,
            ["total"]    = factura.total
        };

        // A layout that is null or has no blocks falls back to LayoutPorDefecto.
        List<LayoutBlock> bloques = factura.layout is { Count: > 0 }
            ? factura.layout
            : LayoutPorDefecto(factura);

        Bloques(g, bloques, totales, null, factura, f, ancho, x, ref y, esMatricial, logo);
    }

    public static void DibujarReporte(Graphics g, ReporteGeneral reporte, bool esMatricial,
        Func<string, Image?> logo, Intensidad intensidad = Intensidad.Normal)
    {
        Preparar(g, intensidad);
        using var f = new Fuentes(esMatricial, intensidad);
        int y = 10;
        int x = 5;
        int ancho = esMatricial ? 65 : 32;

        // Without a layout the report prints only its title line, and y is not advanced
        // afterwards.
        if (reporte.layout is { Count: > 0 })
        {
            var totales = new Dictionary<string, decimal>
            {
                [ "subtotal" ] = reporte.subtotal,
                [ "itbis" ] = reporte.itbis,
                [ "total" ] = reporte.total
            };
            // The only fields assigned on this invoice object are the three totals, so blocks that
            // need invoice data draw only if such fields have values by default.
            var rf = new FacturaFiscal
            {
                subtotal  = reporte.subtotal,
                itbis     = reporte.itbis,
                total     = reporte.total
            };
            Bloques(g, reporte.layout, totales, reporte.formas_pago, rf, f,
                ancho, x, ref y, esMatricial, logo);
            // The early return keeps the layout-driven output from also getting the fallback
            // title.
            return;
        }

        Escribir(g, "REPORTE FISCAL", f.Titulo, Brushes.Black, x, y);
    }


    // ── Layout por defecto (para facturas sin layout) ────────────────────────

    private static List<LayoutBlock> LayoutPorDefecto(FacturaFiscal f) => new()
    {
        new LayoutBlock     { type = "header", value = f.empresa ?? "DOCUMENTO FISCAL" },
        new LayoutBlock     { type = "divider", value = "-" },
        new LayoutBlock     { type = "field", label = "NCF", value = f.ncf, bold = true },
        new LayoutBlock     { type = "items_table" },
        new LayoutBlock     { type = "total", label = "TOTAL", key = "total", bold = true },
        new LayoutBlock     { type = "qr_ecf" }
    };

    // ── Renderer de bloques ──────────────────────────────────────────────────

    private static void Bloques(Graphics g, List<LayoutBlock> bloques,
        Dictionary<string, decimal> totales,     // subtotal / itbis / total / etc.
        List<ReporteFormaPago>? formasPago,      // solo para reportes
        FacturaFiscal factura,
        Fuentes f, int ancho, int x, ref int y,
        bool esMatricial, Func<string, Image?> obtenerLogo)
    {
        // Block types that match no case, or whose when-guard fails, are skipped silently without
        // moving y.
        foreach (var b in bloques)
        {
            bool negrita = b.bold;
            Font fuente = negrita ? f.Negrita : f.Normal;

            switch (b.type)
            {
                case "logo" when !string.IsNullOrWhiteSpace(b.value):
                {
                    // b.value se interpreta como la "key" del logo
                    // (ej. "izquierda", "mediano"), no como una ruta al disco.
                    if (obtenerLogo(b.value) is { } logo)
                        y += DibujarLogo(g, logo, ancho, x, y, esMatricial) + 15;
                    break;
                }
                case "qr_ecf":
                {
                    // The QR is printed only when the NCF starts with 'E' and a non-blank qr_url
                    // is present; any other invoice leaves this block empty.
                    if (factura is { ncf: { } ncf,
                                     qr_url: { } url } && ncf.StartsWith('E')
                        && !string.IsNullOrWhiteSpace(url))
                    {
                        y += 10;

                        // Generar QR con QRCoder
                        try
                        {
                            using var qrGenerator = new QRCodeGenerator();
                            using var qrCodeData = qrGenerator.CreateQrCode(url,
                                QRCodeGenerator.ECCLevel.M);
                            using var qrCode = new QRCoder.QRCode(qrCodeData);
                            // GetGraphic(3) renders each QR module as a 3-pixel square.
                            using var qrBitmap = qrCode.GetGraphic(3);
                            // Centers the bitmap within ancho * 8 units, clamping to the left
                            // margin when the QR is wider than that.
                            g.DrawImage(qrBitmap, x + Math.Max(0, ancho * 8 - qrBitmap.Width) / 2, y);
                            y += qrBitmap.Height + 5;
                        }
                        catch
                        {
                            // Any failure in generating or drawing the QR is replaced by a
                            // centered placeholder line, so the rest of the ticket still prints.
                            Centrar(g, "[Error al generar QR]", f.Normal, ancho, x, ref y);
                        }

                        // Mostrar código de seguridad y fecha de firma si existen
                        if (!string.IsNullOrWhiteSpace(factura.codigo_seguridad))
                        {
                            Centrar(g, "Código de Seguridad:", f.Negrita, ancho, x, ref y);
                            Centrar(g, factura.codigo_seguridad, f.Normal, ancho, x, ref y);
                        }

                        if (!string.IsNullOrWhiteSpace(factura.fecha_firma))
                        {
                            y += 2;
                            Centrar(g, "Fecha Firma:", f.Negrita, ancho, x, ref y);
                            Centrar(g, factura.fecha_firma, f.Normal, ancho, x, ref y);
                        }

                        y += 10;
                    }
                    break;
                }
                case "header" when !string.IsNullOrWhiteSpace(b.value):
                    Centrar(g, b.value, f.Titulo, ancho, x, ref y);
                    break;

                case "subheader" when !string.IsNullOrWhiteSpace(b.value):
                    Centrar(g, b.value, fuente, ancho, x, ref y);
                    break;

                case "divider":
                {
                    // Precedence is the first character of value, then the first character of
                    // @char, then '-'; a whitespace-only value or @char counts as absent.
                    char ch = string.IsNullOrWhiteSpace(b.value)
                              ? (string.IsNullOrWhiteSpace(b.@char) ? '-' : b.@char![0])
                              : b.value[0];
                    if (ch == ' ')
                    {
                        // Espaciador en blanco.
                        y += 10;
                        break;
                    }

                    // The chosen character repeated ancho times fills one full line, 32 characters
                    // on thermal and 65 on matrix.
                    string linea = new string(ch, ancho);
                    Escribir(g, linea, f.Normal, Brushes.Black, x, y);
                    y += 20;
                    break;
                }

                case "field" when !string.IsNullOrWhiteSpace(b.value):
                {
                    // Trailing colons are trimmed before ": " is added, so a label of "NCF:" and
                    // one of "NCF" both print as "NCF: ".
                    string etiqueta = string.IsNullOrWhiteSpace(b.label)
                           ? ""
                           : b.label!.TrimEnd(':') + ": ";
                    Escribir(g, etiqueta + b.value!, fuente, Brushes.Black, x, y);
                    y += 20;
                    break;
                }

                case "text" when !string.IsNullOrWhiteSpace(b.value):
                    Escribir(g, b.value!, fuente, Brushes.Black, x, y);
                    y += 20;
                    break;

                case "items_table" when factura?.detalles is not null:
                {
                    // Columns are 4 for quantity, one space, anchoDesc for description, one space,
                    // then the amount: 4+1+17+1+9 = 32 on thermal, 4+1+45+1+12 = 63 on matrix.
                    int anchoDesc = esMatricial ? 45 : 17;
                    // Only the value "desc_completa" wraps the description over several lines; any
                    // other value prints one line cut to anchoDesc.
                    bool completa = b.value == "desc_completa";

                    foreach (var it in factura.detalles)
                    {
                        var lineas = completa
                            ? PartirTexto(it.desc ?? "", anchoDesc).ToList()
                            : new List<string> { (it.desc ?? "") };

                        if (lineas.Count == 0) lineas.Add("");

                        string primera = lineas[0];
                        primera = primera.Length <= anchoDesc
                            ? primera.PadRight(anchoDesc)
                            : primera[..anchoDesc];

                        // Example: cant 2.5, valor null, precio 100 gives "2.5 " then the padded
                        // description then "250.00" right-aligned; valor, when present, overrides
                        // cant * precio.
                        string renglon =
                            it.cant.ToString("0.##").PadRight(4) + " " +
                            primera + " " +
                            (it.valor ?? it.cant * it.precio).ToString("N2")
                                .PadLeft(esMatricial ? 12 : 9);

                        Escribir(g, renglon, f.Normal, Brushes.Black, x, y);
                        y += esMatricial ? 22 : 18;

                        // Wrapped continuation lines are indented 5 spaces so they start under the
                        // description column.
                        foreach (var l in lineas.Skip(1))
                        {
                            Escribir(g, new string(' ', 5) + l, f.Normal, Brushes.Black, x, y);
                            y += esMatricial ? 22 : 18;
                        }
                    }
                    break;
                }

                // Solo existe en los reportes (formas de pago por venta);
                // en la factura se ignora como cualquier bloque sin datos.
                case "formas_pago" when formasPago is not null:
                {
                    // Description is padded to 18 or 45 characters and the amount right-aligned in
                    // 12 or 15, so a thermal row is 30 wide.
                    int anchoTotal = esMatricial ? 45 : 18;
                    foreach (var fp in formasPago)
                    {
                        Escribir(g,
                            (fp.descripcion ?? "").PadRight(anchoTotal)
                                + fp.total.ToString("N2").PadLeft(esMatricial ? 15 : 12),
                            f.Normal, Brushes.Black, x, y);
                        y += esMatricial ? 22 : 18;
                    }
                    break;
                }

                case "total":
                {
                    string key = b.key ?? "";
                    // A key missing from totales, including a null key, skips the block silently.
                    if (!totales.TryGetValue(key, out var valor)) break;
                    // With no label the key is uppercased, so key "itbis" prints as "ITBIS:
                    // 1,234.50" right-aligned, using the current culture's number format.
                    string etiqueta = string.IsNullOrWhiteSpace(b.label)
                           ? key.ToUpperInvariant()
                           : b.label!;
                    Derecha(g, $"{etiqueta}: {valor:N2}", negrita ? f.Negrita : f.Normal, ancho, x, ref y);
                    break;
                }

                case "footer" when !string.IsNullOrWhiteSpace(b.value):
                    Centrar(g, b.value!, negrita ? f.Negrita : f.Normal, ancho, x, ref y);
                    break;
            }
        }
    }

    /// <summary>
    /// Dibuja el logo centrado, achicado para caber en los límites del medio
    /// (350×150 en matricial, 200×100 en térmica). En térmica el logo se
    /// prepara antes en blanco y negro a la resolución real del dispositivo.
    /// Devuelve el alto ocupado.
    /// </summary>
    private static int DibujarLogo(Graphics g, Image logo, int ancho, int x, int y, bool esMatricial)
    {
        // The logo is only shrunk, never enlarged: the scale factor is capped at 1.0.
        int maxAncho = esMatricial ? 350 : 200;
        int maxAlto = esMatricial ? 150 : 100;
        // Example: a 700×300 logo on thermal gives min(200/700, 100/300) = 0.2857, so it is drawn
        // at 200×86.
        double eLogo = Math.Min(1.0, Math.Min((double)maxAncho / logo.Width, (double)maxAlto / logo.Height));
        int anchoLogo = Math.Max(1, (int)Math.Round(logo.Width * eLogo));
        int altoLogo = Math.Max(1, (int)Math.Round(logo.Height * eLogo));
        // Same centering rule as the QR: the line width is taken as ancho * 8 units, and the
        // offset never goes left of x.
        int xLogo = x + Math.Max(0, (ancho * 8 - anchoLogo) / 2);

        // Matricial: se dibuja directo y el driver hace el tramado.
        if (esMatricial)
        {
            g.DrawImage(logo, xLogo, y, anchoLogo, altoLogo);
            return altoLogo;
        }

        // Térmica: preparar el logo a la resolución real del dispositivo.
        int nuevoW  = Math.Max(1, (int)Math.Round(anchoLogo * Math.Max(1.0, Math.Round(g.DpiX)) / 100.0));
        int nuevoH  = Math.Max(1, (int)Math.Round(altoLogo * Math.Max(1.0, Math.Round(g.DpiY)) / 100.0));

        using var logoIntermedio = LogoTermico(logo, nuevoW, nuevoH);

        // The modes changed below are saved and restored so they do not leak into text drawn after
        // the logo.
        var estado = g.Save();
        try
        {
            // Nearest-neighbor drawing with no smoothing keeps the dithered dots strictly black or
            // white instead of blending them into gray at the edges.
            g.InterpolationMode = InterpolationMode.NearestNeighbor;
            g.SmoothingMode     = SmoothingMode.None;
            g.PixelOffsetMode   = PixelOffsetMode.None;
            g.DrawImage(logoIntermedio,
                new Rectangle(xLogo, y, anchoLogo, altoLogo),
                0, 0, logoIntermedio.Width, logoIntermedio.Height,
                GraphicsUnit.Pixel);
        }
        finally { g.Restore(estado); }

        return altoLogo;
    }

    /// <summary>
    /// Escala el logo a <paramref name="anchoSalida"/>×<paramref name="altoSalida"/>
    /// sobre fondo blanco, ajusta brillo y contraste y lo convierte a negro puro /
    /// blanco puro con tramado por difusión de error (Floyd–Steinberg).
    /// </summary>
    public static Bitmap LogoTermico(Image original, int anchoSalida, int altoSalida,
        double brillo = 10, double contraste = 0.9)
    {
        // Sizes below 1 are raised to 1, so a Bitmap can always be created.
        anchoSalida = Math.Max(1, anchoSalida);
        altoSalida  = Math.Max(1, altoSalida);

        using var imagenTemp = new Bitmap(anchoSalida, altoSalida,
            System.Drawing.Imaging.PixelFormat.Format24bppRgb);

        using (var g = Graphics.FromImage(imagenTemp))
        {
            // A white background turns transparent areas of the source into white, which prints as
            // paper rather than black.
            g.Clear(Color.White);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode     = SmoothingMode.None;
            g.PixelOffsetMode   = PixelOffsetMode.HighQuality;
            g.CompositingMode   = CompositingMode.SourceOver;
            g.DrawImage(original,
                new Rectangle(0, 0, anchoSalida, altoSalida),
                0, 0, original.Width, original.Height,
                GraphicsUnit.Pixel);
        }

        double[,] grises = new double[altoSalida, anchoSalida];
        for (int gy = 0; gy < altoSalida; gy++)
        {
            for (int nx = 0; nx < anchoSalida; nx++)
            {
                Color c = imagenTemp.GetPixel(nx, gy);

                // Luma weights 0.299/0.587/0.114 convert RGB to a single gray level from 0 to 255.
                double valor = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;

                // Contrast scales distance from mid-gray and brightness is added afterwards; with
                // the defaults, gray 100 becomes (100 − 127.5) × 0.9 + 127.5 + 10 = 112.75.
                valor = (valor - 127.5) * contraste + 127.5 + brillo;
                grises[gy, nx] = Math.Clamp(valor, 0, 255);
            }
        }

        var resultado = new Bitmap(anchoSalida, altoSalida,
            System.Drawing.Imaging.PixelFormat.Format24bppRgb);

        try
        {
            for (int gy = 0; gy < altoSalida; gy++)
            {
                for (int gx = 0; gx < anchoSalida; gx++)
                {
                    double valor = grises[gy, gx];
                    // Threshold at 128: the 112.75 example prints black and leaves an error of
                    // 112.75 to spread to unvisited neighbors.
                    double quantizado = valor < 128 ? 0 : 255;
                    double error = valor - quantizado;

                    Color colorActual = quantizado == 0 ? Color.Black : Color.White;
                    resultado.SetPixel(gx, gy, colorActual);

                    // repartir
                    if (gx + 1 < anchoSalida) grises[gy, gx + 1] += error * 7 / 16;

                    if (gy + 1 < altoSalida)
                    {
                        if (gx > 0) grises[gy + 1, gx - 1] += error * 3 / 16;
                        grises[gy + 1, gx] += error * 5 / 16;
                        if (gx + 1 < anchoSalida) grises[gy + 1, gx + 1] += error * 1 / 16;
                    }
                }
            }

            // The caller owns the returned bitmap and must dispose it; DibujarLogo does so through
            // using.
            return resultado;
        }
        catch
        {
            // On failure the half-filled bitmap is disposed before the exception propagates, so no
            // GDI handle is left behind.
            resultado.Dispose();
            throw;
        }
    }

    private static void Centrar(Graphics g, string texto, Font fuente, int ancho, int x, ref int y)
    {
        // Centering uses leading spaces and relies on the monospace fonts: "Fecha Firma:" (12
        // characters) in a 32-wide line gets 10 spaces. Text longer than ancho is cut first.
        string t = texto.Length > ancho ? texto[..ancho] : texto;
        Escribir(g, new string(' ', Math.Max(0, (ancho - t.Length) / 2)) + t, fuente, Brushes.Black, x, y);
        y += fuente.Height + 2;
    }

    private static void Derecha(Graphics g, string texto, Font fuente, int ancho, int x, ref int y)
    {
        // Text longer than ancho is not cut here and extends past the right edge.
        Escribir(g, texto.PadLeft(ancho), fuente, Brushes.Black, x, y);
        y += fuente.Height + 2;
    }

    private static IEnumerable<string> PartirTexto(string t, int ancho)
    {
        // '\n' literal → espacio.
        string resto = t.Replace("\r", "").Replace('\n', ' ').Trim();
        // The result is lazy and always yields at least one string, the empty string for empty
        // input.
        while (resto.Length > ancho)
        {
            // Breaks at the last space at or before index ancho; if there is none, the word is cut
            // hard at ancho. With width 17, "TORNILLO GALVANIZADO 3/4" splits into "TORNILLO" and
            // "GALVANIZADO 3/4".
            int corte = resto.LastIndexOf(' ', ancho);
            if (corte <= 0) corte = ancho;
            yield return resto[..corte].TrimEnd();
            resto = resto[corte..].TrimStart();
        }
        yield return resto;
    }
}
