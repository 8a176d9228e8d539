using System.Text.Json;

namespace SytaNor.Core.Api;

/// <summary>Línea de movimiento devuelta por el ERP.</summary>
public sealed record LineaMovimientoErp(
    long     ProductoId,
    string   Codigo,
    string   Descripcion,
    decimal  Cantidad,
    decimal  Costo,
    decimal  Existencia
);

/// <summary>Movimiento de inventario devuelto por el ERP.</summary>
public sealed record MovimientoInventarioErp(
    long                    Id,
    string                  NumeroDocumento,
    string                  Fecha,
    string                  Tipo,
    string                  Motivo,
    decimal                 TotalCosto,
    List<LineaMovimientoErp> Lineas
);

/// <summary>Resultado del ajuste de inventario del ERP.</summary>
public sealed record AjusteInventarioErp(
    List<MovimientoInventarioErp> Movimientos,
    bool SinDiferencias = false,
    bool YaExistia = false
);

/// <summary>Estado mínimo del turno reportado por el ERP para diagnóstico.</summary>
public sealed record EstadoTurnoErp(string? Estado);
