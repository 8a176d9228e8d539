/*
 * Drives the inventory screens through a CajaDePrueba against the test ERP server. It covers which
 * adjustments need a supervisor, creating and editing catalogs and products, and how a count
 * splits into entries and exits. Each test starts through EntrarAsync, which signs a user in and
 * sets the printers, so ImprimeAsync can check printed text. Stock changed on the server reaches
 * the register only by synchronization, so ExistenciaAsync polls the product by barcode until the
 * expected stock appears.
 */
using System.Text.Json;
using static SytaNor.Tests.ColasDePrueba;

namespace SytaNor.Tests.App;

/// <summary>
/// El inventario por el puente como lo pide la página: la pantalla, sus consultas, productos,
/// unidades y categorías, y los ajustes (entrada, salida, conteo) contra el sustituto de K-ERP.
/// </summary>
public class InventarioTests
{
    /// <summary>
    /// Barcodes of products 1 and 2, used to read their stock in the register after adjustments to
    /// those ids.
    /// </summary>
    const string Martillo = "7460000000011", Destornillador = "7460000000028";

    /// <summary>
    /// Every call gets a fresh uuid, so repeating the same lines creates a new adjustment; lines
    /// map to producto_id and cantidad.
    /// </summary>
    static object Ajuste(string tipo, params (long Producto, decimal Cantidad)[] lineas) => new
    {
        uuid = Guid.NewGuid().ToString(), tipo, motivo = "Prueba",
        lineas = lineas.Select(l => new { producto_id = l.Producto, cantidad = l.Cantidad }),
    };

    /// <summary>
    /// The caller owns the returned register and disposes of it with using.
    /// </summary>
    static async Task<CajaDePrueba> EntrarAsync(long usuario)
    {
        var caja = new CajaDePrueba();
        await caja.EntrarAsync(usuario);
        await caja.OkAsync("guardarImpresoras", new { ticket = "POS80", matricial = "MATRICIAL" });
        return caja;
    }

    static async Task<JsonElement> ProductoAsync(CajaDePrueba caja, string codigo) => await caja.OkAsync("productoPorCodigo", new { codigo });

    /// <summary>Espera a que la caja tenga esa existencia (la trae la sincronización).</summary>
    static async Task ExistenciaAsync(CajaDePrueba caja, string codigo, decimal esperada)
    {
        decimal? stock = null;
        // Up to 150 reads 100 ms apart (about 15 s); the delay sits in the increment, so the first
        // read happens at once. On timeout the assert shows the last value read.
        for (int i = 0; i < 150 && stock != esperada; i++, await Task.Delay(100))
            stock = (await ProductoAsync(caja, codigo)).GetProperty("stock").GetDecimal();
        Assert.Equal(esperada, stock);
    }

    [Fact]
    public async Task UnaEntradaAprobada_MueveLaExistenciaQueLaCajaSincroniza_YUnaSalidaPideOtraAprobacion()
    {
        using var caja = await EntrarAsync(2);
        // Entering 6 units of product 1 needs a supervisor for INVENTARIO; the approved print
        // shows EI-000001 and "Queda: 30", so the product started at 24.
        var entrada = Ajuste("ENTRADA", (1, 6));
        var error = await caja.ErrorAsync("invAjustar", new { ajuste = entrada });
        Assert.Equal(("REQUIERE_SUPERVISOR", "INVENTARIO"), (error.GetProperty("codigo").GetString(), error.GetProperty("accion").GetString()));

        var token = await caja.SupervisoraAsync("INVENTARIO");
        var r = await ImprimeAsync(caja, "POS80", "invAjustar", new { ajuste = entrada, autorizacion = token, imprimir = true },
            "ENTRADA DE INVENTARIO", "EI-000001", "Queda: 30");
        var linea = r.GetProperty("r").GetProperty("movimientos")[0].GetProperty("lineas")[0];
        Assert.Equal(30m, linea.GetProperty("existencia").GetDecimal());
        await ExistenciaAsync(caja, Martillo, 30);

        // La aprobación vale para más entradas de este cajero, no para una salida.
        await caja.OkAsync("invAjustar", new { ajuste = Ajuste("ENTRADA", (1, 2)) });
        // The second entry of 2 units goes through with no token and raises 30 to 32.
        await ExistenciaAsync(caja, Martillo, 32);
        // An exit is refused even after the entry approval, with its own supervisor message.
        error = await caja.ErrorAsync("invAjustar", new { ajuste = Ajuste("SALIDA", (1, 1)) });
        Assert.Equal("Hacer una salida de inventario requiere un supervisor.", error.GetProperty("mensaje").GetString());
    }

