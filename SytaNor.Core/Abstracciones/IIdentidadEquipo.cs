namespace SytaNor.Core.Abstracciones;

// Identificador de equipo por hardware y nombre del equipo.
public interface IIdentidadEquipo
{
    string HardwareUuid { get; }
    /// <summary>
    /// May be null, unlike HardwareUuid, so callers must handle a missing name.
    /// </summary>
    string? NombreEquipo { get; }
}
