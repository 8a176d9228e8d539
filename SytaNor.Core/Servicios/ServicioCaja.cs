/*
 * Coordinates a point-of-sale terminal with its server. It pairs the terminal using a code and
 * keeps the server address, the protected token and the terminal identity as config entries in the
 * local store. It then runs a sync cycle that uploads pending sales, reads the bootstrap config,
 * syncs the catalog, renews the signing certificate and requests number blocks. The cached API
 * client in _api is rebuilt from that config whenever it is cleared, and every change to the
 * binding clears it. Estado and Alertas rebuild the terminal's status from stored data alone,
 * without calling the server.
 */
using System.Net.Http;
using SytaNor.Core.Abstracciones;
using SytaNor.Core.Api;
using SytaNor.Core.Sincronizacion;
using SytaNor.Core.Ventas;

namespace SytaNor.Core.Servicios;

public sealed class ServicioCaja
{
    /// <summary>
    /// These codes are requested on every sync that has local signing available, merged with the
    /// codes of the bootstrap series.
    /// </summary>
    public static readonly string[] TiposCaja = ["31", "32", "34", "44", "45"];
    /// <summary>
    /// A certificate expiring in 29 days is renewed (29 &lt; 30); one expiring in 31 days is kept.
    /// </summary>
    public static readonly TimeSpan RenovarCertificadoAntes = TimeSpan.FromDays(30);

    /// <summary>
    /// Config keys read and written through _almacen. For Revocada only presence matters; the
    /// stored value is a timestamp.
    /// </summary>
    public static class Claves
    {
        public const string Servidor = "servidor_url";
        public const string Token = "token_protegido";
        public const string Dispositivo = "dispositivo_uuid";
        public const string CajaId = "caja_id";
        public const string CajaNombre = "caja_nombre";
        public const string Tenant = "tenant";
        public const string Bootstrap = "bootstrap_json";
        public const string UltimoBootstrap = "ultimo_bootstrap";
        public const string UltimaSync = "ultima_sincronizacion";
        public const string UltimoError = "ultimo_error";
        public const string Revocada = "revocada";
    }

    private readonly IAlmacenLocal _almacen;
    private readonly IIdentidadEquipo _equipo;
    private readonly ILlaveCaja _llave;
    private readonly IProtector _protector;
    private readonly Func<Uri, HttpClient> _crearHttp;
    private readonly string _versionApp;
    /// <summary>
    /// Null forces Api() to rebuild the client from the stored server and token.
    /// </summary>
    private BrariVikCliente? _api;
    /// <summary>
    /// Held only in memory, so it is false after a restart until a sync succeeds or fails with a
    /// non-network API error.
    /// </summary>
    private bool _enLinea;

    public SubidaVentas? Subida { get; set; }
    /// <summary>
    /// Passed to ReiniciarDatosDeEmpresa on every reset.
    /// </summary>
    public IReadOnlyCollection<string> ClavesDelEquipo { get; set; } = [];
    public SubidaVentas.Resultado? UltimaSubida { get; private set; }

    public ServicioCaja(IAlmacenLocal almacen, IIdentidadEquipo equipo, ILlaveCaja llave,
        IProtector protector, Func<Uri, HttpClient> crearHttp, string versionApp)
    {
        _almacen    = almacen;
        _equipo     = equipo;
        _llave      = llave;
        _protector  = protector;
        _crearHttp  = crearHttp;
        _versionApp = versionApp;
    }

    /// <summary>
    /// Clearing the token after a revocation with no pending sales makes this false, so
    /// SincronizarAsync stops trying.
    /// </summary>
    public bool EstaVinculada => _almacen.LeerConfig(Claves.Token) is not null
                                 && _almacen.LeerConfig(Claves.Servidor) is not null;

    public bool EstaRevocada => _almacen.LeerConfig(Claves.Revocada) is not null;

    public static Uri NormalizarServidor(string texto)
    {
        texto = texto.Trim();
        if (!texto.Contains("://")) texto = "https://" + texto;
        if (!Uri.TryCreate(texto, UriKind.Absolute, out var uri)
        || (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback))
            throw new ArgumentException("La dirección del servidor debe ser https://empresa.facturacion.example");
        return new Uri(uri.GetLeftPart(UriPartial.Authority));
    }

    public event EventHandler? VinculacionPerdida;
    public event EventHandler<Exception>? Error;

    /// <summary>
    /// Allows one sync at a time. A second caller does not wait; it just gets the current state.
    /// </summary>
    private readonly SemaphoreSlim _ciclo = new(1, 1);

    /// <summary>
    /// Guards pairing and unpairing so that unsent sales are not wiped. Passing forzar lets the
    /// caller override this once it has shown Cantidad to the user.
    /// </summary>
    private void VerificarPendientes(bool forzar)
    {
        var n = _almacen.PendientesDeSubir();
        if (n > 0 && !forzar) throw new PendientesSinSubirException { Cantidad = n };
    }