    [Fact]
    public async Task LaPantallaAbiertaPorElSupervisor_DaConsultasYProductosNuevosQueLaCajaVende()
    {
        using var caja = await EntrarAsync(2);
        // Inventory calls fail with OPERACION_INVALIDA until a PANTALLA token opens the screen;
        // after that, entering the inv_productos part reports the supervisor's name.
        var error = await caja.ErrorAsync("invCatalogos");
        Assert.Equal("OPERACION_INVALIDA", error.GetProperty("codigo").GetString());
        var token = await caja.SupervisoraAsync("PANTALLA");
        await caja.OkAsync("entrarPantalla", new { pantalla = "inventario", autorizacion = token });
        Assert.Equal("Ana Supervisora", (await caja.OkAsync("invEntrarParte", new { permiso = "inv_productos" })).GetProperty("supervisor").GetString());

        var catalogos = await caja.OkAsync("invCatalogos");
        Assert.Equal(5, catalogos.GetProperty("categorias").GetArrayLength());
        // The search text has surrounding spaces and lowercase and still matches exactly one
        // product, id 3 with 150 in stock.
        var cinta = (await caja.OkAsync("invBuscar", new { texto = " cinta negra " })).GetProperty("productos").EnumerateArray().Single();
        Assert.Equal((3L, 150m), (cinta.GetProperty("id").GetInt64(), cinta.GetProperty("existencia").GetDecimal()));
        Assert.Equal("CINTA AISLANTE NEGRA", (await caja.OkAsync("invFicha", new { id = 3 })).GetProperty("producto").GetProperty("descripcion").GetString());

        // The new unit and category ids are used in the product below.
        var unidad = (await caja.OkAsync("invCrearUnidad", new { nombre = "Rollo", abreviatura = "rl" })).GetProperty("unidad").GetProperty("id").GetInt64();
        var categoria = (await caja.OkAsync("invCrearCategoria", new { nombre = "Jardín" })).GetProperty("categoria").GetProperty("id").GetInt64();
        var producto = new
        {
            uuid = Guid.NewGuid().ToString(), codigo = "MANG-50", descripcion = "MANGUERA 50 PIES", precio = 900, impuesto_id = 1,
            unidad_medida_id = unidad, categoria_id = categoria, controla_stock = true, existencia_inicial = 12,
        };
        // An initial stock of 12 prints an inventory entry; the register then finds the product by
        // its code with the same id, price 900 and stock 12, without polling.
        var creado = await ImprimeAsync(caja, "POS80", "invGuardarProducto", new { producto, imprimir = true }, "ENTRADA DE INVENTARIO", "MANGUERA 50 PIES");
        var id = creado.GetProperty("r").GetProperty("producto").GetProperty("id").GetInt64();
        var enCaja = await ProductoAsync(caja, "MANG-50");
        Assert.Equal((id, 900m, 12m), (enCaja.GetProperty("id").GetInt64(), enCaja.GetProperty("precio").GetDecimal(), enCaja.GetProperty("stock").GetDecimal()));

        // The edit sends only the id, price and stock control; the product card's first movement
        // is still the initial stock.
        await caja.OkAsync("invGuardarProducto", new { id, producto = new { precio = 950, controla_stock = false } });
        enCaja = await ProductoAsync(caja, "MANG-50");
        Assert.Equal((950m, false), (enCaja.GetProperty("precio").GetDecimal(), enCaja.GetProperty("controlaStock").GetBoolean()));
        var ficha = await caja.OkAsync("invFicha", new { id });
        Assert.Equal("Existencia inicial", ficha.GetProperty("movimientos")[0].GetProperty("motivo").GetString());

        // The same code with a new uuid is rejected as CODIGO_DUPLICADO.
        error = await caja.ErrorAsync("invGuardarProducto", new { producto = producto with { uuid = Guid.NewGuid().ToString() } });
        Assert.Equal("CODIGO_DUPLICADO", error.GetProperty("codigo").GetString());
    }

    [Fact]
    public async Task UnConteo_SaleComoEntradaYSalidaDeLasDiferencias_YSeReimprime()
    {
        // María tiene el permiso de conteo en su perfil: no necesita supervisor.
        using var caja = await EntrarAsync(3);
        // The kind is accepted in lowercase. Counting 20, 45 and 60 gives an exit of 4 for product
        // 1 (24 to 20) and an entry of 5 for product 2 (40 to 45); product 5 already has 60 and
        // produces no movement. Each movement carries a single line.
        var r = (await caja.OkAsync("invAjustar", new { ajuste = Ajuste("conteo", (1, 20), (2, 45), (5, 60)) })).GetProperty("r");
        var movimientos = r.GetProperty("movimientos").EnumerateArray()
            .Select(m => (m.GetProperty("tipo").GetString(), m.GetProperty("lineas").EnumerateArray()
                .Select(l => (l.GetProperty("producto_id").GetInt64(), l.GetProperty("cantidad").GetDecimal(), l.GetProperty("existencia").GetDecimal())).Single()));
        Assert.Equal(new (string?, (long, decimal, decimal))[] { ("ENTRADA", (2, 5, 45)), ("SALIDA", (1, 4, 20)) }, movimientos);
        Assert.False(r.GetProperty("sin_diferencias").GetBoolean());
        await ExistenciaAsync(caja, Destornillador, 45);

        // A count equal to current stock (uppercase CONTEO) returns sin_diferencias true.
        var igual = (await caja.OkAsync("invAjustar", new { ajuste = Ajuste("CONTEO", (1, 20), (2, 45)) })).GetProperty("r");
        Assert.True(igual.GetProperty("sin_diferencias").GetBoolean());
        // Reprinting the first result prints the exit document marked COPIA with "Queda: 20".
        await ImprimeAsync(caja, "POS80", "invImprimirAjuste", new { ajuste = r }, "SALIDA DE INVENTARIO", "COPIA", "Queda: 20");
    }
}
