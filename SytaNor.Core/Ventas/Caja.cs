namespace SytaNor.Core.Ventas;

/// <summary>Un turno de caja.</summary>
public sealed record Turno(string Uuid, long UserId, string Usuario, DateTimeOffset AbiertoEn,
                           decimal Fondo, string Estado, DateTimeOffset? CerradoEn = null,
                           decimal? Contado = null, decimal? Esperado = null);

/// <summary>Un movimiento de efectivo dentro de un turno.</summary>
public sealed record MovimientoCaja(string Uuid, string TurnoUuid, string Tipo, decimal Monto,
                                    string Descripcion, long UserId, DateTimeOffset Fecha)
{
    /// <summary>Tipos admitidos.</summary>
    public static readonly string[] Tipos = { "INGRESO", "EGRESO", "RETIRO" };
}
