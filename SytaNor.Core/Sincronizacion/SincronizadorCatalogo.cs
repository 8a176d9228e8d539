using SytaNor.Core.Abstracciones;
using SytaNor.Core.Api;

namespace SytaNor.Core.Sincronizacion;

/// <summary>
/// Baja el catálogo del servidor a la base local y la deja lista para vender.
/// </summary>
/// <remarks>
/// <para>
/// Sin esto el POS no se entera de lo que cambió en el servidor — un
/// producto nuevo, un precio corregido, un cliente dado de alta por otro
/// cajero.
/// </para>
/// <para>
/// Lo primero que se baja son productos y clientes: sin la lista de
/// clientes no hay RNC que salga en el comprobante de la tarde. El stock
/// y las bajas van al final y no son críticos para seguir vendiendo un
/// artículo ya existente.
/// </para>
/// </remarks>
public sealed class SincronizadorCatalogo
{
    /// <summary>
    /// Orden en que se piden los recursos.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Productos y clientes primero: con esos dos ya se puede vender y
    /// facturar. Stock y bajas al final — un inventario atrasado no detiene
    /// una venta, y si esto se corta a la mitad no conviene haberse quedado
    /// sin RNC para el comprobante de la tarde por falta de un listado de
    /// existencias.
    /// </para>
    /// </remarks>
    public static readonly string[] Orden = ["productos", "clientes", "stock", "bajas"];

    /// <summary>
    /// Tope de páginas por recurso.
    /// </summary>
    /// <remarks>
    /// <para>
    /// El tope existe para un servidor cuyo cursor jamás acaba. Sin él se
    /// pide sin fin cada vez que el operador toca el botón. Diez mil páginas
    /// de mil filas son diez millones de productos — por encima de eso no es
    /// un catálogo, es un bucle.
    /// </para>
    /// <para>
    /// Un recurso medido de verdad lleva <c>HayMas</c> muy por debajo de
    /// este tope.
    /// </para>
    /// </remarks>
    private const int MaxPaginasPorRecurso = 10_000;

    private readonly BrariVikCliente _api;
    private readonly IAlmacenLocal _almacen;
    private readonly int _limitePagina;

    /// <param name="api">Cliente de la API (<c>/sytanor</c>).</param>
    /// <param name="almacen">Base local donde se aplican los registros.</param>
    /// <param name="limitePagina">
    /// Registros por página.
    /// </param>
    public SincronizadorCatalogo(BrariVikCliente api, IAlmacenLocal almacen, int limitePagina = 1000)
    {
        _api = api;
        _almacen = almacen;
        _limitePagina = limitePagina;
    }

    /// <summary>
    /// Recorre los cuatro recursos en orden y deja la base local al día con
    /// lo que respondió el servidor.
    /// </summary>
    /// <param name="progreso">
    /// Total recibido hasta ahora, una entrega por página. Lo lee la pantalla
    /// para que el operador vea que no se colgó.
    /// </param>
    public async Task<ResultadoCatalogo> SincronizarAsync(
        IProgress<string>? progreso = null,
        CancellationToken ct = default)
    {
        // The counts are keyed by resource name. If any request or apply throws, no result is
        // returned, but the pages handled before that have already been passed to the store.
        var recibidos = new Dictionary<string, int>();

        // A name added to Orden without a matching arm is recorded as zero received.
        foreach (var recurso in Orden)
            recibidos[recurso] = recurso switch
            {
                "productos" => await RecorrerAsync<ProductoDto>(recurso, _almacen.AplicarProductos, progreso, ct),
                "clientes" => await RecorrerAsync<ClienteDto>(recurso, _almacen.AplicarClientes, progreso, ct),
                "stock" => await RecorrerAsync<StockDto>(recurso, _almacen.AplicarStock, progreso, ct),
                "bajas" => await RecorrerAsync<BajaDto>(recurso, _almacen.AplicarBajas, progreso, ct),
                _ => 0,
            };

        // The stamp is taken after the last resource, in local time with its offset, so Terminado
        // marks the end of the whole pass.
        return new ResultadoCatalogo(recibidos, DateTimeOffset.Now);
    }

    private async Task<int> RecorrerAsync<T>(
        string recurso,
        Action<IReadOnlyList<T>, string> aplicar,
        IProgress<string>? progreso,
        CancellationToken ct)
    {
        var total = 0;

        // El cursor sale de la base, no de cero: arrancar de cero sería reabajar
        // todo el recurso en cada toque del botón.
        var cursor = _almacen.Cursor(recurso);
        // Reaching the cap ends this resource with the count so far and moves on to the next one.
        for (var pagina = 0; pagina < MaxPaginasPorRecurso; pagina++)
        {
            var respuesta =
                await _api.CatalogoAsync<T>(recurso, cursor, _limitePagina, ct);

            // Se aplica solo si llegaron registros o cambió el cursor.
            if (respuesta.Items.Count > 0 || respuesta.Cursor != cursor)
            {
                // The items and the new cursor go to the store together, page by page. A pass cut
                // short has already handed over every earlier page.
                aplicar(respuesta.Items, respuesta.Cursor);
                total += respuesta.Items.Count;
                cursor = respuesta.Cursor;
            }

            // Empty pages before the first record report nothing, so a resource with no changes
            // shows no progress. Later pages report the running total even when they are empty.
            if (total > 0)
                progreso?.Report($"{recurso}: {total}");

            // Only HayMas ends the paging. An empty page with HayMas set asks for the same cursor
            // again.
            if (!respuesta.HayMas) break;
        }
        return total;
    }
}
