
namespace SytaNor.Core.Api;

/// <summary>Resultado de buscar una factura por NCF.</summary>
public sealed record FacturaRemota(
    string Uuid,
    string Numero,
    string Encf,
    string Fecha,
    ClienteRef Cliente,
    decimal Total,
    decimal Devuelto,
    bool Credito,
    List<LineaFacturaRemota> Lineas
);