    /// <summary>
    /// A backup is made only when there is something to lose: catalog rows, pending sales or a
    /// tenant. Deleting the terminal key leaves any stored certificate unopenable, because its
    /// package was sealed with the old public key as aad.
    /// </summary>
    private void ReiniciarCaja(string motivo)
    {
        if (_almacen.ContarCatalogo().Values.Any(v => v > 0)
         || _almacen.PendientesDeSubir() > 0
         || _almacen.LeerConfig(Claves.Tenant) is not null)
            _almacen.Respaldar(motivo);
        _almacen.ReiniciarDatosDeEmpresa(ClavesDelEquipo);
        _llave.Eliminar();
        _api = null;
    }

    public async Task<RespuestaEmparejar> VincularAsync(string servidor, string codigo,
        CancellationToken ct = default, bool forzar = false)
    {
        // Normalizing the address and checking pending sales happen before any network call, so a
        // bad address or unsent sales fail without contacting the server.
        var uri = NormalizarServidor(servidor);
        VerificarPendientes(forzar);
        var api = new BrariVikCliente(_crearHttp(uri), uri, _equipo.HardwareUuid, _versionApp);
        var resp = await api.EmparejarAsync(codigo.Trim().ToUpperInvariant(), _equipo.NombreEquipo, ct);

        // Re-pairing with the same server, tenant and terminal keeps the catalog and sales and
        // clears only the binding. Any other combination resets company data and backs it up
        // first.
        if (_almacen.LeerConfig(Claves.Servidor) == uri.ToString()
            && _almacen.LeerConfig(Claves.Tenant) == resp.Tenant
            && _almacen.LeerConfig(Claves.CajaId) == resp.Caja.Id.ToString())
        {
            _almacen.LimpiarVinculacion();
            _llave.Eliminar();
        }
        else
        {
            ReiniciarCaja("cambio-de-empresa");
        }

        // The token is stored as base64 of the protector output. UltimoError and Revocada are
        // nulled so that state left from the previous binding does not remain.
        _almacen.GuardarConfig(new Dictionary<string, string?>
        {
            [Claves.Servidor] = uri.ToString(),
            [Claves.Token] = Convert.ToBase64String(_protector.Proteger(System.Text.Encoding.UTF8.GetBytes(resp.Token))),
            [Claves.Dispositivo] = resp.Dispositivo.Uuid,
            [Claves.CajaId] = resp.Caja.Id.ToString(),
            [Claves.CajaNombre] = resp.Caja.Nombre,
            [Claves.Tenant] = resp.Tenant,
            [Claves.UltimoError] = null,
            [Claves.Revocada] = null,
        });
        // Drops any client built with the old token.
        _api = null;
        return resp;
    }

    public void DesvincularLocal(bool forzar = false)
    {
        VerificarPendientes(forzar);
        ReiniciarCaja("desvincular");
    }

    /// <summary>
    /// Returns null when the terminal is unbound or revoked, so callers never reuse a token the
    /// server has rejected.
    /// </summary>
    public BrariVikCliente? ApiEnLinea()
        => EstaVinculada && !EstaRevocada ? Api() : null;

    /// <summary>
    /// Built lazily and cached. It throws InvalidOperationException when the server or the token is
    /// missing, for example after a revocation has removed the token.
    /// </summary>
    private BrariVikCliente Api()
    {
        if (_api is not null) return _api;
        var url = _almacen.LeerConfig(Claves.Servidor)
                  ?? throw new InvalidOperationException("Caja sin vincular.");
        var tok = _almacen.LeerConfig(Claves.Token)
                  ?? throw new InvalidOperationException("Caja sin vincular.");
        var uri = new Uri(url);
        return _api = new BrariVikCliente(_crearHttp(uri), uri, _equipo.HardwareUuid, _versionApp)
            { Token = System.Text.Encoding.UTF8.GetString(_protector.Desproteger(Convert.FromBase64String(tok))) };
    }

