/*
 * Immutable record pairing a category's long Id with its Nombre.
 */
namespace SytaNor.Core.Api;

public sealed record CategoriaDto(long Id, string Nombre);
