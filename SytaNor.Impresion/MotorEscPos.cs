/*
 * Builds ESC/POS byte streams for thermal printers: invoices, X/Z reports and a test page. Each
 * public entry point creates an Escritor, which starts with reset, code page and intensity
 * commands, then appends content and ends with Terminar, which adds a feed and an optional cut.
 * Invoices, and reports that have a layout, go through Bloques, which reads each LayoutBlock by
 * its type string and draws on a totals dictionary, the invoice and an optional payment list. Text
 * becomes bytes through Codificar: printable ASCII is copied as is, other characters go through
 * the cp850 table when that page is chosen, and the rest are reduced to ASCII by SinAcento.
 */
using System.Globalization;
using System.Text;

namespace SytaNor.Impresion;

/// <summary>
/// Render ESC/POS de facturas, reportes y pruebas.
/// </summary>
public static class MotorEscPos
{
    /// <summary>
    /// Amounts are formatted with the invariant culture so the machine locale does not change them;
    /// for example 1234.5 with "N2" prints "1,234.50".
    /// </summary>
    private static readonly CultureInfo Invariante = CultureInfo.InvariantCulture;

    /// <summary>
    /// Tabla cp850 para los caracteres fuera de ASCII.
    /// </summary>
    private static readonly Dictionary<char, byte> Pc850 = new()
    {
        ['Ç'] = 0x80, ['ü'] = 0x81, ['é'] = 0x82, ['â'] = 0x83,
        ['ä'] = 0x84, ['à'] = 0x85, ['ç'] = 0x87, ['ê'] = 0x88,
        ['ë'] = 0x89, ['è'] = 0x8A, ['ï'] = 0x8B, ['î'] = 0x8C,
        ['ì'] = 0x8D, ['Ä'] = 0x8E, ['É'] = 0x90, ['ô'] = 0x93,
        ['ö'] = 0x94, ['ò'] = 0x95, ['û'] = 0x96, ['ù'] = 0x97,
        ['Ö'] = 0x99, ['Ü'] = 0x9A, ['£'] = 0x9C, ['á'] = 0xA0,
        ['í'] = 0xA1, ['ó'] = 0xA2, ['ú'] = 0xA3, ['ñ'] = 0xA4,
        ['Ñ'] = 0xA5, ['ª'] = 0xA6, ['º'] = 0xA7, ['¿'] = 0xA8,
        ['¡'] = 0xAD, ['Á'] = 0xB5, ['Â'] = 0xB6, ['À'] = 0xB7,
        ['©'] = 0xB8, ['Ê'] = 0xD2, ['Ë'] = 0xD3, ['È'] = 0xD4,
        ['Í'] = 0xD6, ['Î'] = 0xD7, ['Ï'] = 0xD8, ['Ó'] = 0xE0,
        ['Ô'] = 0xE2, ['Ò'] = 0xE3, ['Ú'] = 0xE9, ['Û'] = 0xEA,
        ['Ù'] = 0xEB, ['°'] = 0xF8, ['·'] = 0xFA,
    };

    /// <summary>Factura (con o sin layout).</summary>
    public static byte[] Factura(FacturaFiscal f, OpcionesEscPos o, Func<string, byte[]?>? logo = null,
        Func<string, byte[]?>? qrImagen = null)
    {
        var e = new Escritor(o);
        // Only these three keys exist, so a "total" block with any other key prints nothing.
        var totales = new Dictionary<string, decimal> { ["subtotal"] = f.subtotal, ["itbis"] = f.itbis, ["total"] = f.total };
        // A null or empty layout falls back to the default block list.
        var bloques = f.layout is { Count: > 0 } ? f.layout! : LayoutPorDefecto(f);
        // No payment list is passed, so a formas_pago block prints nothing on an invoice.
        Bloques(e, bloques, totales, null, f, logo, qrImagen);
        return e.Terminar();
    }

