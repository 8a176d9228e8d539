namespace SytaNor.Core.Abstracciones;

// Clave propia de la caja.
public interface ILlaveCaja
{
    // Clave pública en PEM.
    string PemPublica();

    // Descifra un contenido envuelto con la clave de la caja.
    byte[] Descifrar(byte[] envuelto);

    // Borra la clave de la caja.
    void Eliminar();
}
