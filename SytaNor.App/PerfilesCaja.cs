using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SytaNor.Core.Abstracciones;

namespace SytaNor.App;

/// <summary>
/// Varias cajas en un mismo equipo: cada perfil tiene su carpeta con su base de datos; cuál está
/// activo queda en la carpeta raíz. El perfil 2 tiene su propia llave; los demás, la base.
/// </summary>
static class PerfilesCaja
{
    public static readonly int[] Todos = [1, 2];

    /// <summary>Otra caja pasó a ser la activa (la ventana se rearma con ella).</summary>
    public static event Action? Cambiado;

    static string Archivo(string raiz) => Path.Combine(raiz, "perfil_activo");

    public static int Activo(string raiz) =>
        File.Exists(Archivo(raiz)) && int.TryParse(File.ReadAllText(Archivo(raiz)).Trim(), out var p) && Todos.Contains(p) ? p : 1;

    public static string Carpeta(string raiz, int perfil) => Path.Combine(raiz, "caja" + perfil);

    public static void Activar(string raiz, int perfil)
    {
        File.WriteAllText(Archivo(raiz), perfil.ToString());
        Cambiado?.Invoke();
    }
}

/// <summary>
/// El equipo visto desde un perfil: el perfil 1 es el equipo tal cual; los otros se presentan a
/// K-ERP como otra caja del mismo equipo.
/// </summary>
sealed class IdentidadPerfil(IIdentidadEquipo equipo, int perfil) : IIdentidadEquipo
{
    public string HardwareUuid => perfil == 1 ? equipo.HardwareUuid
        : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{equipo.HardwareUuid}-caja{perfil}")))[..32];

    public string? NombreEquipo => perfil == 1 ? equipo.NombreEquipo : $"{equipo.NombreEquipo} (caja {perfil})";
}

internal sealed partial class ControladorPos
{
    /// <summary>El cajero que cambió de caja en este equipo: lo toma la siguiente sesión.</summary>
    static Cajero? _cajeroDeOtraCaja;

    /// <summary>Las cajas de este equipo, cuál está activa y a qué caja de K-ERP está ligada cada una.</summary>
    object InfoCajas() => new
    {
        activa = App.Perfil,
        cajas = PerfilesCaja.Todos.Select(p =>
        {
            var db = Path.Combine(PerfilesCaja.Carpeta(Composicion.Carpeta, p), "sytanor.db");
            string? nombre = p == App.Perfil ? App.Base.LeerConfig("caja_nombre")
                : File.Exists(db) ? new SytaNor.Datos.BaseLocal(db).LeerConfig("caja_nombre") : null;
            return new { perfil = p, nombre, vinculada = nombre is not null };
        }).ToArray(),
    };

    /// <summary>Pasa a otra caja del equipo; el cajero que está dentro sigue dentro en la otra.</summary>
    object CambiarCaja(JsonElement d)
    {
        var perfil = (int)(CampoEntero(d, "perfil") ?? 0);
        if (!PerfilesCaja.Todos.Contains(perfil)) throw new ArgumentException("Esa caja no existe en este equipo.");
        if (perfil == App.Perfil) return InfoCajas();
        _cajeroDeOtraCaja = _cajero;
        Registro.Info("Cajas", $"Cambio a la caja {perfil}" + (_cajero is { } c ? " con " + c.Nombre : ""));
        PerfilesCaja.Activar(Composicion.Carpeta, perfil);
        return new { activa = perfil, reiniciar = true };
    }

    /// <summary>Si el cajero viene de otra caja del equipo y también es usuario de esta, entra sin PIN.</summary>
    void TomarCajeroDeOtraCaja()
    {
        if (_cajeroDeOtraCaja is not { } c) return;
        _cajeroDeOtraCaja = null;
        if (_cajero is null && TryConfig()?.Usuarios.Any(u => u.Id == c.Id) == true)
            _cajero = c;
    }
}
