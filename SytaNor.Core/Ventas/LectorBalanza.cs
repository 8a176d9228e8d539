/*
 * Turns raw bytes from a scale port into text lines, keeps the latest 30 for diagnostics, and
 * passes each line to the protocol's classifier. Scan lines raise Escaneo, and other recognized
 * messages complete the wait that LeerPesoAsync has pending. LeerPesoAsync sends the protocol
 * command if there is one, waits for a reply, and retries until a weight arrives or time runs out.
 */
using System.Text;

namespace SytaNor.Core.Ventas;

public sealed class LectorBalanza : IDisposable
{
    private readonly IPuertoBalanza _puerto;
    private readonly ProtocoloBalanza _protocolo;
    private readonly StringBuilder _buf = new();
    private readonly object _lock = new();
    private TaskCompletionSource<MensajeBalanza>? _esperando;
    private readonly LinkedList<string> _recibido = new();

    public event Action<string>? Escaneo;

    public LectorBalanza(IPuertoBalanza puerto, ProtocoloBalanza protocolo)
    {
        _puerto = puerto;
        _protocolo = protocolo;
        _puerto.Recibido += AlRecibir;
    }

    // las últimas líneas recibidas (para diagnóstico)
    public IReadOnlyList<string> Recibido
    {
        get { lock (_lock) return _recibido.ToList(); }
    }

    private void AlRecibir(byte[] datos)
    {
        var lineas = new List<string>();
        lock (_lock)
        {
            foreach (var b in datos)
            {
                // CR, LF or ETX end a line, and an empty buffer is skipped, so a CRLF pair yields
                // a single line.
                if (b is 13 or 10 or 3)
                {
                    if (_buf.Length > 0) { lineas.Add(_buf.ToString()); _buf.Clear(); }
                }
                else if (b == 2) { _buf.Clear(); }     // STX: descarta ruido
                else if (b >= 32 && b < 127) _buf.Append((char)b);
                // Caps the buffer when no terminator arrives, so a noisy stream cannot make it
                // grow without bound.
                if (_buf.Length > 512) _buf.Clear();
            }
            // guarda lo recibido (acota memoria a las últimas 30 líneas)
            foreach (var l in lineas)
            {
                _recibido.AddLast(l);
                while (_recibido.Count > 30) _recibido.RemoveFirst();
            }
        }
        // Classifying and raising events happen outside the lock, so Escaneo handlers never run
        // while holding it.
        foreach (var l in lineas)
        {
            var m = _protocolo.Clasificar(l);
            if (m.Tipo == "escaneo" && m.Codigo is { } codigo)
                Escaneo?.Invoke(codigo);
            else if (m.Tipo != "desconocido")
                _esperando?.TrySetResult(m);
        }
    }

    public async Task<ResultadoPeso> LeerPesoAsync(TimeSpan? tiempo = null, CancellationToken ct = default)
    {
        var limite = DateTime.UtcNow + (tiempo ?? TimeSpan.FromSeconds(4));
        byte[]? comando = _protocolo.Comando();
        MensajeBalanza? ultimo = null;

        while (DateTime.UtcNow < limite)
        {
            // Each attempt gets a fresh source, and a late reply lands on the current one.
            // Asynchronous continuations keep the caller from resuming on the port's receive
            // thread.
            var tcs = new TaskCompletionSource<MensajeBalanza>(TaskCreationOptions.RunContinuationsAsynchronously);
            _esperando = tcs;
            try { if (comando is not null) _puerto.Escribir(comando); }
            catch (Exception ex) { return ResultadoPeso.Error("puerto", $"No se pudo escribir en el puerto de la balanza: {ex.Message}"); }

            // With no command, the scale is expected to send on its own, so the wait is longer.
            // With the default 4 s and a command, each round takes about 800+250 ms, giving
            // roughly four attempts.
            var espera = Task.Delay(comando is not null ? 800 : 1500, ct);
            var quien = await Task.WhenAny(tcs.Task, espera);
            if (quien == tcs.Task)
            {
                ultimo = tcs.Task.Result;
                if (ultimo.Tipo == "peso") return new ResultadoPeso(true, ultimo.Peso);
                // Overload ends the retries at once, and the switch below reports it.
                if (ultimo.Tipo == "sobrecarga") break;
            }
            await Task.Delay(250, ct);
        }
        _esperando = null;

        // The error comes from the last classified message. If nothing answered, ultimo is null
        // and the result is sin_respuesta.
        return ultimo?.Tipo switch
        {
            "cero"       => ResultadoPeso.Error("cero", "La balanza marca cero: coloque el producto."),
            "inestable"  => ResultadoPeso.Error("inestable", "El peso no se estabiliza: espere a que la balanza se quede quieta."),
            "sobrecarga" => ResultadoPeso.Error("sobrecarga", "Sobrecarga: el producto pasa la capacidad de la balanza."),
            "no_lista"   => ResultadoPeso.Error("no_lista", "La balanza no está lista."),
            _            => ResultadoPeso.Error("sin_respuesta", "La balanza no respondió. Revise el cable y la configuración del puerto."),
        };
    }

    public void Dispose()
    {
        _puerto.Recibido -= AlRecibir;
        _puerto.Dispose();
    }
}
