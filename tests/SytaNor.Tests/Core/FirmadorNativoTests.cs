/*
 * Checks FirmadorNativo, the in-process e-CF signer. Solicitud builds a request from CalculoVenta
 * totals and a DocumentoEcf document. Cargado loads a test PKCS#12 into a signer whose clock is
 * fixed. The tests check the XML layout, XMLDSig validity, the security code and QR URL by type,
 * amount and environment, and the error codes.
 */
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using SytaNor.Core.Firma;
using SytaNor.Core.Ventas;

namespace SytaNor.Tests.Core;

public class FirmadorNativoTests
{
    /// <summary>
    /// Fixing the clock makes the signing time and the expiry check deterministic.
    /// </summary>
    sealed class Reloj(DateTimeOffset ahora) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => ahora;
    }

    // 14:00 UTC = 10:00 en Santo Domingo.
    static readonly DateTimeOffset Ahora = new(2026, 3, 15, 14, 0, 0, TimeSpan.Zero);

    /// <summary>Venta de <paramref name="cantidad"/> × 100 al 18 % armada por DocumentoEcf, como la firma la caja.</summary>
    internal static SolicitudFirma Solicitud(string encf, decimal cantidad = 2, string ambiente = "TEST")
    {
        // Two units of 100 at 18 % total 236.00. The name contains <, > and & to test escaping and
        // upper-casing.
        var totales = CalculoVenta.Calcular([new LineaCarrito(1, "Café <molido> & más", 100m, cantidad, 0m, 18m)]);
        var tipo = DocumentoEcf.TipoDe(encf);
        // E32 documents carry no sequence expiry. All other types use a fixed date.
        var vence = tipo == 32 ? "" : "2027-12-31";
        var doc = DocumentoEcf.Construir(new DatosEcf(encf, new DateOnly(2026, 3, 15), "131000002", "Empresa SRL",
            "Calle 1", "101010632", "Cliente SRL", totales, false, vence));
        return new SolicitudFirma(tipo, encf, "131000002", "EMPRESA SRL", ambiente, vence, doc);
    }

    static async Task<FirmadorNativo> Cargado(DateTimeOffset? ahora = null)
    {
        var f = new FirmadorNativo(new Reloj(ahora ?? Ahora));
        // The certificate expires 2027-06-01, after Ahora. The expiry test sets its clock to
        // exactly that instant.
        await f.CargarAsync(Convert.ToBase64String(CertificadoPrueba.P12(new DateTime(2027, 6, 1, 0, 0, 0, DateTimeKind.Utc))), CertificadoPrueba.Clave);
        return f;
    }

    [Fact]
    public async Task FirmaElECFConFirmaCodigoYQr()
    {
        using var f = await Cargado();
        var s = Solicitud("E310000000001");
        s.Documento["ECF"]!["Encabezado"]!["Emisor"]!["DireccionEmisor"] = " ";   // hoja vacía: <DireccionEmisor/>
        var r = await f.FirmarAsync(s);

        // No whitespace separates elements. Dates are written dd-MM-yyyy, the signing time is
        // local, and the Signature element follows FechaHoraFirma directly.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?><ECF><Encabezado>", r.Xml);
        Assert.Contains("<FechaVencimientoSecuencia>31-12-2027</FechaVencimientoSecuencia>", r.Xml);
        Assert.Contains("<NombreItem>CAFÉ &lt;MOLIDO&gt; &amp; MÁS</NombreItem>", r.Xml);
        Assert.Contains("<DireccionEmisor/>", r.Xml);
        Assert.Contains("<FechaHoraFirma>15-03-2026 10:00:00</FechaHoraFirma><Signature xmlns=", r.Xml);
        Assert.EndsWith("</Signature></ECF>", r.Xml);

        // Whitespace is preserved so the document is verified exactly as signed. Passing true to
        // CheckSignature checks only the signature, not the self-signed chain.
        var xml = new XmlDocument { PreserveWhitespace = true };
        xml.LoadXml(r.Xml);
        var firma = (XmlElement)xml.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0];
        var valor = firma["SignatureValue"]!.InnerText;
        var cert = new X509Certificate2(Convert.FromBase64String(firma.GetElementsByTagName("X509Certificate")[0].InnerText));
        var sx = new SignedXml(xml);
        sx.LoadXml(firma);
        Assert.True(sx.CheckSignature(cert, true));

        // The security code is the first six characters of SignatureValue.
        Assert.Equal((valor.Substring(0, 6), "15-03-2026 10:00:00", false, "236.00"),
            (r.CodigoSeguridad, r.FechaHoraFirma, r.EsResumen, r.MontoTotal));
        // A TEST document uses the testecf path. The signing time is URL-encoded, and the escaped
        // security code comes last.
        Assert.Equal("https://ecf.dgii.gov.do/testecf/consultatimbre?rncemisor=131000002&RncComprador=101010632" +
            "&encf=E310000000001&fechaemision=15-03-2026&montototal=236.00&fechafirma=15-03-2026%2010%3A00%3A00" +
            "&codigoseguridad=" + Uri.EscapeDataString(r.CodigoSeguridad), r.UrlQr);
    }

    /// <summary>
    /// An E32 under 250,000 uses the summary QR on the fc host, for example 236. Multiplying 2,200
    /// × 100 × 1.18 gives 259,600, which uses the regular QR. E45 is never a summary.
    /// </summary>
    [Theory]
    [InlineData("E320000000001", 2, "CERT", "https://fc.dgii.gov.do/certecf/consultatimbrefc?rncemisor=131000002&encf=E320000000001&montototal=236&", true)]
    [InlineData("E320000000001", 2200, "PROD", "https://ecf.dgii.gov.do/ecf/consultatimbre?rncemisor=131000002&RncComprador=101010632&encf=E320000000001&", false)]
    [InlineData("E450000000001", 2, "TEST", "https://ecf.dgii.gov.do/testecf/consultatimbre?", false)]
    public async Task ElConsumoMenorDe250MilVaAlQrDeResumen(string encf, decimal cantidad, string ambiente, string qr, bool resumen)
    {
        using var f = await Cargado();
        var r = await f.FirmarAsync(Solicitud(encf, cantidad, ambiente));
        Assert.StartsWith(qr, r.UrlQr);
        Assert.Equal(resumen, r.EsResumen);
        // El E32 no lleva vencimiento de secuencia.
        Assert.Equal(encf.StartsWith("E32"), !r.Xml.Contains("FechaVencimientoSecuencia"));
    }

    [Fact]
    public async Task ErroresDelFirmador()
    {
        async Task<string> Codigo(Func<Task> f) => (await Assert.ThrowsAsync<FirmadorException>(f)).Codigo;
        using var f = new FirmadorNativo(new Reloj(Ahora));
        // Signing before any load fails with NO_CERTIFICATE. A wrong password or non-base64 input
        // fails with INVALID_CERTIFICATE and leaves nothing loaded.
        Assert.Equal("NO_CERTIFICATE", await Codigo(() => f.FirmarAsync(Solicitud("E310000000001"))));
        var p12 = Convert.ToBase64String(CertificadoPrueba.P12(new DateTime(2027, 6, 1, 0, 0, 0, DateTimeKind.Utc)));
        Assert.Equal("INVALID_CERTIFICATE", await Codigo(() => f.CargarAsync(p12, "otra")));
        Assert.Equal("INVALID_CERTIFICATE", await Codigo(() => f.CargarAsync("no es base64", CertificadoPrueba.Clave)));
        Assert.False(f.CertificadoCargado);

        using var g = await Cargado();
        // An unknown environment is a request error. A document missing MontoTotal is a document
        // error.
        Assert.Equal("INVALID_REQUEST", await Codigo(() => g.FirmarAsync(Solicitud("E310000000001", ambiente: "DEV"))));
        var s = Solicitud("E310000000001");
        s.Documento["ECF"]!["Encabezado"]!["Totales"]!.AsObject().Remove("MontoTotal");
        Assert.Equal("INVALID_DOCUMENT", await Codigo(() => g.FirmarAsync(s)));

        // A clock equal to the certificate's NotAfter already counts as expired.
        using var vencido = await Cargado(new DateTimeOffset(2027, 6, 1, 0, 0, 0, TimeSpan.Zero));
        Assert.Equal("CERTIFICATE_EXPIRED", await Codigo(() => vencido.FirmarAsync(Solicitud("E310000000001"))));
    }
}
