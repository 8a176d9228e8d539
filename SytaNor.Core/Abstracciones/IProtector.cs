namespace SytaNor.Core.Abstracciones;

// Protección en reposo de datos del equipo.
public interface IProtector
{
    byte[] Proteger(byte[] datos);
    /// <summary>
    /// Reverses Proteger and takes only bytes that Proteger produced.
    /// </summary>
    byte[] Desproteger(byte[] protegido);
}
