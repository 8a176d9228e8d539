using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;

namespace SytaNor.Core.Firma;

/// <summary>
/// Lector PKCS#12 que no depende del almacén de llaves del sistema (BouncyCastle): el respaldo de
/// <see cref="FirmadorNativo"/> cuando el lector del SO rechaza el archivo.
/// </summary>
internal static class Pkcs12Portable
{
    public sealed record Contenido(X509Certificate2 Certificado, RSA Llave);

    /// <summary>Lanza si el archivo está corrupto, la clave es incorrecta o no trae llave RSA con certificado.</summary>
    public static Contenido Leer(byte[] p12, string pass)
    {
        var almacen = new Pkcs12StoreBuilder().Build();
        using (var ms = new MemoryStream(p12))
            almacen.Load(ms, pass.ToCharArray());
        foreach (string alias in almacen.Aliases)
        {
            if (!almacen.IsKeyEntry(alias)
                || almacen.GetKey(alias).Key is not RsaPrivateCrtKeyParameters llave) continue;
            var cadena = almacen.GetCertificateChain(alias);
            var cert = cadena is { Length: > 0 } ? cadena[0].Certificate : almacen.GetCertificate(alias)?.Certificate;
            if (cert is null) continue;
            return new Contenido(new X509Certificate2(cert.GetEncoded()),
                DotNetUtilities.ToRSA(llave, new CspParameters { Flags = CspProviderFlags.CreateEphemeralKey }));
        }
        throw new CryptographicException("El .p12 no contiene llave privada y certificado");
    }
}
