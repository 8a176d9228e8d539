using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaNor.Core.Clientes;

using SytaNor.Core.Api;
using SytaNor.Core.Ventas;

/// <summary>Solicitud del diálogo "Nuevo cliente" desde la caja.</summary>
public sealed record SolicitudCliente(string Nombre, string RncCedula, string Telefono,
    string Email, string Direccion, string TipoComprobante = null,
    string RazonSocial = null);

/// <summary>Resultado de crear: el cliente, si quedó en el ERP o solo local, y avisos al usuario.</summary>
public sealed record ClienteCreado(ClienteLocal Cliente, bool EnLinea, bool Existente, string Aviso);

/// <summary>Alta de clientes y consulta a la DGII desde la caja.
/// Si no hay red el cliente se guarda solo aquí y sube al ERP al sincronizar.</summary>
public sealed class ServicioClientes
{
    private readonly IAlmacenClientes _almacen;

    public ServicioClientes(IAlmacenClientes almacen)
    {
        _almacen = almacen;
        // The default factory returns null, so the service works offline until Api is set.
        Api = () => null;
        TiempoEnLinea = TimeSpan.FromSeconds(8);
    }

    /// <summary>Cliente de red: null → solo modo offline (crea local y cola).</summary>
    public Func<BrariVikCliente> Api { get; set; }

    /// <summary>Tiempo máximo de espera por el ERP en el alta en línea; al vencer se guarda en local y se
    /// reintenta después (idempotente por UUID).</summary>
    public TimeSpan TiempoEnLinea { get; set; }

    /// <summary>Crea (o reutiliza por RNC) un cliente. Sin internet guarda en local y avisa. Idempotente por
    /// UUID: reintentar no duplica.</summary>
    public async Task<ClienteCreado> CrearAsync(SolicitudCliente s, long userId, CancellationToken ct = default)
    {
        var nombre = (s.Nombre ?? "").Trim().ToUpperInvariant();
        if (nombre.Length == 0) throw new VentaException("Escriba el nombre del cliente.");
        if (nombre.Length > 150) throw new VentaException("El nombre es muy largo (máximo 150 caracteres).");

        var rnc = RncCedula.Normalizar(s.RncCedula);
        string aviso = null;
        if (rnc != null)
        {
            // The check-digit test runs before the length test, and only on 9 digits.
            if (rnc.Length == 9 && !RncCedula.RncValido(rnc))
                throw new VentaException($"El RNC {rnc} no es válido (dígito verificador). Revíselo.");
            if (rnc.Length != 9 && rnc.Length != 11)
                throw new VentaException("El RNC debe tener 9 dígitos o la cédula 11 (sin guiones).");
            // An invalid cédula only warns; an invalid RNC is rejected.
            if (rnc.Length == 11 && !RncCedula.CedulaValida(rnc))
                aviso = "La cédula no pasa el dígito verificador; confírmela con el documento.";

            // Idempotencia local: mismo RNC ya en este punto de venta → se reutiliza, no se duplica.
            var existente = _almacen.ClientePorRnc(rnc);
            // This returns before the comprobante checks run, so the stored record comes back
            // unchanged. EnLinea is taken from Id > 0.
            if (existente is not null)
                return new ClienteCreado(existente, existente.Id > 0, true, null);
        }

        // Tipo de comprobante: se normaliza y, si el tipo lo exige, el cliente debe tener RNC o cédula.
        string tipo = null;
        if (!string.IsNullOrWhiteSpace(s.TipoComprobante))
        {
            tipo = Comprobantes.Normalizar(s.TipoComprobante)
                   ?? throw new VentaException($"Tipo de comprobante no válido: {s.TipoComprobante}.");
            if (Comprobantes.RequiereRnc(tipo) && rnc == null)
                throw new VentaException($"Para {Comprobantes.Nombres[tipo]} (E{tipo}) el cliente necesita RNC o cédula.");
        }
        var razon = Recortar(s.RazonSocial?.ToUpperInvariant(), 150);

        var limpio = new SolicitudCliente(nombre, rnc,
            Telefono: Recortar(s.Telefono, 30), Email: Recortar(s.Email, 150), Direccion: Recortar(s.Direccion, 255),
            TipoComprobante: tipo, RazonSocial: razon);
        // One UUID serves both the remote call and the local fallback, so a record saved after a
        // timeout carries the same key the ERP may already have.
        var uuid = Guid.NewGuid().ToString();
        var api = Api();
        if (api is not null)
        {
            // This ends at whichever comes first, caller cancellation or TiempoEnLinea (8 s by
            // default).
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limite.CancelAfter(TiempoEnLinea);
            // Network failures and any status ≥ 500 fall through to the local save. A timeout of
            // the limit does too, but caller cancellation propagates. Other API errors reach the
            // user.
            try
            {
                var remoto = await api.CrearClienteAsync(uuid, limpio, userId, limite.Token);
                return new ClienteCreado(_almacen.GuardarClienteRemoto(remoto),
                    EnLinea: true, Existente: remoto.Existente, Aviso: aviso);
            }
            catch (BrariVikApiException ex) when (ex.EsDeRed || ex.Status >= 500)
            {
                // sin red o timeout/error del servidor: el alta queda encolada en local (mismo UUID)
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // timeout del límite (la cancelación de la caja sí se respeta): se guarda en local
            }
            catch (BrariVikApiException ex)
            {
                throw new VentaException(ex.Message);
            }
        }

        // This is reached when Api() returns null or after a caught network, server or timeout
        // failure.
        var local = _almacen.CrearClienteLocal(uuid, limpio, userId);
        return new ClienteCreado(local, EnLinea: false, Existente: false,
            Aviso: aviso ?? "Sin conexión: el cliente se creó en esta caja y subirá al ERP al sincronizar.");
    }

    /// <summary>Ficha DGII de un RNC/cédula para llenar el diálogo. Solo en línea.</summary>
    public async Task<PadronDgii> PadronAsync(string rncCedula, CancellationToken ct = default)
    {
        var limpio = RncCedula.Normalizar(rncCedula) ?? throw new VentaException("Escriba el RNC o la cédula.");
        // Any 11-digit value passes here without the Luhn check. A 9-digit value must pass the RNC
        // check digit.
        if (!RncCedula.Valido(limpio))
            throw new VentaException($"El RNC/cédula {limpio} no es válido.");
        var api = Api() ?? throw new VentaException("Consultar la DGII requiere conexión.");
        try
        {
            return await api.PadronAsync(limpio, ct);
        }
        catch (BrariVikApiException ex) when (ex.EsDeRed)
        {
            // Only status 0, 502, 503 or 504 counts as lost connection. Other server errors keep
            // their own message.
            throw new VentaException("Sin conexión: no se puede consultar la DGII ahora.");
        }
        catch (BrariVikApiException ex)
        {
            throw new VentaException(ex.Message);
        }
    }

    private static string Recortar(string v, int max)
        => string.IsNullOrWhiteSpace(v) ? null : (v.Trim().Length <= max ? v.Trim() : v.Trim()[..max]);
}
