using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;

namespace SytaNor.Impresion;

/// <summary>
/// Cola única de impresión del sistema. Un solo hilo STA imprime de forma
/// secuencial: nunca dos trabajos se mezclan en el cabezal de la misma impresora.
/// Cualquier componente del host encola y nunca imprime en paralelo.
/// </summary>
public sealed class ServicioImpresion : IDisposable
{
    /// <summary>
    /// Each job carries its own completion source, which completes once the job has printed or
    /// failed.
    /// </summary>
    private readonly BlockingCollection<(Action<Graphics> dibujar, string impresora, TaskCompletionSource tcs)> _cola = new();
    private readonly Thread _hilo;
    private readonly CacheLogos _logos;

    /// <summary>La configuración se lee en el momento de imprimir.</summary>
    public Func<ConfigImpresoras> Config { get; set; } = () => new ConfigImpresoras(null, null, Intensidad.Normal);

    public ServicioImpresion(string carpetaLogos, HttpClient http)
    {
        _logos = new CacheLogos(carpetaLogos, http);
        // Hilo dedicado en apartamento STA: System.Drawing.Printing es COM y exige STA.
        _hilo = new Thread(Procesar) { IsBackground = true, Name = "K-POS impresión" };
        _hilo.SetApartmentState(ApartmentState.STA);
        _hilo.Start();
    }

    public static IReadOnlyList<string> Impresoras() =>
        PrinterSettings.InstalledPrinters.Cast<string>().ToList();

    /// <summary>Imprime la factura en la impresora de tickets o en la matricial.</summary>
    public Task ImprimirFacturaAsync(FacturaFiscal f, bool matricial = false)
        => Encolar(g => MotorTicket.DibujarFactura(g, f, matricial, _logos.Obtener, Config().Intensidad),
                   Destino(matricial));

    public Task ImprimirReporteAsync(ReporteGeneral r, bool matricial = false)
        => Encolar(g => MotorTicket.DibujarReporte(g, r, matricial, _logos.Obtener, Config().Intensidad),
                   Destino(matricial));

