namespace SytaNor.Core.Ventas;

/// <summary>Catálogo de forma de pago (01 EFECTIVO, 04 CRÉDITO NOTA).</summary>
public sealed record FormaPagoCaja(long Id, string Codigo, string Descripcion);

/// <summary>Resultado del neteo: cobrado por forma, estado registrable y saldo pendiente.</summary>
public sealed record ResultadoPagos(
    IReadOnlyDictionary<long, decimal> Pagos,
    decimal Recibido,
    decimal Cambio,
    decimal Credito,
    decimal Saldo,
    string EstadoPago
);

public static class DistribucionPagos
{
    public const string Efectivo = "01";
    public const string Credito = "04";

    /// <summary>
    /// Neteo exacto en centavos: el cambio sale SOLO del efectivo (no del banco ni de la nota de crédito),
    /// la nota de crédito no cuenta como monto percibido y la faltante queda como saldo por cobrar.
    /// </summary>
    public static ResultadoPagos Netear(IReadOnlyDictionary<long, decimal> entregados,
                                         decimal total,
                                         IReadOnlyCollection<FormaPagoCaja> formas)
    {
        // Duplicate Ids in formas make ToDictionary throw.
        var codigo = formas.ToDictionary(f => f.Id, f => f.Codigo);
        var pagos = new Dictionary<long, long>(); // centavos por forma de pago

        foreach (var (id, monto) in entregados)
        {
            if (!codigo.ContainsKey(id)) throw new ArgumentException($"Forma de pago inválida (ID {id}).");
            // Rounds half away from zero, so 10.005 becomes 1001 cents.
            long cents = (long)Math.Round(monto * 100m, MidpointRounding.AwayFromZero);
            // Zero and negative amounts are dropped and never reach the result.
            if (cents > 0) pagos[id] = pagos.GetValueOrDefault(id) + cents;
        }

        long totalC = (long)Math.Round(total * 100m, MidpointRounding.AwayFromZero);
        long recC = pagos.Values.Sum();
        // Credit notes count toward covering the total here, though they are excluded from
        // collected amounts below.
        if (recC < totalC) throw new ArgumentException("El monto entregado no cubre el total de la venta.");

        long cambioC = recC - totalC;
        if (cambioC > 0)
        {
            var efectivoIds = pagos.Keys.Where(id => codigo[id] == Efectivo).ToList();
            // Change comes only from cash. With total 500, card 300 and cash 400, the 200 change
            // fits within the 400 cash and leaves cash at 200.
            if (efectivoIds.Sum(id => pagos[id]) < cambioC)
                throw new ArgumentException($"El cambio (RD$ {(decimal)cambioC / 100:N2}) supera el efectivo recibido. Ajuste tarjeta o transferencia al total.");
            long restante = cambioC;
            foreach (var id in efectivoIds)
            {
                long baja = Math.Min(pagos[id], restante);
                pagos[id] -= baja;
                restante -= baja;
                if (pagos[id] == 0) pagos.Remove(id);
                if (restante == 0) break;
            }
        }

        // Measured after change is removed, and change never reduces credit notes.
        long creditoOriginalC = pagos.Where(p => codigo[p.Key] == Credito).Sum(p => p.Value);
        long aplicadoC = pagos.Values.Sum() - creditoOriginalC; // montos realmente percibidos
        long saldoC = totalC - aplicadoC;
        // A shortfall of up to 5 cents still counts as settled. A sale covered only by credit
        // notes has aplicadoC 0 and is PENDIENTE.
        string estado = saldoC <= 5 ? "SALDADA" : aplicadoC > 0 ? "PARCIAL" : "PENDIENTE";

        return new ResultadoPagos(
            pagos.ToDictionary(p => p.Key, p => p.Value / 100m),
            recC / 100m,
            cambioC / 100m,
            creditoOriginalC / 100m,
            Math.Max(0, saldoC) / 100m,
            estado);
    }
}
