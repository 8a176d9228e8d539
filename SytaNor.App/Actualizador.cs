using System.Diagnostics;
using System.Text.Json;
using System.Windows.Forms;

namespace SytaNor.App;

/// <summary>
/// Actualizaciones de K-POS: la dirección <c>actualizaciones_url</c> de la caja da un JSON
/// <c>{version, url, sha256}</c>. Si la versión es más nueva, se baja el instalador y se comprueba
/// su SHA-256; aplicar lo ejecuta y cierra la caja, y el instalador la vuelve a abrir.
/// </summary>
sealed class Actualizador(Func<HttpClient> http, Func<string?> direccion)
{
    sealed record Publicacion(string Version, string Url, string Sha256);

    Publicacion? _nueva;
    string? _instalador;
    string? _error;
    DateTimeOffset? _revisada;

    public object Estado() => new
    {
        version = Composicion.Version,
        url = direccion(),
        iniciarConWindows = Instalacion.IniciaConWindows(),
        revisada = _revisada,
        disponible = _nueva?.Version,
        lista = _instalador is not null,
        error = _error,
    };

    public async Task<object> BuscarAsync()
    {
        var url = direccion();
        if (string.IsNullOrWhiteSpace(url))
            throw new InvalidOperationException("Configure la dirección de actualizaciones.");
        try
        {
            _error = null;
            var pub = JsonSerializer.Deserialize<Publicacion>(await http().GetStringAsync(url),
                          new JsonSerializerOptions(JsonSerializerDefaults.Web))
                      ?? throw new InvalidDataException("Respuesta vacía.");
            _revisada = DateTimeOffset.Now;
            // Solo una versión mayor que la instalada cuenta; la misma o una anterior no se baja.
            if (Version.Parse(pub.Version) <= Version.Parse(Composicion.Version))
            {
                _nueva = null; _instalador = null;
                return Estado();
            }
            var carpeta = Path.Combine(Composicion.Carpeta, "actualizaciones");
            Directory.CreateDirectory(carpeta);
            var bytes = await http().GetByteArrayAsync(new Uri(new Uri(url), pub.Url));
            // Un instalador que no es el publicado no se guarda.
            if (!Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))
                    .Equals(pub.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("El instalador descargado no coincide con el publicado.");
            var destino = Path.Combine(carpeta, "K-POS-" + pub.Version + Path.GetExtension(new Uri(new Uri(url), pub.Url).AbsolutePath));
            File.WriteAllBytes(destino, bytes);
            (_nueva, _instalador) = (pub, destino);
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or FormatException
                                   or ArgumentException or InvalidDataException or IOException)
        {
            _error = e.Message;
            Registro.Info("Actualización", e.Message);
        }
        return Estado();
    }

    public void AplicarYReiniciar()
    {
        var instalador = _instalador ?? throw new InvalidOperationException("No hay una actualización descargada.");
        Registro.Info("Actualización", $"Se instala {_nueva!.Version} sobre {Composicion.Version}");
        Process.Start(new ProcessStartInfo(instalador) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(instalador)! });
        System.Windows.Forms.Application.Exit();
    }
}
