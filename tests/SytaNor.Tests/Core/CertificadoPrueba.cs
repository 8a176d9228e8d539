/*
 * Builds test inputs for certificate loading and package opening. All of them share one RSA key
 * pair that is generated on first use. P12 issues a self-signed certificate for that key and
 * stores it in a password-protected PKCS#12. Sellar wraps a random content key with
 * RSA-OAEP-SHA256 under the public key and encrypts the JSON with AES-GCM, binding the given AAD.
 * DescifrarConCaja reverses the wrap with the private key, so tests pass it to
 * PaqueteCertificado.Abrir as the unwrap function.
 */
using System.Text;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using SytaNor.Core.Api;
using SytaNor.Core.Seguridad;

namespace SytaNor.Tests.Core;

/// <summary>Un .p12 y un paquete sellado hechos en la prueba con BouncyCastle, como los daría el ERP.</summary>
static class CertificadoPrueba
{
    /// <summary>
    /// Default PKCS#12 password. Tests pass the same value to CargarAsync, and any other value must
    /// fail to load.
    /// </summary>
    public const string Clave = "clave-p12";
    static readonly SecureRandom Azar = new();
    /// <summary>
    /// Created once per run and reused, so every certificate and every sealed package uses the key
    /// that DescifrarConCaja holds.
    /// </summary>
    static readonly Lazy<AsymmetricCipherKeyPair> Par = new(() =>
    {
        var g = new RsaKeyPairGenerator();
        g.Init(new KeyGenerationParameters(Azar, 2048));
        return g.GenerateKeyPair();
    });

    public static AsymmetricCipherKeyPair Llaves => Par.Value;

    public static byte[] P12(DateTime vence, string clave = Clave)
    {
        var gen = new X509V3CertificateGenerator();
        // Signer tests read this serial back as "5a17".
        gen.SetSerialNumber(BigInteger.ValueOf(0x5A17));
        gen.SetIssuerDN(new X509Name("CN=EMPRESA SRL"));
        gen.SetSubjectDN(new X509Name("CN=EMPRESA SRL"));
        // NotBefore lies in the past so the certificate is already valid. The caller's vence sets
        // the expiry, which lets tests build expired certificates.
        gen.SetNotBefore(DateTime.UtcNow.AddYears(-2));
        gen.SetNotAfter(vence);
        gen.SetPublicKey(Llaves.Public);
        // Self-signed: issuer and subject are the same name, and the certificate is signed with
        // its own private key.
        var cert = gen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", Llaves.Private));
        var almacen = new Pkcs12StoreBuilder().Build();
        // Private key and certificate go under one alias, with the certificate as the chain of
        // length one.
        almacen.SetKeyEntry("firma", new AsymmetricKeyEntry(Llaves.Private), [new X509CertificateEntry(cert)]);
        using var ms = new MemoryStream();
        almacen.Save(ms, clave.ToCharArray(), Azar);
        return ms.ToArray();
    }

    /// <summary>RSA-OAEP-SHA256 con la llave privada de la caja (Mono no trae OAEP-SHA256).</summary>
    public static byte[] DescifrarConCaja(byte[] envuelto)
    {
        var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest());
        oaep.Init(false, Llaves.Private);
        return oaep.ProcessBlock(envuelto, 0, envuelto.Length);
    }

    /// <summary>Sella <paramref name="json"/> para la llave pública de la caja: RSA-OAEP-256 + A256GCM con <paramref name="aad"/>.</summary>
    public static Sellado Sellar(string json, string aad, int bytesLlave = 32)
    {
        // bytesLlave sets the wrapped key length. A test passes 16 to check that only 32-byte keys
        // are accepted.
        var cek = new byte[bytesLlave];
        var iv = new byte[12];
        Azar.NextBytes(cek);
        Azar.NextBytes(iv);
        var oaep = new OaepEncoding(new RsaEngine(), new Sha256Digest());
        oaep.Init(true, Llaves.Public);
        var envuelta = oaep.ProcessBlock(cek, 0, cek.Length);

        var gcm = new GcmBlockCipher(new AesEngine());
        // AES-256 needs 32 bytes, so a content key of any other length is not used for encryption.
        // A separate 32-byte buffer is used instead, and only the wrapped length differs. The tag
        // is 128 bits and covers the UTF-8 bytes of aad.
        gcm.Init(true, new AeadParameters(new KeyParameter(cek.Length == 32 ? cek : new byte[32]), 128, iv, Encoding.UTF8.GetBytes(aad)));
        var claro = Encoding.UTF8.GetBytes(json);
        // The output size is the plaintext length plus the 16-byte tag. DoFinal writes the tag
        // after the ciphertext.
        var salida = new byte[gcm.GetOutputSize(claro.Length)];
        gcm.DoFinal(salida, gcm.ProcessBytes(claro, 0, claro.Length, salida, 0));
        // The buffer is split at the plaintext length: the tail is the tag and the head is the
        // ciphertext. The tag is passed before the ciphertext.
        return new Sellado(PaqueteCertificado.Algoritmo, B64(envuelta), B64(iv),
            B64(salida.Skip(claro.Length).ToArray()), B64(salida.Take(claro.Length).ToArray()));
    }

    static string B64(byte[] b) => Convert.ToBase64String(b);
}
