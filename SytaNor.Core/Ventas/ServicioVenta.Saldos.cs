using SytaNor.Core.Api;

namespace SytaNor.Core.Ventas;

public sealed partial class ServicioVenta
{
    /// <summary>
    /// Called on every use. Returning null means offline, and the credit-note methods then refuse
    /// the operation rather than queue it.
    /// </summary>
    public Func<BrariVikCliente?> Api { get; set; } = () => null;

    /// <summary>Saldo de una nota de crédito (NCF tipo 04) en el ERP. Solo lectura. Sin
    /// conexión o si el servidor no la conoce lanza <see cref="VentaException"/> con un
    /// mensaje amable, así el cajero sabe que no se puede usar.</summary>
    public async Task<NotaCreditoSaldo> ConsultarNotaCreditoAsync(string ncf, CancellationToken ct = default)
    {
        var api = Api() ?? throw new VentaException(
            "Usar una nota de crédito requiere conexión con el servidor.");
        try
        {
            return await api.NotaCreditoAsync(ncf, ct);
        }
        catch (BrariVikApiException ex) when (ex.EsDeRed)
        {
            throw new VentaException("Sin conexión: no se puede usar la nota de crédito ahora.");
        }
        catch (BrariVikApiException ex)
        {
            // El mensaje del ERP ya viene en español y lo muestra la interfaz: pasarlo tal cual.
            throw new VentaException(ex.Message);
        }
    }

    /// <summary>Reserva saldo de una nota de crédito para esta venta en el ERP y lo
    /// recuerda para validar el cobro. Sin conexión → no se puede usar.</summary>
    public async Task<ReservaNotaCredito> ReservarNotaCreditoAsync(string ncf, decimal monto,
        string ventaUuid, CancellationToken ct = default)
    {
        NoRevocada();
        var api = Api() ?? throw new VentaException(
            "Usar una nota de crédito requiere conexión con el servidor.");
        try
        {
            // The amount is rounded to cents before sending. What gets remembered is the NCF and
            // amount the ERP returns, not the ones requested.
            var r = await api.ReservarNotaCreditoAsync(ncf, CalculoVenta.R2(monto), ventaUuid, ct);
            // Keyed by the upper-cased NCF so ValidarPagoConNota, which trims and upper-cases the
            // reference, finds it. Reserving the same note again for the same sale overwrites the
            // amount instead of adding to it.
            _reservas[(ventaUuid, r.Ncf.ToUpperInvariant())] = r.Monto;
            return r;
        }
        catch (BrariVikApiException ex) when (ex.EsDeRed)
        {
            throw new VentaException("Sin conexión: no se puede usar la nota de crédito ahora.");
        }
        catch (BrariVikApiException ex)
        {
            throw new VentaException(ex.Message);
        }
    }

    /// <summary>Desde este total la factura de consumo debe identificar al comprador.</summary>
    public const decimal TopeConsumoSinIdentificar = 250_000m;

    private void ValidarPagoConNota(SolicitudVenta s,
        IReadOnlyCollection<FormaPagoCaja> formas)
    {
        var nc = formas.FirstOrDefault(f => f.Codigo == CodigoNotaCredito);
        // Nothing to check when no payment method has the credit-note code or this sale pays
        // nothing with it.
        if (nc == null || !s.Pagos.TryGetValue(nc.Id, out var monto) || monto <= 0) return;

        var ncf = s.Referencias?.GetValueOrDefault(nc.Id)?.Trim().ToUpperInvariant();
        // A reservation must exist for this sale's Uuid and NCF. The 0.001 tolerance means a
        // reserved 100.00 accepts a payment of 100.001 and rejects 100.002.
        if (string.IsNullOrEmpty(ncf) || s.Uuid == null
            || !_reservas.TryGetValue((s.Uuid, ncf), out var reservado)
            || reservado + 0.001m < monto)
            throw new VentaException(
                "El pago con nota de crédito no está reservado. Aplique la nota de nuevo (requiere conexión).");
    }
}
