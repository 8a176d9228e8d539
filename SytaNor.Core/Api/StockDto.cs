/*
 * Immutable record pairing a product id with a decimal quantity.
 */
namespace SytaNor.Core.Api
{
    public sealed record StockDto(long ProductoId, decimal Cantidad);
}
