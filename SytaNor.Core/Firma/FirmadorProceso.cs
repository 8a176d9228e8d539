/*
 * Runs an external signing process and talks to it with one JSON object per line over its standard
 * input and output. The process starts on the first request, and a new one starts after it has
 * exited or been stopped. Each request gets a new id and registers a completion source in the
 * pending map before it is written under the lock on that map. Recibir finishes the request when a
 * stdout line with the same id arrives. Timeouts and closed streams stop the process and become a
 * FirmadorException with a code, and the last accepted certificate is sent again to each new
 * process while it starts.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SytaNor.Core.Firma;

/// <summary>
/// In this class the code is SIN_FIRMADOR, TIEMPO_AGOTADO, FIRMADOR_CAIDO, or the code field of an
/// error reply, which defaults to ERROR.
/// </summary>
public sealed class FirmadorException(string codigo, string mensaje) : Exception(mensaje)
{
    public string Codigo { get; } = codigo;
}

/// <summary>
/// Implementación de <see cref="IFirmador"/> sobre un proceso de firma externo
/// (ver <c>docs/FIRMA-DE-FACTURAS.md</c>).
/// Mantiene el proceso vivo entre peticiones y lo recrea si se cae;
/// el certificado cargado se memoriza (contraseña en memoria) y se reenvía al
/// proceso nuevo.
/// </summary>
public sealed class FirmadorProceso : IFirmador, IDisposable
{
    private readonly string _ejecutable;
    private readonly string? _script;
    private readonly TimeSpan _espera;
    /// <summary>
    /// Null before the first request and after Detener or Dispose; only AsegurarProcesoAsync
    /// assigns a new process, while it holds _arranque.
    /// </summary>
    private Process? _proc;
    /// <summary>
    /// Incremented with Interlocked so concurrent requests never share an id; the first id issued
    /// is 1.
    /// </summary>
    private int _siguienteId;
    /// <summary>
    /// Set only after the process accepted a cargar request; cleared by OlvidarCertificado,
    /// Dispose, or a rejected replay at startup.
    /// </summary>
    private (string P12Base64, string Passphrase)? _cert;
    /// <summary>
    /// Also the lock object that serializes writes to stdin and Detener.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonObject>> _pendientes = new();
    /// <summary>
    /// Lets only one caller start a process at a time.
    /// </summary>
    private readonly SemaphoreSlim _arranque = new(1, 1);

    public FirmadorProceso(string ejecutable, string? script = null, TimeSpan? espera = null)
    {
        _ejecutable = ejecutable;
        _script = script;
        _espera = espera ?? TimeSpan.FromSeconds(30);
    }

    public bool CertificadoCargado => _cert is not null;

    public void OlvidarCertificado() => _cert = null;

    public Task<JsonObject> SaludAsync(CancellationToken ct = default) =>
        PedirAsync(new JsonObject { ["op"] = "salud" }, ct);

    public async Task CargarAsync(string p12Base64, string passphrase, CancellationToken ct = default)
    {
        await PedirAsync(new JsonObject
        {
            ["op"] = "cargar",
            ["p12"] = p12Base64,
            ["passphrase"] = passphrase,
        }, ct);
        // Stored only after PedirAsync returns, and PedirAsync throws on an error reply, so a
        // rejected certificate is never remembered.
        _cert = (p12Base64, passphrase);
    }

    public async Task<ResultadoFirma> FirmarAsync(SolicitudFirma s, CancellationToken ct = default)
    {
        var req = new JsonObject
        {
            ["op"] = "firmar",
            ["ecfType"] = s.EcfType,
            ["encf"] = s.Encf,
            ["rnc"] = s.Rnc,
            ["legalName"] = s.RazonSocial,
            ["ambiente"] = s.Ambiente,
            ["document"] = s.Documento.DeepClone(),
        };
        if (s.VencimientoSecuencia is not null)
            req["sequenceExpiresAt"] = s.VencimientoSecuencia;
        var res = await PedirAsync(req, ct);
        return new ResultadoFirma(
            (string)res["xml"]!,
            (string)res["codigoSeguridad"]!,
            (string)res["fechaHoraFirma"]!,
            (string)res["urlQr"]!,
            (bool)res["esResumen"]!,
            (string)res["montoTotal"]!);
    }

    private async Task<JsonObject> PedirAsync(JsonObject req, CancellationToken ct)
    {
        await AsegurarProcesoAsync(ct);
        var id = Interlocked.Increment(ref _siguienteId);
        req["id"] = id;
        // Without this option, the continuation could run on the stdout reader thread that calls
        // TrySetResult in Recibir.
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write so that a fast reply always finds its entry.
        _pendientes[id] = tcs;
        try
        {
            // One writer at a time keeps concurrent requests from interleaving on stdin. Replies
            // may come back in any order and are matched by id. A process that another request's
            // timeout stopped meanwhile counts as closed.
            lock (_pendientes)
            {
                (_proc ?? throw new IOException("firmador detenido")).StandardInput.WriteLine(req.ToJsonString());
                _proc.StandardInput.Flush();
            }
            // TimeoutException is thrown after _espera; cancellation via ct is not caught here and
            // leaves the process running.
            var res = await tcs.Task.WaitAsync(_espera, ct);
            // A reply with ok missing or false counts as an error.
            if (res["ok"]?.GetValue<bool>() != true)
            {
                var err = res["error"];
                throw new FirmadorException((string?)err?["code"] ?? "ERROR", (string?)err?["message"] ?? "El firmador devolvió un error.");
            }
            return res;
        }
        catch (TimeoutException)
        {
            // After Detener, the next request starts a new process, which gets the remembered
            // certificate again.
            Detener();
            throw new FirmadorException("TIEMPO_AGOTADO", "El firmador no respondió.");
        }
        catch (IOException)
        {
            Detener();
            // Raised by a write to a closed pipe, by a null process, or by the Exited handler
            // failing this request.
            throw new FirmadorException("FIRMADOR_CAIDO", "El firmador se cerró inesperadamente.");
        }
        finally
        {
            // Runs in every outcome, so Recibir drops a late reply for this id.
            _pendientes.TryRemove(id, out _);
        }
    }

    private async Task AsegurarProcesoAsync(CancellationToken ct)
    {
        // Fast path that skips the semaphore while the process is alive.
        if (_proc is { HasExited: false })
            return;
        await _arranque.WaitAsync(ct);
        try
        {
            // Doble comprobación: otra llamada pudo haberlo arrancado mientras
            // esperábamos el candado.
            if (_proc is { HasExited: false })
                return;
            // A process that exited by itself is released before a new one starts.
            Detener();
            if (!File.Exists(_ejecutable))
                throw new FirmadorException("SIN_FIRMADOR", $"No se encontró el firmador ({_ejecutable}).");
            var psi = new ProcessStartInfo(_ejecutable)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            if (_script is not null)
                psi.ArgumentList.Add(_script);
            var proc = Process.Start(psi) ?? throw new FirmadorException("SIN_FIRMADOR", "No se pudo iniciar el firmador.");
            // Each line is flushed explicitly inside the writers' lock instead.
            proc.StandardInput.AutoFlush = false;
            proc.OutputDataReceived += (_, e) => Recibir(e.Data);
            proc.ErrorDataReceived += (_, _) => { /* diagnóstico del runtime: se descarta */ };
            proc.EnableRaisingEvents = true;
            // Fails every pending request at once, which PedirAsync reports as FIRMADOR_CAIDO.
            proc.Exited += (_, _) =>
            {
                foreach (var p in _pendientes.Values)
                    p.TrySetException(new IOException("firmador terminado"));
            };
            proc.BeginOutputReadLine();
            // Reading stderr keeps the child from blocking on a full error pipe.
            proc.BeginErrorReadLine();
            _proc = proc;

            // Sends the remembered certificate again to the new process, using the same id
            // matching as PedirAsync.
            if (_cert is var (b64, pass))
            {
                var id = Interlocked.Increment(ref _siguienteId);
                var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
                _pendientes[id] = tcs;
                lock (_pendientes)
                {
                    proc.StandardInput.WriteLine(new JsonObject
                    {
                        ["id"] = id, ["op"] = "cargar", ["p12"] = b64, ["passphrase"] = pass,
                    }.ToJsonString());
                    proc.StandardInput.Flush();
                }
                JsonObject res;
                try
                {
                    res = await tcs.Task.WaitAsync(_espera, ct);
                }
                catch (TimeoutException)
                {
                    // As with a request, the stuck process is killed.
                    Detener();
                    throw new FirmadorException("TIEMPO_AGOTADO", "El firmador no respondió.");
                }
                finally
                {
                    _pendientes.TryRemove(id, out _);
                }
                // A rejected replay clears _cert, so CertificadoCargado becomes false and later
                // restarts do not send it.
                if (res["ok"]?.GetValue<bool>() != true)
                    _cert = null;
            }
        }
        finally
        {
            _arranque.Release();
        }
    }

    private void Recibir(string? linea)
    {
        // Output events with null or blank data are ignored.
        if (string.IsNullOrWhiteSpace(linea)) return;
        try
        {
            var obj = JsonNode.Parse(linea)?.AsObject();
            // For example, {"id":3,"ok":true} completes entry 3; a line with no id, a non-integer
            // id, or an id that was already removed is dropped.
            if (obj is not null && obj["id"] is JsonValue { } v && v.TryGetValue<int>(out var id)
                && _pendientes.TryGetValue(id, out var tcs))
            {
                tcs.TrySetResult(obj);
            }
        }
        catch (JsonException)
        {
            // Línea que no es JSON: ignorar.
        }
    }

    private void Detener()
    {
        // Under the writers' lock, so no request is writing to the process being released.
        lock (_pendientes)
        {
            try
            {
                // entireProcessTree also ends any child processes it started.
                if (_proc is { HasExited: false })
                    _proc.Kill(entireProcessTree: true);
            }
            catch { /* ya cerrado */ }
            // _proc can be null here, for example when the first start clears the slot.
            _proc?.Dispose();
            _proc = null;
        }
    }

    public void Dispose()
    {
        // The certificate is forgotten first, so it is not replayed.
        _cert = null;
        try
        {
            // Closing stdin lets the process end on its own before it is forced to stop.
            _proc?.StandardInput.Close();
        }
        catch { /* ya cerrado */ }
        try
        {
            // Waits up to 2000 ms for a clean exit, then kills the whole tree.
            if (_proc is { } p && !p.WaitForExit(2000))
                p.Kill(entireProcessTree: true);
        }
        catch { /* ya terminado */ }
        _proc?.Dispose();
        _proc = null;
    }
}
