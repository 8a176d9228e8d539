using System.Windows.Forms;
using Microsoft.Win32;

namespace SytaNor.App;

/// <summary>
/// Lo que la caja deja en el equipo del usuario: arrancar con Windows (la clave Run del usuario;
/// Mono guarda un registro propio).
/// </summary>
static class Instalacion
{
    const string ClaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Nombre = "K-POS";

    static string Comando => "\"" + typeof(Program).Assembly.Location + "\"";

    /// <summary>En cada arranque: si la caja arranca con Windows, la entrada apunta a este ejecutable
    /// (tras una actualización o si se movió la carpeta).</summary>
    public static void Iniciar()
    {
        try
        {
            using var run = Registry.CurrentUser.OpenSubKey(ClaveRun, writable: true);
            if (run?.GetValue(Nombre) is string actual && actual != Comando)
                run.SetValue(Nombre, Comando);
        }
        catch (Exception e) { Registro.Error("Instalación", e); }
    }

    public static bool IniciaConWindows()
    {
        using var run = Registry.CurrentUser.OpenSubKey(ClaveRun);
        return run?.GetValue(Nombre) is not null;
    }

    public static void IniciarConWindows(bool si)
    {
        using var run = Registry.CurrentUser.CreateSubKey(ClaveRun);
        if (si) run.SetValue(Nombre, Comando);
        else run.DeleteValue(Nombre, throwOnMissingValue: false);
    }
}

/// <summary>Lo que el generador de WinForms de .NET 6+ escribe por el proyecto; net48 no lo tiene.</summary>
static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