    public async Task<EstadoCaja> SincronizarAsync(
        IProgress<string>? progreso = null, CancellationToken ct = default)
    {
        if (!EstaVinculada) return Estado();
        // WaitAsync(0) returns false at once if another cycle holds the semaphore.
        if (!await _ciclo.WaitAsync(0, ct)) return Estado();
        try
        {
            try
            {
                // Sales are uploaded first. If the upload throws, the remaining steps are skipped
                // and the catch blocks record the error.
                if (Subida is not null && Subida.Pendientes() > 0)
                {
                    progreso?.Report("Subiendo ventas…");
                    UltimaSubida = await Subida.SubirAsync(Api(), ct);
                }

                progreso?.Report("Configuración…");
                var boot = await BootstrapAsync(ct);
                // Revocada is cleared only after the bootstrap succeeds, which shows the server
                // accepted the token.
                _almacen.GuardarConfig(Claves.Revocada, null);

                progreso?.Report("Catálogo…");
                await new SincronizadorCatalogo(Api(), _almacen, 1000).SincronizarAsync(progreso, ct);

                if (boot.Fiscal.FirmaLocalDisponible)
                {
                    progreso?.Report("Certificado…");
                    await AsegurarCertificadoAsync(boot, ct);
                }

                // When local signing is off and there are no series, the list is empty and no
                // blocks are requested. Distinct drops a series code that repeats one of
                // TiposCaja.
                var tipos = (boot.Fiscal.FirmaLocalDisponible ? TiposCaja : [])
                    .Concat((boot.Series ?? []).Select(s => s.Codigo)
                        .Where(Comprobantes.EsCodigoSerie))
                    .Distinct().ToArray();
                if (tipos.Length > 0)
                {
                    progreso?.Report("Comprobantes…");
                    await AsegurarBloquesAsync(tipos, ct);
                }

                _enLinea = true;
                _almacen.GuardarConfig(new Dictionary<string, string?>
                {
                    [Claves.UltimaSync] = DateTimeOffset.Now.ToString("O"),
                    [Claves.UltimoError] = null,
                });
            }
            catch (BrariVikApiException ex)
            {
                // A network failure marks the terminal offline. Any other API error means the
                // server answered, so it still counts as online.
                _enLinea = !ex.EsDeRed;
                _almacen.GuardarConfig(Claves.UltimoError,
                    ex.EsDeRed ? "Sin conexión con el servidor (trabajando offline). Detalle: " + ex.Message : ex.Message);
                // The token is kept while sales are still pending, which keeps the terminal bound.
                // It is deleted only when nothing remains to upload.
                if (ex.RequiereVincular)
                {
                    _almacen.GuardarConfig(Claves.Revocada, DateTimeOffset.Now.ToString("O"));
                    if (Subida is null || Subida.Pendientes() == 0)
                    {
                        _almacen.GuardarConfig(Claves.Token, null);
                        _api = null;
                    }
                    VinculacionPerdida?.Invoke(this, EventArgs.Empty);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _almacen.GuardarConfig(Claves.UltimoError, "Error al sincronizar: " + ex.GetType().Name + ": " + ex.Message);
                Error?.Invoke(this, ex);
            }
        }
        finally { _ciclo.Release(); }
        return Estado();
    }

    /// <summary>
    /// The raw JSON is stored so that Estado and Alertas can rebuild the bootstrap offline.
    /// </summary>
    private async Task<Bootstrap> BootstrapAsync(CancellationToken ct)
    {
        var (boot, crudo) = await Api().BootstrapAsync(ct);
        _almacen.GuardarConfig(new Dictionary<string, string?>
        {
            [Claves.Bootstrap] = crudo,
            [Claves.UltimoBootstrap] = DateTimeOffset.Now.ToString("O"),
            [Claves.CajaNombre] = boot.Caja.Nombre,
        });
        // Counters are keyed by the terminal prefix, for example "factura:" plus the prefix.
        // Without a prefix or numbering, no counter is touched.
        if (boot.Numeracion is { } num && !string.IsNullOrEmpty(boot.Caja.Prefijo))
        {
            _almacen.AsegurarContadorMinimo("factura:" + boot.Caja.Prefijo, num.Factura);
            _almacen.AsegurarContadorMinimo("nota:" + boot.Caja.Prefijo, num.Nota);
        }
        return boot;
    }

    /// <summary>
    /// Renewal happens when no certificate is stored, when the key fingerprint changed, when the
    /// server reports another fingerprint, when expiry is under 30 days, or when the server's
    /// environment differs, compared without regard to case. Because the first clause
    /// short-circuits, the later clauses that read guardado run only when it is not null.
    /// </summary>
    private async Task AsegurarCertificadoAsync(Bootstrap boot, CancellationToken ct)
    {
        var (guardado, aad) = (_almacen.LeerCertificado(), _llave.PemPublica());
        var huella = HuellaPem(aad);
        var renovar = guardado is null
            || guardado.HuellaLlave != huella
            || boot.Fiscal.Certificado?.LlaveHuella is { } h && h != huella
            || guardado.Vence is { } v && v - DateTimeOffset.Now < RenovarCertificadoAntes
            || boot.Fiscal.Certificado?.Ambiente is { Length: > 0 } a
               && !string.Equals(a, guardado.Emisor.Ambiente, StringComparison.OrdinalIgnoreCase);
        if (!renovar) return;

        var nuevo = await Api().CertificadoAsync(aad, ct);
        // The package is opened only to check that it decrypts with this terminal's key and
        // belongs to this RNC before it is saved. Disposing the result zeroes the P12 bytes.
        using (var abierto = SytaNor.Core.Seguridad.PaqueteCertificado.Abrir(nuevo.Sellado, nuevo.Aad, _llave.Descifrar))
        {
            if (abierto.Rnc != nuevo.Emisor.Rnc)
                throw new BrariVikApiException(999, "CERTIFICADO_OTRO_RNC",
                    "El certificado recibido no es de esta empresa.", null);
        }
        _almacen.GuardarCertificado(nuevo, huella);
    }

    private async Task AsegurarBloquesAsync(string[] tipos, CancellationToken ct)
    {
        var r = await Api().PrestamosAsync(tipos, ct);
        _almacen.GuardarBloques(r.Prestamos);
    }

    /// <summary>
    /// The caller must dispose the result. A CryptographicException means the key no longer matches
    /// the stored package.
    /// </summary>
    public SytaNor.Core.Seguridad.ContenidoCertificado? AbrirCertificado()
    {
        var guardado = _almacen.LeerCertificado();
        return guardado is null ? null
            : SytaNor.Core.Seguridad.PaqueteCertificado.Abrir(guardado.Sellado, guardado.Aad, _llave.Descifrar);
    }

    public EstadoCaja Estado()
    {
        Bootstrap? boot = null;
        var json = _almacen.LeerConfig(Claves.Bootstrap);
        if (json is not null)
        {
            // Malformed stored JSON is ignored, and the fields that depend on it stay null.
            try { boot = System.Text.Json.JsonSerializer.Deserialize<Bootstrap>(json, BrariVikJson.Opciones); }
            catch (System.Text.Json.JsonException) {}
        }

        var guardado = _almacen.LeerCertificado();
        CertificadoResumen? resumen = null;
        if (guardado is not null)
        {
            // Records whether the stored package still opens with the current key. Any exception
            // counts as not usable, and the summary is still returned.
            bool ok;
            try
            {
                using var abierto = SytaNor.Core.Seguridad.PaqueteCertificado.Abrir(
                    guardado.Sellado, guardado.Aad, _llave.Descifrar);
                ok = true;
            }
            catch { ok = false; }
            resumen = new CertificadoResumen(guardado.Serial, guardado.Vence,
                guardado.Emisor.Ambiente, guardado.Emisor.RazonSocial, ok);
        }

        var vinculada = EstaVinculada;
        var servidor  = _almacen.LeerConfig(Claves.Servidor);
        var cajaNom   = _almacen.LeerConfig(Claves.CajaNombre);
        var empresa   = boot?.Empresa?.NombreComercial ?? boot?.Empresa?.RazonSocial;
        var rnc       = boot?.Empresa?.Rnc;
        var enLinea   = _enLinea;
        DateTimeOffset? ultimaSync = DateTimeOffset.TryParse(
            _almacen.LeerConfig(Claves.UltimaSync), out var u) ? u : null;
        var ultimoError = _almacen.LeerConfig(Claves.UltimoError);
        var catalogo  = _almacen.ContarCatalogo();
        var bloques   = _almacen.Bloques();
        var firmaLocal = boot?.Fiscal.FirmaLocalDisponible ?? false;
        var pendientes = Subida?.Pendientes() ?? 0;
        var ultimoErrorSubida = UltimaSubida?.UltimoError;

        return new EstadoCaja(vinculada, servidor, cajaNom, empresa, rnc,
            enLinea, ultimaSync, ultimoError,
            catalogo, resumen, bloques, firmaLocal, pendientes, ultimoErrorSubida,
            EstaRevocada);
    }

    public IReadOnlyList<AlertaCaja> Alertas()
    {
        Bootstrap? boot = null;
        var json = _almacen.LeerConfig(Claves.Bootstrap);
        if (json is not null)
        {
            try { boot = System.Text.Json.JsonSerializer.Deserialize<Bootstrap>(json, BrariVikJson.Opciones); }
            catch (System.Text.Json.JsonException) {}
        }
        // Status and alerts are computed from the same stored bootstrap, using the current local
        // time.
        return AlertasCaja.Calcular(Estado(), boot?.Alertas, DateTimeOffset.Now);
    }

    /// <summary>
    /// Whitespace is removed first, so the same key with CRLF or LF line endings gives the same
    /// lowercase hex SHA-256 fingerprint.
    /// </summary>
    public static string HuellaPem(string pem)
    {
        var limpio = new string(pem.Where(c => !char.IsWhiteSpace(c)).ToArray());
        return Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(limpio)));
    }
}

/// <summary>
/// Thrown by VerificarPendientes. Cantidad is the number of sales still waiting to upload.
/// </summary>
public sealed class PendientesSinSubirException : InvalidOperationException
{
    public int Cantidad { get; init; }
}
