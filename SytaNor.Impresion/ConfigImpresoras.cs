/*
 * Settings for the ticket printer, the matrix printer and the print intensity.
 */
namespace SytaNor.Impresion;

public sealed record ConfigImpresoras(
    string? Ticket,
    string? Matricial,
    Intensidad Intensidad = Intensidad.Normal);
