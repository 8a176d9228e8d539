/*
 * Immutable alert record: Codigo, Nivel and Titulo are required, while the other fields default to
 * null.
 */
namespace SytaNor.Core.Api;

public sealed record AlertaDto(
    string Codigo,
    string Nivel,
    string Titulo,
    string? Detalle = null,
    int? Cantidad = null,
    string? Tipo = null);
