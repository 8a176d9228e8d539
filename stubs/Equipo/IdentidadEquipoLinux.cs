// Stand-in for IdentidadEquipoWindows (SytaNor.Windows) on machines without the Windows registry
// and WMI: the identity comes from /etc/machine-id and the host name.
using System.Security.Cryptography;
using System.Text;
using SytaNor.Core.Abstracciones;

namespace SytaNor.Windows;

/// <summary>
/// Identidad del equipo fuera de Windows: SHA-256 de machine-id y nombre del equipo, en los mismos
/// 32 caracteres hexadecimales en mayúsculas que la de Windows. Se calcula una sola vez.
/// </summary>
public sealed class IdentidadEquipoLinux : IIdentidadEquipo
{
    private readonly Lazy<string> _uuid = new(Calcular);

    public string HardwareUuid => _uuid.Value;
    public string NombreEquipo => Environment.MachineName;

    private static string Calcular()
    {
        var maquina = new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" }
            .Where(File.Exists).Select(a => File.ReadAllText(a).Trim()).FirstOrDefault(t => t != "") ?? "";
        var nombre = Environment.MachineName;
        if (maquina == "" && string.IsNullOrEmpty(nombre))
            throw new InvalidOperationException("No se pudo identificar el equipo (sin machine-id ni nombre).");
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{maquina}-{nombre}")))[..32];
    }
}
