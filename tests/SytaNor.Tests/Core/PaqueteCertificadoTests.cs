/*
 * Checks PaqueteCertificado.Abrir. It unwraps a package sealed by CertificadoPrueba with a
 * caller-supplied RSA unwrap function, checks the AES-GCM tag against the AAD and reads the JSON
 * into certificate data. Dispose zeroes the PKCS#12 bytes.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using SytaNor.Core.Seguridad;

namespace SytaNor.Tests.Core;

public class PaqueteCertificadoTests
{
    /// <summary>
    /// Used as opaque text. Any change to these exact bytes must fail the tag.
    /// </summary>
    const string Aad = "-----BEGIN PUBLIC KEY-----\nMIIB...\n-----END PUBLIC KEY-----\n";
    static readonly byte[] P12 = [1, 2, 3, 4, 5];

    /// <summary>
    /// Carries every field Abrir reads. The rnc value can be set to null to test a missing field.
    /// </summary>
    static string Contenido(string? rnc = "131000002") => new JsonObject
    {
        ["rnc"] = rnc, ["certificateId"] = "cert-1", ["serialNumber"] = "5a17",
        ["validTo"] = "2027-01-01T00:00:00Z", ["p12"] = Convert.ToBase64String(P12), ["passphrase"] = "secreta",
    }.ToJsonString();

    [Fact]
    public void AbreElPaqueteSelladoParaLaCaja()
    {
        var c = PaqueteCertificado.Abrir(CertificadoPrueba.Sellar(Contenido(), Aad), Aad, CertificadoPrueba.DescifrarConCaja);
        Assert.Equal(("131000002", "cert-1", "5a17", "secreta"), (c.Rnc, c.CertificateId, c.SerialNumber, c.Passphrase));
        Assert.Equal(new DateTimeOffset(2027, 1, 1, 0, 0, 0, TimeSpan.Zero), c.ValidTo);
        Assert.Equal(P12, c.P12);
        c.Dispose();
        Assert.All(c.P12, b => Assert.Equal(0, b));   // el .p12 no queda en memoria
    }

    [Theory]
    [InlineData("aad")]        // otra llave de caja (PEM distinto)
    [InlineData("tag")]
    [InlineData("alg")]
    [InlineData("cek")]        // llave de contenido que no es AES-256
    [InlineData("rnc")]        // campo nulo
    public void RechazaPaquetesAlterados(string falla)
    {
        // Each case alters one thing: a flipped tag bit, a different algorithm name, a 16-byte
        // content key, a null rnc, or changed AAD. Every one must raise a CryptographicException
        // or a subclass.
        var s = CertificadoPrueba.Sellar(Contenido(falla == "rnc" ? null : "131000002"), Aad, falla == "cek" ? 16 : 32);
        var tag = Convert.FromBase64String(s.Tag);
        tag[0] ^= 1;
        s = falla switch
        {
            "tag" => s with { Tag = Convert.ToBase64String(tag) },
            "alg" => s with { Alg = "RSA-OAEP+A128GCM" },
            _ => s,
        };
        Assert.ThrowsAny<CryptographicException>(() =>
            PaqueteCertificado.Abrir(s, falla == "aad" ? Aad.Replace("MIIB", "MIIC") : Aad, CertificadoPrueba.DescifrarConCaja));
    }
}
