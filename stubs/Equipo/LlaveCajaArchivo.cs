// Stand-in for LlaveCajaCng (SytaNor.Windows) on machines without the CNG key store: the caja's
// RSA-3072 key lives in a file in the folder it is given (the profile folder), and OAEP-SHA256
// decryption goes through BouncyCastle (Mono's RSA lacks that padding).
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using SytaNor.Core.Abstracciones;

namespace SytaNor.Windows;

/// <summary>
/// Llave RSA de la caja guardada en un archivo (PKCS#8) de la carpeta del perfil. Como la de CNG:
/// PemPublica la crea si falta, Descifrar nunca la crea y Eliminar la borra.
/// </summary>
public sealed class LlaveCajaArchivo : ILlaveCaja
{
    public const int Bits = 3072;
    private readonly string _archivo;
    private readonly object _bloqueo = new();

    public LlaveCajaArchivo(string carpeta, string nombre = "K-POS.Caja.v1")
        => _archivo = Path.Combine(carpeta, nombre + ".key");

    /// <summary>El mismo PEM que escribe la llave CNG.</summary>
    public string PemPublica() => LlaveCajaCng.Pem(DotNetUtilities.ToRSAParameters(Publica(AbrirOCrear())));

    public byte[] Descifrar(byte[] envuelto)
    {
        // Never creates the key: a new one could not open what was wrapped for the old one.
        RsaPrivateCrtKeyParameters llave;
        lock (_bloqueo)
        {
            if (!File.Exists(_archivo))
                throw new CryptographicException("Esta caja no tiene llave: pida el certificado de nuevo.");
            llave = Leer();
        }
        var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
        oaep.Init(false, llave);
        try { return oaep.ProcessBlock(envuelto, 0, envuelto.Length); }
        catch (InvalidCipherTextException e) { throw new CryptographicException(e.Message, e); }
    }

    public void Eliminar()
    {
        lock (_bloqueo) File.Delete(_archivo);
    }

    private RsaPrivateCrtKeyParameters AbrirOCrear()
    {
        lock (_bloqueo)
        {
            if (File.Exists(_archivo)) return Leer();
            var g = new RsaKeyPairGenerator();
            g.Init(new RsaKeyGenerationParameters(Org.BouncyCastle.Math.BigInteger.ValueOf(65537), new SecureRandom(), Bits, 100));
            var llave = (RsaPrivateCrtKeyParameters)g.GenerateKeyPair().Private;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_archivo))!);
            File.WriteAllBytes(_archivo, PrivateKeyInfoFactory.CreatePrivateKeyInfo(llave).GetDerEncoded());
            return llave;
        }
    }

    private RsaPrivateCrtKeyParameters Leer() => (RsaPrivateCrtKeyParameters)PrivateKeyFactory.CreateKey(File.ReadAllBytes(_archivo));

    private static RsaKeyParameters Publica(RsaPrivateCrtKeyParameters k) => new(false, k.Modulus, k.PublicExponent);
}
