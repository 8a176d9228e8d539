// Stands in for K-POS's update host (the till's config `actualizaciones_url`), which can't be had
// here: /actualizaciones/ serves the files of one folder as they are, the feed JSON
// {version, url, sha256} and the installers it names.
namespace SytaNor.KErp;

public sealed partial class ServidorKErp
{
    /// <summary>Lo publicado en <c>/actualizaciones/</c>; por defecto, la carpeta <c>actualizaciones</c> junto al ejecutable.</summary>
    public string CarpetaActualizaciones { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "actualizaciones");

    [Ruta("GET", "/actualizaciones/{archivo}", Publica = true)]
    object Actualizacion(Peticion p)
    {
        var archivo = Path.Combine(CarpetaActualizaciones, Path.GetFileName(p.Ruta["archivo"]));
        if (!File.Exists(archivo)) throw new ErrorKErp(404, "NO_ENCONTRADO", "No está publicado: " + p.Ruta["archivo"]);
        return File.ReadAllBytes(archivo);
    }
}
