using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SytaNor.Tests.App;

namespace SytaNor.Tests;

/// <summary>Las colas de impresión de prueba de stubs/Impresoras: lo que llega a cada una y su texto.</summary>
static class ColasDePrueba
{
    static readonly string Carpeta = Environment.GetEnvironmentVariable("KPOS_IMPRESORAS") ?? "/var/spool/kpos-impresoras";

    /// <summary>
    /// Borra el archivo de la cola, corre el trabajo y espera (hasta 30 s) a que lo que llegó cumpla
    /// <paramref name="listo"/> (sin él, a que llegue algo); devuelve lo último que leyó.
    /// </summary>
    public static async Task<byte[]> Salio(string cola, Func<Task> trabajo, Func<byte[], bool>? listo = null)
    {
        var archivo = Path.Combine(Carpeta, cola + ".prn");
        File.Delete(archivo);
        await trabajo();
        byte[] b = [];
        for (int i = 0; i < 300; i++, await Task.Delay(100))
            if (File.Exists(archivo)) try { if ((listo ?? (_ => true))(b = File.ReadAllBytes(archivo))) break; } catch (IOException) { }
        return b;
    }

    /// <summary>Corre la acción con la cola vacía y espera a que lo impreso contenga cada texto esperado.</summary>
    public static async Task<JsonElement> ImprimeAsync(CajaDePrueba caja, string cola, string accion, object datos, params string[] esperado)
    {
        JsonElement r = default;
        var salio = Texto(await Salio(cola, async () => r = await caja.OkAsync(accion, datos), b => esperado.All(Texto(b).Contains)));
        Assert.All(esperado, e => Assert.Contains(e, salio));
        return r;
    }

    /// <summary>
    /// El texto de un trabajo PostScript: las cadenas de cada renglón, con \( \) \\ y las letras en
    /// octal (\363 = ó) de vuelta; o los bytes tal cual si es crudo (la gaveta).
    /// </summary>
    public static string Texto(byte[] b)
    {
        var s = Encoding.GetEncoding("ISO-8859-1").GetString(b);
        return !s.StartsWith("%!PS") ? s : string.Join("\n", Regex.Matches(s, @"\[([^\]]*)\]\s*TJ|(\((?:\\.|[^\\)])*\))\s*Tj").Cast<Match>()
            .Select(m => string.Concat(Regex.Matches(m.Value, @"\(((?:\\.|[^\\)])*)\)").Cast<Match>().Select(c => Regex.Replace(c.Groups[1].Value,
                @"\\([0-7]{3}|[()\\])", o => o.Groups[1].Value.Length == 3 ? ((char)Convert.ToInt32(o.Groups[1].Value, 8)).ToString() : o.Groups[1].Value)))));
    }
}
