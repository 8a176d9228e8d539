using SytaNor.Core.Api;

namespace SytaNor.Core.Abstracciones;

// Bloque de una secuencia de comprobantes reservado por una caja. Codigo es Serie + Tipo, salvo en
// la serie "E", donde es solo el Tipo. Restantes cuenta los números que quedan desde Siguiente
// hasta Hasta, ambos incluidos.
public sealed record BloqueNcf(string Uuid, string Tipo, string Serie, long Desde, long Hasta,
                               long Siguiente, string FechaVencimiento)
{
    /// <summary>
    /// Clamped at zero, so an exhausted block never reports a negative count. For example, Hasta
    /// 100 and Siguiente 96 leave 5.
    /// </summary>
    public long Restantes => Math.Max(0L, Hasta - Siguiente + 1);
    public string Codigo => Serie == "E" ? Tipo : Serie + Tipo;

    /// <summary>
    /// Series "E" pads the sequence to ten digits and other series to eight. For example, Serie
    /// "B", Tipo "01" and secuencia 42 give "B0100000042". A longer number is printed whole, not
    /// cut.
    /// </summary>
    public string Formatear(long secuencia) => Serie == "E"
        ? $"{Serie}{Tipo}{secuencia:D10}"
        : $"{Serie}{Tipo}{secuencia:D8}";
}

// Almacén local del equipo: configuración, catálogo, certificado y bloques NCF.
public interface IAlmacenLocal
{
    // Lectura/escritura simple de config.
    string? LeerConfig(string clave);
    void GuardarConfig(string clave, string valor);
    void GuardarConfig(IReadOnlyDictionary<string, string> valores);   // lote

    // Cache incremental por recurso.
    string? Cursor(string recurso);
    void AplicarProductos(IReadOnlyList<ProductoDto> items, string cursor);
    void AplicarClientes(IReadOnlyList<ClienteDto> items, string cursor);
    void AplicarStock(IReadOnlyList<StockDto> items, string cursor);
    void AplicarBajas(IReadOnlyList<BajaDto> items, string cursor);
    IReadOnlyDictionary<string, long> ContarCatalogo();

    // Certificado y bloques NCF.
    void GuardarCertificado(RespuestaCertificado r, string huellaLlave);
    CertificadoGuardado? LeerCertificado();
    void GuardarBloques(IEnumerable<PrestamoDto> bloques);
    IReadOnlyList<BloqueNcf> Bloques();

    // Olvida la vinculación de este equipo.
    void LimpiarVinculacion();

    // Vacía los datos de la empresa, salvo las claves de config indicadas.
    void ReiniciarDatosDeEmpresa(IReadOnlyCollection<string> clavesQueSeConservan);

    // Hace una copia de respaldo del almacén.
    string Respaldar(string motivo);

    // Pendientes de la cola local que aún no se han subido.
    int PendientesDeSubir();

    // Sube un contador hasta, como poco, el mínimo indicado.
    void AsegurarContadorMinimo(string clave, long minimo);
}
