namespace SytaNor.Core.Sincronizacion;

/// <summary>
/// Lo que se recibió al actualizar el catálogo, recurso por recurso.
/// </summary>
/// <remarks>
/// <para>Por qué un registro propio y no reutilizar el de subidas:</para>
/// <para>
/// <c>SytaNor.Core.Sincronizacion.ResultadoSincronizacion</c> ya significa
/// "de lo que se SUBIÓ, qué llegó y qué falló". Aquí es al revés: son
/// registros que el SERVIDOR mandó y que este equipo aplicó. Nombres
/// distintos para que un <c>Cobradas</c> o un <c>Fallaron</c> no se
/// confundan en el panel.
/// </para>
/// </remarks>
public sealed record ResultadoCatalogo(
    IReadOnlyDictionary<string, int> Recibidos,
    DateTimeOffset Terminado)
{
    /// <summary>Todos los registros recibidos, de cualquier recurso.</summary>
    public int Total => Recibidos.Values.Sum();
}
