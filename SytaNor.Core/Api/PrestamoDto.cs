/*
 * Immutable record of text and numeric fields; ConsumidoHasta is nullable, so it can be absent
 * rather than zero.
 */
namespace SytaNor.Core.Api
{
    public sealed record PrestamoDto
    (
        string Uuid,
        string Tipo,
        string Serie,
        long Desde,
        long Hasta,
        long? ConsumidoHasta,
        string Primero,
        string Ultimo,
        string FechaVencimiento
    );
}
