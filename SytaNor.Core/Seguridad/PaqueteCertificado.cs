using System.Text;
using System.Formats.Asn1;
using System.Security.Cryptography;
using SytaNor.Core.Api;

namespace SytaNor.Core.Seguridad;

/// <summary>
/// Contenido en claro del paquete de certificado. Lleva la llave privada del
/// cliente: vive solo en memoria y se borra al cerrarlo.
/// </summary>
public sealed class ContenidoCertificado : IDisposable
{
    public required string Rnc { get; init; }
    public required string CertificateId { get; init; }
    public required string SerialNumber { get; init; }
    public required DateTimeOffset ValidTo { get; init; }
    public required byte[] P12 { get; init; }
    public required string Passphrase { get; init; }

    public string P12Base64 => Convert.ToBase64String(P12);

    public void Dispose() => CryptographicOperations.ZeroMemory(P12);
}

/// <summary>
/// Abre el paquete RSA-OAEP-256 + A256GCM emitido por el servidor.
/// El <c>aad</c> es el PEM de la llave pública de la caja, tal cual lo envió
/// la caja: si no coincide, la etiqueta GCM no valida y el paquete no abre,
/// por eso una llave rotada invalida el certificado guardado.
/// </summary>
public static class PaqueteCertificado
{
    public const string Algoritmo = "RSA-OAEP-256+A256GCM";

    /// <param name="descifrarConLlaveCaja">
    /// RSA-OAEP-SHA256 de la llave privada de la caja (<see cref="SytaNor.Core.Abstracciones.ILlaveCaja.Descifrar"/>).
    /// </param>
    public static ContenidoCertificado Abrir(Sellado sellado, string aad,
        Func<byte[], byte[]> descifrarConLlaveCaja)
    {
        // An unknown algorithm is rejected before any decryption is attempted.
        if (sellado.Alg != Algoritmo)
            throw new CryptographicException("Algoritmo de paquete no soportado: " + sellado.Alg);

        var claveWrap = descifrarConLlaveCaja(Convert.FromBase64String(sellado.WrappedKey));
        var cifrado   = Convert.FromBase64String(sellado.Ciphertext);
        // GCM adds no padding, so the plaintext is exactly as long as the ciphertext.
        var claro     = new byte[cifrado.Length];
        try
        {
            // AES-256 needs exactly 32 bytes. The check sits inside try so a wrong-length key is
            // still wiped.
            if (claveWrap.Length != 32)
                throw new CryptographicException("Llave de contenido inválida.");
            using var gcm = new AesGcm(claveWrap, 16);
            // A mismatched IV, tag or aad makes Decrypt throw, and no content is returned.
            gcm.Decrypt(Convert.FromBase64String(sellado.Iv), cifrado,
                Convert.FromBase64String(sellado.Tag), claro,
                System.Text.Encoding.UTF8.GetBytes(aad));

            using var doc = System.Text.Json.JsonDocument.Parse(claro);
            var raiz = doc.RootElement;
            // A null value throws CryptographicException; GetProperty throws on a missing field.
            // validTo is parsed with invariant culture.
            string Texto(string n) => raiz.GetProperty(n).GetString()
                ?? throw new CryptographicException("Paquete sin '" + n + "'.");

            return new ContenidoCertificado
            {
                Rnc = Texto("rnc"),
                CertificateId = Texto("certificateId"),
                SerialNumber = Texto("serialNumber"),
                ValidTo = DateTimeOffset.Parse(Texto("validTo"), System.Globalization.CultureInfo.InvariantCulture),
                P12 = Convert.FromBase64String(Texto("p12")),
                Passphrase = Texto("passphrase"),
            };
        }
        finally
        {
            // The key and the plaintext are wiped on every path; P12 was decoded into its own
            // array, so the wipe leaves it intact.
            CryptographicOperations.ZeroMemory(claveWrap);
            CryptographicOperations.ZeroMemory(claro);
        }
    }
}
