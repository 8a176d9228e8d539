/*
 * Manages the cash shift against the local sales store. A shift opens with a starting float. Cash
 * movements and the summary both need the open shift. Closing takes the summary first and is
 * refused while any sale still waits for its signature. Opening and movements stamp the business
 * clock from Ahora and round amounts to two places with CalculoVenta.R2.
 */
using SytaNor.Core.Abstracciones;

namespace SytaNor.Core.Ventas;

public sealed partial class ServicioVenta
{
    public Turno? TurnoAbierto() => _ventas.TurnoAbierto();

    /// <summary>Toda operación con dinero o fiscal pasa por aquí: una caja desvinculada
    /// en el ERP ya no puede vender.</summary>
    public void NoRevocada()
    {
        // Only the presence of the key is checked, not its value.
        if (_local.LeerConfig("revocada") != null)
            throw new VentaException("Esta caja fue desvinculada en el ERP. Ya no puede vender; se están entregando las ventas pendientes. Vincúlela de nuevo para seguir.");
    }

    public Turno AbrirTurno(long userId, string usuario, decimal fondo)
    {
        NoRevocada();
        if (fondo < 0m) throw new VentaException("El fondo inicial no puede ser negativo.");
        // A second open shift is refused, so movements, summaries and sales all resolve to the
        // single shift TurnoAbierto returns.
        if (_ventas.TurnoAbierto() != null) throw new VentaException("Ya hay un turno abierto en esta caja.");

        var turno = new Turno(Guid.NewGuid().ToString(), userId, usuario, Ahora(), CalculoVenta.R2(fondo),
            "ABIERTO", null, null, null);
        _ventas.AbrirTurno(turno);
        return turno;
    }

    public MovimientoCaja RegistrarMovimiento(string tipo, decimal monto, string descripcion, long userId)
    {
        var turno = _ventas.TurnoAbierto() ?? throw new VentaException("No hay turno abierto.");
        if (!MovimientoCaja.Tipos.Contains(tipo)) throw new VentaException("Tipo de movimiento inválido.");
        if (monto <= 0m) throw new VentaException("El monto debe ser mayor que cero.");
        if (string.IsNullOrWhiteSpace(descripcion)) throw new VentaException("Indique el motivo del movimiento.");

        var mov = new MovimientoCaja(Guid.NewGuid().ToString(), turno.Uuid, tipo, CalculoVenta.R2(monto),
            descripcion.Trim(), userId, Ahora());
        _ventas.RegistrarMovimiento(mov);
        return mov;
    }

    public ResumenTurno Resumen()
    {
        var turno = _ventas.TurnoAbierto() ?? throw new VentaException("No hay turno abierto.");
        return _ventas.Resumen(turno.Uuid, FormasPago());
    }

    public ResumenTurno CerrarTurno(decimal? contado)
    {
        var resumen = Resumen();
        // This runs after Resumen, so a missing shift is reported first. Pending signatures from
        // any shift block closing, because PendientesDeFirma takes no shift id.
        if (_ventas.PendientesDeFirma().Count > 0)
            throw new VentaException("Hay ventas sin firmar. Reintente la firma antes de cerrar.");
        _ventas.CerrarTurno(resumen.Turno.Uuid, contado is decimal c ? CalculoVenta.R2(c) : null, resumen.Esperado);
        return resumen;
    }
}
