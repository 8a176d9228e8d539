/*
 * Keeps a persisted, non-exportable 3072-bit RSA key in the CNG software key storage provider
 * under a configurable name. PemPublica opens the key, or creates it on first use, and returns its
 * public half as SubjectPublicKeyInfo PEM. Descifrar unwraps OAEP-SHA256 ciphertext with the
 * existing key but never creates one, so the public key must be published first. Eliminar deletes
 * the key, and creation and deletion share one per-instance lock.
 */
using System.Security.Cryptography;
using SytaNor.Core.Abstracciones;

namespace SytaNor.Windows;

/// <summary>
/// Llave RSA de la caja en el proveedor de claves de software (CNG). No exportable.
/// El cajero nunca la ve: solo el servicio desenvuelve los secretos que recibe.
/// </summary>
public sealed class LlaveCajaCng : ILlaveCaja
{
    /// <summary>
    /// Written into the CNG Length property only when a key is created, so an existing key keeps
    /// its size.
    /// </summary>
    public const int Bits = 3072;
    private string _nombre;
    private readonly object _bloqueo;

    public LlaveCajaCng(string nombre = "K-POS.Caja.v1")
    {
        _nombre = nombre;
        _bloqueo = new object();
    }

    public string PemPublica()
    {
        using var k = AbrirOCrear();
        using var rsa = new RSACng(k);
        return Pem(rsa.ExportParameters(false));
    }

    /// <summary>
    /// SubjectPublicKeyInfo in PEM, as ExportSubjectPublicKeyInfoPem (.NET 7+) writes it: 64-character
    /// base64 lines, LF, no trailing newline. net48 lacks that call, so BouncyCastle encodes the DER.
    /// </summary>
    internal static string Pem(RSAParameters p)
    {
        // Sign 1 reads the big-endian RSAParameters arrays as unsigned, so a leading high bit is
        // not taken as negative.
        var der = Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(
            new Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters(false,
                new Org.BouncyCastle.Math.BigInteger(1, p.Modulus), new Org.BouncyCastle.Math.BigInteger(1, p.Exponent)))
            .GetDerEncoded();
        var b64 = Convert.ToBase64String(der);
        // Ceiling division into 64-character lines, so a 130-character base64 string yields lines
        // of 64, 64 and 2.
        var lineas = Enumerable.Range(0, (b64.Length + 63) / 64).Select(i => b64.Substring(i * 64, Math.Min(64, b64.Length - i * 64)));
        return "-----BEGIN PUBLIC KEY-----\n" + string.Join("\n", lineas) + "\n-----END PUBLIC KEY-----";
    }

    public byte[] Descifrar(byte[] envuelto)
    {
        // A missing key fails with this message instead of a fresh key being created whose public
        // half no sender holds.
        if (!CngKey.Exists(_nombre, CngProvider.MicrosoftSoftwareKeyStorageProvider))
            throw new CryptographicException(
                "Esta caja no tiene llave: pida el certificado de nuevo.");
        using var k = CngKey.Open(_nombre, CngProvider.MicrosoftSoftwareKeyStorageProvider);
        using var rsa = new RSACng(k);
        // A different key or padding makes Decrypt throw CryptographicException, for example after
        // the key was deleted and recreated.
        return rsa.Decrypt(envuelto, RSAEncryptionPadding.OaepSHA256);
    }

    public void Eliminar()
    {
        lock (_bloqueo)
        {
            // An absent key returns quietly, so repeated calls do nothing.
            if (!CngKey.Exists(_nombre, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                return;
            using var k = CngKey.Open(_nombre, CngProvider.MicrosoftSoftwareKeyStorageProvider);
            k.Delete();
        }
    }

    private CngKey AbrirOCrear()
    {
        lock (_bloqueo)
        {
            // Checking and creating under the lock stops two callers on this instance from both
            // creating the key. The caller disposes the returned handle.
            if (CngKey.Exists(_nombre, CngProvider.MicrosoftSoftwareKeyStorageProvider))
                return CngKey.Open(_nombre, CngProvider.MicrosoftSoftwareKeyStorageProvider);

            var parametros = new CngKeyCreationParameters
            {
                Provider         = CngProvider.MicrosoftSoftwareKeyStorageProvider,
                ExportPolicy     = CngExportPolicies.None,  // no exportable
                KeyUsage         = CngKeyUsages.Decryption,
                KeyCreationOptions = CngKeyCreationOptions.None
            };
            // Bits goes in as the 4-byte integer value of the Length property.
            parametros.Parameters.Add(
                new CngProperty("Length", BitConverter.GetBytes(Bits), CngPropertyOptions.None));

            return CngKey.Create(CngAlgorithm.Rsa, _nombre, parametros);
        }
    }
}
