using System.Security.Cryptography;
using System.Text;
using SytaNor.Core.Abstracciones;

namespace SytaNor.Windows;

/// <summary>
/// Protege los tokens en disco con DPAPI (alcance de usuario de Windows).
/// Entropía fija de la aplicación: no se protegen datos de usuarios sino secretos
/// del equipo, así que no se le pide nada al cajero.
/// </summary>
public sealed class ProtectorDpapi : IProtector
{
    /// <summary>
    /// Proteger and Desproteger must use the same entropy. Changing it leaves stored tokens
    /// unreadable.
    /// </summary>
    private static readonly byte[] Entropia = Encoding.UTF8.GetBytes("K-POS/token/v1");

    public byte[] Proteger(byte[] datos)
        => ProtectedData.Protect(datos, Entropia, DataProtectionScope.CurrentUser);

    public byte[] Desproteger(byte[] protegido)
        => ProtectedData.Unprotect(protegido, Entropia, DataProtectionScope.CurrentUser);
}
