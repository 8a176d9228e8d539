/*
 * Immutable record pairing a Recurso string with a numeric Id.
 */
namespace SytaNor.Core.Api
{
    public sealed record BajaDto(string Recurso, long Id);
}