    /// <summary>Reporte X/Z. Con layout usa los bloques; si no, ruta legacy.</summary>
    public static byte[] Reporte(ReporteGeneral r, OpcionesEscPos o, Func<string, byte[]?>? logo = null)
    {
        var e = new Escritor(o);
        // Without a layout, a report prints only the centered title.
        if (r.layout is { Count: > 0 })
        {
            var totales = new Dictionary<string, decimal> { ["subtotal"] = r.subtotal, ["itbis"] = r.itbis, ["total"] = r.total };
            // No QR raster callback is passed, so a non-native QR block on a report can only print
            // the placeholder text.
            Bloques(e, r.layout!, totales, r.formas_pago, new FacturaFiscal { subtotal = r.subtotal, itbis = r.itbis, total = r.total }, logo, null);
        }
        else
        {
            e.Centrado("REPORTE FISCAL", negrita: true, doble: true);
        }
        return e.Terminar();
    }

    /// <summary>Impresión de prueba.</summary>
    public static byte[] Prueba(string titulo, string detalle, OpcionesEscPos o)
    {
        var e = new Escritor(o);
        e.Centrado(titulo, negrita: true, doble: true);
        e.Linea("K-POS");
        e.Linea(detalle);
        // The timestamp comes from the local clock at the time of rendering.
        e.Linea("Fecha: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", Invariante));
        e.Linea(new string('-', o.Columnas));
        // Exercises the code page. With Cp850 the accented letters go through the table; otherwise
        // they print as unaccented letters.
        e.Linea("Acentos: áéíóú ÁÉÍÓÚ ñ Ñ ü ¿? ¡!");
        e.Centrado("IMPRESION CORRECTA", negrita: true, doble: false);
        return e.Terminar();
    }

    /// <summary>
    /// The default invoice is a header with the company name or a fallback title, a divider, the
    /// NCF, the items, the total and the QR block.
    /// </summary>
    private static List<LayoutBlock> LayoutPorDefecto(FacturaFiscal f) =>
    [
        new LayoutBlock { type = "header", value = f.empresa ?? "DOCUMENTO FISCAL" },
        new LayoutBlock { type = "divider", value = "-" },
        new LayoutBlock { type = "field", label = "NCF", value = f.ncf, bold = true },
        new LayoutBlock { type = "items_table" },
        new LayoutBlock { type = "total", label = "TOTAL", key = "total", bold = true },
        new LayoutBlock { type = "qr_ecf" },
    ];

    /// <summary>Render por bloques.</summary>
    private static void Bloques(Escritor e, List<LayoutBlock> bloques, Dictionary<string, decimal> totales,
        List<ReporteFormaPago>? formasPago, FacturaFiscal? f, Func<string, byte[]?>? logo, Func<string, byte[]?>? qrImagen)
    {
        // The column count drives every width below; under 42 columns, narrower price and amount
        // widths are used.
        var ancho = e.Columnas;
        foreach (var b in bloques)
        {
            switch (b.type)
            {
                case "logo":
                    if (!string.IsNullOrWhiteSpace(b.value))
                    {
                        // The logo callback turns the block value into raster bytes. If there is
                        // no callback or it returns an empty result, the block is skipped.
                        var img = logo?.Invoke(b.value!);
                        if (img is { Length: > 0 }) e.Imagen(img);
                    }
                    break;
                case "qr_ecf":
                    // The QR is printed only when the NCF starts with 'E' and the QR URL is not
                    // blank.
                    if (f is { ncf: { } ncf, qr_url: { } url } && ncf.StartsWith('E') && !string.IsNullOrWhiteSpace(url))
                    {
                        e.Avanzar(1);
                        // QR de la factura. Si la impresora lo soporta se emite el
                        // QR nativo via ESC/POS GS ( k; si no, se rasteriza (fallback).
                        if (e.Opciones.QrNativo)
                            e.Qr(url, ancho < 42 ? 4 : 6);
                        else
                        {
                            // If there is no raster callback or it returns empty bytes, a
                            // placeholder text is printed instead of the QR.
                            var ras = qrImagen?.Invoke(url);
                            if (ras is { Length: > 0 }) e.Imagen(ras);
                            else e.Centrado("[QR no disponible]", false, false);
                        }
                        if (!string.IsNullOrWhiteSpace(f.codigo_seguridad))
                        {
                            e.Centrado("Código de Seguridad:", true, false);
                            e.Centrado(f.codigo_seguridad!, false, false);
                        }
                        if (!string.IsNullOrWhiteSpace(f.fecha_firma))
                        {
                            e.Centrado("Fecha Firma:", true, false);
                            e.Centrado(f.fecha_firma!, false, false);
                        }
                        e.Avanzar(1);
                    }
                    break;
                case "header":
                    // Headers are always bold and double size, so Centrado wraps them at half the
                    // column count.
                    if (!string.IsNullOrWhiteSpace(b.value)) e.Centrado(b.value!, negrita: true, doble: true);
                    break;
                case "subheader":
                case "footer":
                    if (!string.IsNullOrWhiteSpace(b.value)) e.Centrado(b.value!, negrita: b.bold, doble: false);
                    break;
                case "divider":
                {
                    // The separator is the first character of value, else the first of char, else
                    // '-'; for example, value "=*" draws a full line of '='.
                    var sep = string.IsNullOrWhiteSpace(b.value)
                        ? (string.IsNullOrWhiteSpace(b.@char) ? '-' : b.@char![0])
                        : b.value![0];
                    // A space separator becomes a one-line paper feed instead of a line of spaces.
                    if (sep == ' ') { e.Avanzar(1); break; }
                    e.Linea(new string(sep, ancho));
                    break;
                }
                case "field":
                    if (string.IsNullOrWhiteSpace(b.value)) break;
                    // Trailing colons are stripped before ": " is added, so both "NCF:" and "NCF"
                    // print as "NCF: value".
                    var etiqueta = string.IsNullOrWhiteSpace(b.label) ? "" : b.label!.TrimEnd(':') + ": ";
                    e.Parrafo(etiqueta + b.value, b.bold);
                    break;
                case "text":
                    if (!string.IsNullOrWhiteSpace(b.value)) e.Parrafo(b.value!, b.bold);
                    break;
                case "items_table":
                    if (f?.detalles is not { } detalles) break;
                    var precioW = ancho < 42 ? 9 : 12;
                    // A row is a 4-character quantity, a space, the description, a space and the
                    // amount. At 32 columns this gives precioW 9 and descrW 17; at 48 it gives 12
                    // and 30.
                    var descrW = ancho - 4 - 1 - 1 - precioW;
                    foreach (var it in f.detalles!)
                    {
                        // Long descriptions wrap at descrW. The extra lines are indented 5 spaces
                        // so they line up under the description column.
                        var lineas = Escritor.Partir(it.desc ?? "", descrW).ToList();
                        if (lineas.Count == 0) lineas.Add("");
                        // A quantity is formatted with "0.##", so 2.5 prints "2.5 ". PadRight does
                        // not truncate, so a quantity longer than 4 characters pushes the row past
                        // the column width.
                        e.Linea(it.cant.ToString("0.##", Invariante).PadRight(4) + " " +
                                lineas[0].PadRight(descrW) + " " +
                                (it.valor ?? it.cant * it.precio).ToString("N2", Invariante).PadLeft(precioW));
                        foreach (var r in lineas.Skip(1)) e.Linea(new string(' ', 5) + r);
                    }
                    break;
                case "formas_pago":
                    if (formasPago is null) break;
                    var fpW = ancho < 42 ? 12 : 15;
                    foreach (var fp in formasPago)
                    {
                        var etiq = fp.descripcion ?? "";
                        // Descriptions are cut or padded to fill the space left of the amount; at
                        // 48 columns fpW is 15 and maxE is 33.
                        var maxE = ancho - fpW;
                        e.Linea((etiq.Length > maxE ? etiq[..maxE] : etiq.PadRight(maxE)) +
                                fp.total.ToString("N2", Invariante).PadLeft(fpW));
                    }
                    break;
                case "total":
                {
                    var clave = b.key ?? "";
                    // A missing key prints nothing, including the empty key used when the block
                    // has none.
                    if (totales.TryGetValue(clave, out var v))
                    {
                        // Without a label, the key in upper case is used, so "itbis" prints as
                        // "ITBIS: 18.00", right-aligned.
                        var etq = string.IsNullOrWhiteSpace(b.label) ? clave.ToUpperInvariant() : b.label!;
                        e.Derecha(etq + ": " + v.ToString("N2", Invariante), b.bold);
                    }
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Codifica texto a bytes ESC/POS (cp850 + fallback ASCII NFD).
    /// </summary>
    public static byte[] Codificar(string t, CodigoPagina p)
    {
        var o = new List<byte>(t.Length);
        foreach (var ch in t)
        {
            // Printable ASCII from 0x20 to 0x7E is copied as one byte. Control characters such as
            // tab go to the fallback.
            if (ch >= ' ' && ch < 127) { o.Add((byte)ch); continue; }
            // The table is used only for the Cp850 page; for any other page, accented letters take
            // the fallback.
            if (p == CodigoPagina.Cp850 && Pc850.TryGetValue(ch, out var b)) { o.Add(b); continue; }
            // The fallback can add several bytes; for example '€' becomes "EUR".
            o.AddRange(SinAcento(ch));
        }
        return o.ToArray();
    }

    private static byte[] SinAcento(char c)
    {
        // NFD splits 'é' into 'e' plus a combining accent. Keeping only printable ASCII leaves
        // "e".
        var nfd = c.ToString().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var x in nfd)
            if (x >= ' ' && x < 127) sb.Append(x);
        // When nothing printable is left, a fixed substitute is used, and '?' covers anything not
        // listed.
        if (sb.Length == 0)                       // no descomponible (¿ ¡ …)
            sb.Append(c switch
            {
                '¿' => "?", '¡' => "!", '€' => "EUR", '·' => "-", '\t' => " ",
                '–' or '—' => "-", '“' or '”' => "\"", '‘' or '’' => "'", _ => "?",
            });
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>Escritor de bytes ESC/POS con buffer interno.</summary>
    private sealed class Escritor
    {
        /// <summary>
        /// Every command and text byte is collected here in call order, and Terminar returns a copy
        /// as an array.
        /// </summary>
        private readonly List<byte> _b = [];
        public OpcionesEscPos Opciones { get; }
        public int Columnas => Opciones.Columnas;

        public Escritor(OpcionesEscPos o)
        {
            Opciones = o;
            _b.AddRange([0x1B, 0x40]);                       // ESC @ reset
            if (o.Pagina == CodigoPagina.Cp850)
                _b.AddRange([0x1B, 0x74, 0x02]);             // ESC t 2 → PC850
            // With any non-normal intensity, bold is switched on from the start. Negrita then
            // keeps it on even when asked to turn it off.
            if (o.Intensidad != Intensidad.Normal) Negrita(true);
            // Only MuyOscura also enables double-strike (ESC G 1).
            if (o.Intensidad == Intensidad.MuyOscura) _b.AddRange([0x1B, 0x47, 0x01]);
        }

        public void Linea(string t)
        {
            Texto(t);
            _b.Add(0x0A);
        }

        /// <summary>Texto largo con word-wrap (notas de venta).</summary>
        public void Parrafo(string t, bool negrita = false)
        {
            if (negrita) Negrita(true);
            foreach (var l in Partir(t, Columnas))
                Linea(l);
            if (negrita) Negrita(false);
        }

        public void Centrado(string t, bool negrita = false, bool doble = false)
        {
            // Double width halves the wrapping width, so 48 columns wrap at 24 characters.
            var ancho = doble ? Columnas / 2 : Columnas;
            _b.AddRange([0x1B, 0x61, 0x01]);                 // ESC a 1 center
            if (negrita) Negrita(true);
            if (doble) _b.AddRange([0x1D, 0x21, 0x11]);      // GS ! 0x11 double W+H
            foreach (var l in Partir(t, ancho))
                Linea(l);
            if (doble) _b.AddRange([0x1D, 0x21, 0x00]);      // GS ! 0x00 normal
            if (negrita) Negrita(false);
            // Left alignment is restored so that later lines are not centered.
            _b.AddRange([0x1B, 0x61, 0x00]);                 // ESC a 0 left
        }

        public void Derecha(string t, bool negrita = false)
        {
            if (negrita) Negrita(true);
            // Right alignment is done by left-padding to the column count. Text at or over that
            // width is printed unpadded.
            Linea(t.Length >= Columnas ? t : t.PadLeft(Columnas));
            if (negrita) Negrita(false);
        }

        /// <summary>
        /// N is cast to byte, so a count above 255 wraps around.
        /// </summary>
        public void Avanzar(int lineas) => _b.AddRange([0x1B, 0x64, (byte)lineas]);   // ESC d N

        public void Negrita(bool si) =>
            _b.AddRange([0x1B, 0x45, (byte)((si || Opciones.Intensidad != Intensidad.Normal) ? 1 : 0)]);

        /// <summary>
        /// QR nativo GS ( k: modelo 2, tamaño de módulo, corrección de errores M,
        /// almacenar datos e imprimir.
        /// </summary>
        public void Qr(string datos, int modulo)
        {
            // ASCII encoding turns any non-ASCII character in the URL into '?'.
            var d = Encoding.ASCII.GetBytes(datos);
            _b.AddRange([0x1B, 0x61, 0x01]);                          // centrar
            _b.AddRange([0x1D, 0x28, 0x6B, 0x04, 0x00, 0x31, 0x41, 0x32, 0x00]); // modelo 2
            // This sets the module size chosen by the caller: 4 under 42 columns, otherwise 6.
            _b.AddRange([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x43, (byte)modulo]);
            // This sets error correction to level M.
            _b.AddRange([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x45, 0x31]);
            // pL counts the data plus the three bytes 0x31 0x50 0x30, split into low and high
            // bytes; for example, a 60-byte URL gives 63, sent as 0x3F 0x00.
            var pL = d.Length + 3; _b.AddRange([0x1D, 0x28, 0x6B, (byte)(pL % 256), (byte)(pL / 256), 0x31, 0x50, 0x30]);
            _b.AddRange(d);
            // This prints the stored symbol; the line feed after it closes the QR line.
            _b.AddRange([0x1D, 0x28, 0x6B, 0x03, 0x00, 0x31, 0x51, 0x30]);
            _b.Add(0x0A);
            _b.AddRange([0x1B, 0x61, 0x00]);                          // izquierda
        }

        /// <summary>Imagen raster ya codificada, centrada.</summary>
        public void Imagen(byte[] raster)
        {
            _b.AddRange([0x1B, 0x61, 0x01]);                          // centrar
            // The raster must already contain its own image commands, because it is appended
            // unchanged.
            _b.AddRange(raster);
            _b.Add(0x0A);
            _b.AddRange([0x1B, 0x61, 0x00]);
        }

        public byte[] Terminar()
        {
            // The final feed uses the configured line count, and a cut follows only if cutting is
            // enabled.
            Avanzar(Opciones.LineasAlFinal);
            if (Opciones.Cortar) _b.AddRange([0x1D, 0x56, 0x42, 0x00]);
            return _b.ToArray();
        }

        private void Texto(string t) => _b.AddRange(Codificar(t, Opciones.Pagina));

        /// <summary>Word-wrap con corte duro.</summary>
        public static IEnumerable<string> Partir(string t, int ancho)
        {
            // A non-positive width returns the text unsplit.
            if (ancho <= 0) { yield return t; yield break; }
            // Carriage returns are removed so that CRLF and LF split the same way.
            foreach (var linea in t.Replace("\r", "").Split('\n'))
            {
                var resto = linea;
                if (resto.Length == 0) { yield return ""; continue; }
                while (resto.Length > ancho)
                {
                    // The line breaks at the last space at or before the width. For "hola mundo
                    // grande" at width 10, the space at index 10 gives "hola mundo", then
                    // "grande".
                    var c = resto.LastIndexOf(' ', ancho);
                    // With no usable space, or only a leading one, the line is hard-cut at the
                    // width.
                    if (c <= 0) c = ancho;
                    yield return resto[..c].TrimEnd();
                    resto = resto[c..].TrimStart();
                }
                yield return resto;
            }
        }
    }
}