    /// <summary>Página de prueba mínima: validar la impresora sin abrir un comprobante.</summary>
    public Task ImprimirPruebaAsync(string impresora, string titulo, string detalle)
    {
        return Encolar(g =>
        {
            // Any value other than Normal switches to one-bit text without antialiasing and bold
            // body text.
            bool oscuro = Config().Intensidad != Intensidad.Normal;
            if (oscuro)
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.SingleBitPerPixelGridFit;
            using var fuenteTitulo = new Font("Courier New", 10, FontStyle.Bold);
            using var fuenteTexto = new Font("Courier New", 9, oscuro ? FontStyle.Bold : FontStyle.Regular);
            g.DrawString(titulo, fuenteTitulo, Brushes.Black, 5, 10);
            g.DrawString("K-POS " + typeof(ServicioImpresion).Assembly.GetName().Version, fuenteTexto, Brushes.Black, 5, 35);
            g.DrawString(detalle, fuenteTexto, Brushes.Black, 5, 55);
            g.DrawString("Fecha: " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"), fuenteTexto, Brushes.Black, 5, 75);
            g.DrawString(new string('-', 32), fuenteTexto, Brushes.Black, 5, 95);
            g.DrawString("IMPRESION CORRECTA", fuenteTitulo, Brushes.Black, 5, 115);
        }, impresora);
    }

    /// <summary>
    /// Obtención previa asíncrona del logo: el trabajo que lo use no espera la
    /// red ni la decodificación. Si el logo no carga, la impresión sale sin él.
    /// </summary>
    public Task PrecargarLogoAsync(string url)
        => string.IsNullOrWhiteSpace(url) ? Task.CompletedTask : _logos.DescargarAsync(url);

    private string Destino(bool matricial)
    {
        var c = Config();
        var impresora = matricial ? c.Matricial : c.Ticket;
        // This is evaluated before queuing, so a missing printer throws straight to the caller
        // instead of faulting the returned task.
        if (string.IsNullOrWhiteSpace(impresora))
            throw new InvalidOperationException(matricial
                ? "Falta configurar la impresora matricial."
                : "Falta configurar la impresora de tickets.");
        return impresora;
    }

    private Task Encolar(Action<Graphics> dibujar, string impresora)
    {
        // Continuations must not run on the print thread, or an awaiting caller would hold up the
        // next job.
        var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _cola.Add((dibujar, impresora, tcs));
        return tcs.Task; // la impresión se ejecuta fuera del hilo llamador
    }

    [SupportedOSPlatform("windows")]
    private void Procesar()
    {
        // This blocks while the queue is empty and ends once CompleteAdding is called and queued
        // jobs are drained. Jobs run strictly one at a time, in order.
        foreach (var (dibujar, impresora, tcs) in _cola.GetConsumingEnumerable())
        {
            try
            {
                using var doc = new PrintDocument();
                // Mono throws NullReferenceException for a name CUPS does not know; IsValid then rejects it.
                try { doc.PrinterSettings.PrinterName = impresora; } catch (NullReferenceException) { }
                if (!doc.PrinterSettings.IsValid)
                    throw new InvalidOperationException($"La impresora \"{impresora}\" no existe en este equipo.");

                // Sin diálogo de carga; NO dispose-ea el Graphics (lo hace el runtime al final).
                doc.PrintController = new StandardPrintController();
                doc.PrintPage += (_, e) =>
                {
                    // Under the logo cache's lock, which releases a replaced logo only between pages.
                    lock (_logos) dibujar(e.Graphics!);
                    // Every job is exactly one page.
                    e.HasMorePages = false;
                };
                doc.Print(); // lanza si el controlador lo rechaza: papel, puerto, etc.
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                // The failure goes only to that job's task, and the loop continues with the next
                // job.
                tcs.SetException(ex);
            }
        }
    }

    public void Dispose()
    {
        _cola.CompleteAdding();
        // This waits at most five seconds for pending jobs.
        _hilo.Join(TimeSpan.FromSeconds(5));
        _logos.Dispose();
    }
}

/// <summary>Caché de logos de la empresa: disco + memoria.</summary>
internal sealed class CacheLogos : IDisposable
{
    private readonly string _carpeta;
    private readonly HttpClient _http;
    private readonly ConcurrentDictionary<string, Image> _memoria = new();

    public CacheLogos(string carpeta, HttpClient http) { _carpeta = carpeta; _http = http; }

    private string Archivo(string url)
    {
        // The first 32 hex characters (128 bits) of the SHA-256 give any URL the same valid file
        // name on every run.
        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(url)))[..32];
        return Path.Combine(_carpeta, hash + ".img");
    }

    /// <summary>Descarga y guarda el logo. El fallo es tolerable: la impresión continúa sin logo.</summary>
    public async Task DescargarAsync(string url)
    {
        try
        {
            var bytes = await _http.GetByteArrayAsync(url);
            // Decoding first means bytes that are not an image are never written, and the call
            // ends silently.
            using var img = Image.FromStream(new MemoryStream(bytes)); // valida que sea imagen
            Directory.CreateDirectory(_carpeta);
            await File.WriteAllBytesAsync(Archivo(url), bytes);
            // The stale in-memory copy is dropped so the next Obtener reloads the new file. A page
            // being drawn may still use it, so it is released under the print thread's lock.
            _memoria.TryRemove(url, out var viejo);
            lock (this) viejo?.Dispose();
        }
        catch { /* tolerable */ }
    }

    public Image? Obtener(string url)
    {
        if (_memoria.TryGetValue(url, out var mem)) return mem;
        var path = Archivo(url);
        // Null means the page prints without a logo.
        if (!File.Exists(path)) return null;
        try
        {
            using var img = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            // Image.FromStream needs its stream for the image's lifetime, so the pixels are copied
            // into an independent Bitmap.
            return _memoria[url] = new Bitmap(img); // imagen que sobrevive al stream
        }
        catch { return null; }
    }

    public void Dispose()
    {
        foreach (var img in _memoria.Values) img.Dispose();
        _memoria.Clear();
    }
}
