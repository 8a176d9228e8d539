/*
 * Derives a stable machine identifier from the OS MachineGuid in the registry, the first WMI
 * processor ID and the BIOS serial number. It joins them with hyphens, hashes the text with
 * SHA-256 and keeps 32 hex characters. The value is computed on the first read of HardwareUuid and
 * then cached.
 */
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using SytaNor.Core.Abstracciones;

namespace SytaNor.Windows;

/// <summary>
/// Identidad estable del equipo: UUID del SO (registro) + WMI. Se calcula una sola vez.
/// </summary>
public sealed class IdentidadEquipoWindows : IIdentidadEquipo
{
    /// <summary>
    /// Lazy's default mode runs Calcular once per instance, and if Calcular throws, every later
    /// read rethrows the cached exception.
    /// </summary>
    private readonly Lazy<string> _uuid = new(Calcular);

    public string HardwareUuid => _uuid.Value;
    public string NombreEquipo => Environment.MachineName;

    private static string Calcular()
    {
        var registro = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")
                           ?.GetValue("MachineGuid")?.ToString() ?? "";
        var cpu = Primero("SELECT ProcessorId FROM Win32_Processor", "ProcessorId");
        var bios = Primero("SELECT SerialNumber FROM Win32_BIOS", "SerialNumber");

        // One non-empty source is enough. An empty source still leaves its segment, so a missing
        // CPU ID gives "guid--serial", and the hash changes if that source later responds.
        if (registro == "" && cpu == "" && bios == "")
            throw new InvalidOperationException(
                "No se pudo identificar el equipo (registro y WMI no respondieron).");

        var combinado = $"{registro}-{cpu}-{bios}";
        // Thirty-two uppercase hex characters are the first 16 of the digest's 32 bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(combinado)))[..32];
    }

    private static string Primero(string consulta, string campo)
    {
        try
        {
            using var buscador = new ManagementObjectSearcher(consulta);
            // Only the first result is read. No results, or a null property, yields "".
            foreach (var obj in buscador.Get())
                using (obj) return obj[campo]?.ToString() ?? "";
        }
        catch (ManagementException) { }     // WMI no disponible: se usa el otro identificador
        catch (UnauthorizedAccessException) { }
        return "";
    }
}
