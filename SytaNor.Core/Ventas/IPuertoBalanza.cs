namespace SytaNor.Core.Ventas;

// Enlace con la balanza.
public interface IPuertoBalanza : IDisposable
{
    /// <summary>
    /// Sends raw bytes with no return value. Replies arrive separately through Recibido.
    /// </summary>
    void Escribir(byte[] datos);

    // Llega un marco recibido de la balanza.
    event Action<byte[]>? Recibido;
}
