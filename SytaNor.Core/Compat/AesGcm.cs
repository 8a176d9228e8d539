using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

/// <summary>
/// El <c>AesGcm</c> de .NET Core, que net48 y Mono no tienen, sobre el GCM de BouncyCastle;
/// solo el descifrado que hace <c>PaqueteCertificado</c>.
/// </summary>
internal sealed class AesGcm(byte[] clave, int tamanoTag) : IDisposable
{
    public void Decrypt(byte[] nonce, byte[] cifrado, byte[] tag, byte[] claro, byte[]? aad = null)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(false, new AeadParameters(new KeyParameter(clave), tamanoTag * 8, nonce, aad));
        var entrada = new byte[cifrado.Length + tag.Length];
        Buffer.BlockCopy(cifrado, 0, entrada, 0, cifrado.Length);
        Buffer.BlockCopy(tag, 0, entrada, cifrado.Length, tag.Length);
        try
        {
            var n = gcm.ProcessBytes(entrada, 0, entrada.Length, claro, 0);
            gcm.DoFinal(claro, n);
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException e)
        {
            Array.Clear(claro, 0, claro.Length);
            throw new CryptographicException("La etiqueta de autenticación no coincide.", e);
        }
    }

    public void Dispose() { }
}
