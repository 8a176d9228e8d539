/*
 * Immutable record holding two long values, Factura and Nota.
 */
namespace SytaNor.Core.Api;

public sealed record NumeracionDto(long Factura, long Nota);
