namespace SytaNor.Core.Api;

// Serie / lote registrado de un artículo.
// Codigo es la serie concreta. FechaVencimiento es opcional.
public sealed record SerieDto(
    string Codigo,
    string? Descripcion = null,
    string? FechaVencimiento = null);
