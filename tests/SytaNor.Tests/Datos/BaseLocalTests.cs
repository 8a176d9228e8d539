/*
 * Every test gets its own SQLite file, because xUnit builds a new instance per test and the
 * constructor seeds it the way the program does. The seed is the bootstrap config, one product
 * with stock, and an open shift. Bloque adds borrowed comprobante blocks and Vender sells through
 * ServicioVenta, so each test exercises the database through the same services the program uses.
 * The constructor order matters: the bootstrap config and catalog exist before ServicioVenta is
 * built, and a shift is open before any sale. The tests cover schema migration, number
 * consumption, stock, quotes, held sales, the shift summary and the company reset.
 */
using Microsoft.Data.Sqlite;
using SytaNor.Core.Abstracciones;
using SytaNor.Core.Api;
using SytaNor.Core.Firma;
using SytaNor.Core.Servicios;
using SytaNor.Core.Ventas;
using SytaNor.Datos;

namespace SytaNor.Tests.Datos;

/// <summary>
/// BaseLocal sobre un archivo temporal, con la caja armada como la arma el programa: bootstrap en la
/// configuración, catálogo y bloques de comprobantes del ERP, y ServicioVenta encima con un turno abierto.
/// </summary>
public sealed class BaseLocalTests : IDisposable
{
    /// <summary>
    /// The caja prefix "A" is why sale numbers come out as "A-000001". The 18% tax turns the price
    /// of 100 into a total of 118. Payment-form ids 1 and 2 are the keys Vender fills.
    /// </summary>
    const string Bootstrap = """
        {"caja":{"id":1,"nombre":"Caja 1","prefijo":"A"},"presentaciones":true,
         "impuestos":[{"id":1,"codigo":"ITBIS18","descripcion":"ITBIS","porcentaje":18}],
         "formas_pago":[{"id":1,"codigo":"01","descripcion":"Efectivo","is_active":true},
                        {"id":2,"codigo":"02","descripcion":"Tarjeta","is_active":true}]}
        """;

    /// <summary>
    /// A GUID-named folder keeps tests from sharing a database file, and Dispose deletes it
    /// afterwards.
    /// </summary>
    readonly string _carpeta = Path.Combine(Path.GetTempPath(), "sytanor-" + Guid.NewGuid().ToString("N"));
    readonly BaseLocal _b;
    readonly ServicioVenta _sv;

    public BaseLocalTests()
    {
        _b = new BaseLocal(Path.Combine(_carpeta, "sytanor.db"));
        _b.GuardarConfig("bootstrap_json", Bootstrap);
        // Product 1 costs 100 and has presentation 7, "Caja", worth 6 base units, which the stock
        // test relies on.
        _b.AplicarProductos([new ProductoDto(1, "750100", null, "Arroz", 100m, 1, null, null, null, true, true, false,
            Presentaciones: [new PresentacionDto(7, "Caja", 6m)])], "c1");
        // The starting stock is 20, which the failure test expects to find untouched.
        _b.AplicarStock([new StockDto(1, 20m)], "s1");
        _sv = new ServicioVenta(_b, _b, new FirmadorNativo(), () => null);
        // The opening cash of 500 is the starting point of the summary's expected cash.
        _sv.AbrirTurno(1, "Ana", 500m);
    }

    public void Dispose()
    {
        // Pooled connections keep the file open, so the pools are cleared first; otherwise
        // deleting the folder fails while a handle is held. An IOException is swallowed so cleanup
        // never fails a test.
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(_carpeta, true); } catch (IOException) { }
    }

    /// <summary>
    /// Seeds one block numbered 1 to 10 for the given serie and tipo. consumido is the last number
    /// already used (null means none), and vence is a yyyy-MM-dd date.
    /// </summary>
    void Bloque(string serie, string tipo, long? consumido = null, string? vence = null) =>
        _b.GuardarBloques([new PrestamoDto(Guid.NewGuid().ToString(), tipo, serie, 1, 10, consumido, "", "", vence)]);

    /// <summary>
    /// With no lines given, the sale is one unit of product 1. Both payment forms are always sent,
    /// with zero for the one not used.
    /// </summary>
    Task<VentaLocal> Vender(string tipo, decimal efectivo = 0, decimal tarjeta = 0, params LineaSolicitud[] lineas) =>
        _sv.VenderAsync(new SolicitudVenta(lineas.Length > 0 ? lineas : [new LineaSolicitud(1, 1)], 0, null,
            new Dictionary<long, decimal> { [1] = efectivo, [2] = tarjeta }, 1, Tipo: tipo));

    long Version()
    {
        using var c = _b.Abrir();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "PRAGMA user_version";
        return (long)cmd.ExecuteScalar()!;
    }

    [Fact]
    public void MigraUnArchivoVacioYReabreUnoYaMigradoSinTocarlo()
    {
        // A fresh file is migrated all the way up to version 13.
        Assert.Equal(13, Version());
        Assert.Empty(_b.ProductosServicio([1]));   // la columna de la última versión existe
        // Opening an already migrated file keeps its config and catalog.
        var otra = new BaseLocal(_b.Ruta);
        Assert.Equal(Bootstrap, otra.LeerConfig("bootstrap_json"));
        Assert.Equal(1, otra.ContarCatalogo()["productos"]);

        // Marking the file as version 14, newer than the code knows, makes the constructor refuse
        // to open it.
        using (var c = _b.Abrir())
        using (var cmd = c.CreateCommand()) { cmd.CommandText = "PRAGMA user_version = 14"; cmd.ExecuteNonQuery(); }
        Assert.Throws<InvalidOperationException>(() => new BaseLocal(_b.Ruta));
    }

    [Theory]
    [InlineData("B02", "B", "B0200000006")]
    [InlineData("32", "E", "E320000000006")]
    public async Task LaVentaTomaElSiguienteNumeroDelBloquePrestado(string tipo, string serie, string encf)
    {
        // tipo[^2..] keeps the last two characters: "B02" gives "02" and "32" stays "32".
        Bloque(serie, tipo[^2..], consumido: 5);
        // The E series gets a stored certificate first. With no signer the sale still throws
        // VentaException, but it stays saved and pending signature.
        if (serie == "E")
            _b.GuardarCertificado(new RespuestaCertificado("g", new CertificadoInfo("1", null),
                new EmisorInfo("131000001", "EMPRESA SRL", "TesteCF"), "aad", new Sellado("a", "k", "iv", "t", "c")), "huella");

        // Sin firmador cargado la e-CF queda guardada, pendiente de firma, con su número ya tomado.
        async Task<VentaLocal> Guardada()
        {
            if (serie != "E") return await Vender(tipo, 200);
            await Assert.ThrowsAsync<VentaException>(() => Vender(tipo, 200));
            return _b.PendientesDeFirma().Last();
        }

        var v = await Guardada();
        // With 5 consumed, the sale takes number 6: B pads it to 8 digits ("B02" + "00000006") and
        // E pads it to 10. The caja number "A-000001" is a separate counter.
        Assert.Equal((encf, "A-000001"), (v.Encf, v.Numero));
        // After using 6, the block points to 7.
        Assert.Equal(7, _b.Bloques().Single().Siguiente);
        Assert.Equal("A-000002", (await Guardada()).Numero);
    }

    [Theory]
    [InlineData(10L, null, false)]   // bloque agotado
    [InlineData(null, -1, false)]    // venció ayer
    [InlineData(null, 0, true)]      // vence hoy: todavía sirve
    public async Task UnBloqueAgotadoOVencidoNoVende(long? consumido, int? venceEnDias, bool vende)
    {
        // The offset in days becomes a date relative to today, and null means the block never
        // expires. consumido 10 equals the block's end, so the block is exhausted.
        Bloque("B", "02", consumido, venceEnDias is int d ? DateTime.Today.AddDays(d).ToString("yyyy-MM-dd") : null);
        // A block that expires today still sells, so the expiry date counts as valid on the day
        // itself.
        if (vende) { await Vender("B02", 200); return; }

        await Assert.ThrowsAsync<SinComprobantesException>(() => Vender("B02", 200));
        // The refusal leaves nothing written: stock stays at 20 and the shift has no sale.
        Assert.Equal(20m, _sv.Producto(1)!.Stock);   // nada se descontó
        Assert.Empty(_b.VentasDelTurno(_sv.TurnoAbierto()!.Uuid));
    }

    [Fact]
    public async Task ElStockBajaConLaVentaEnUnidadesBase()
    {
        Bloque("B", "02");
        // 2000 in cash is more than the total, so the sale gives change.
        await Vender("B02", 2000, 0, new LineaSolicitud(1, 2, PresentacionId: 7), new LineaSolicitud(1, 1));
        Assert.Equal(7m, _sv.Producto(1)!.Stock);   // 20 − 2 cajas de 6 − 1
    }

    [Fact]
    public void LaCotizacionSeNumeraPorDiaYSoloElBorradorSeEdita()
    {
        // A null uuid creates a quote and an existing uuid edits it. The quote is valid for seven
        // days.
        CotizacionLocal Guardar(string? uuid, decimal total) => _b.GuardarCotizacion(uuid, null, "Cliente", DateTimeOffset.Now.AddDays(7),
            null, 1, "Ana", total, 0, 0, total, null, "[]");
        // Quotes are numbered CT-yyMMdd-NNN with a counter per day, so the first is 001 and the
        // second 002.
        var dia = $"CT-{DateTimeOffset.Now:yyMMdd}-";

        var a = Guardar(null, 100m);
        Assert.Equal((dia + "001", dia + "002"), (a.Numero, Guardar(null, 50m).Numero));
        var editada = Guardar(a.Uuid, 120m);
        // An edit keeps the number and the Borrador state and only changes the amounts.
        Assert.Equal((a.Numero, 120m, CotizacionLocal.Borrador), (editada.Numero, editada.Total, editada.Estado));

        _b.AprobarCotizacion(a.Uuid);
        // Once approved, a quote cannot be edited, and an unknown uuid throws a different
        // exception.
        Assert.Throws<InvalidOperationException>(() => Guardar(a.Uuid, 1m));
        Assert.Throws<ArgumentException>(() => Guardar("no-existe", 1m));
    }

    [Fact]
    public void LaVentaEnEsperaSeRetomaUnaSolaVez()
    {
        // GuardarEnEspera returns the id, and TomarDeEspera hands the stored JSON back once and
        // then removes it.
        var id = _b.GuardarEnEspera("Mesa 2", 1, "Ana", 118m, 1, "{\"lineas\":[1]}");
        Assert.Equal("Mesa 2", _b.VentasEnEspera().Single().Etiqueta);
        Assert.Equal("{\"lineas\":[1]}", _b.TomarDeEspera(id));
        Assert.Null(_b.TomarDeEspera(id));
        Assert.Empty(_b.VentasEnEspera());
    }

    [Fact]
    public async Task ElResumenDelTurnoSumaVentasMovimientosYDevolucionesPorForma()
    {
        Bloque("B", "02");
        // The 04 block is seeded next to the 02 block that the two sales draw from.
        Bloque("B", "04");
        var v = await Vender("B02", 400m);                                // 118 en efectivo, 282 de cambio
        await Vender("B02", 0, 236m, new LineaSolicitud(1, 2));           // 236 con tarjeta
        _sv.RegistrarMovimiento("INGRESO", 50m, "Cambio", 1);
        _sv.RegistrarMovimiento("INGRESO", 30m, "Cobro CxC A-000009", 1);
        _sv.RegistrarMovimiento("EGRESO", 20m, "Hielo", 1);
        _sv.RegistrarMovimiento("RETIRO", 100m, "Depósito", 1);
        var dev = new ServicioDevolucion(_sv, _b, new FirmadorNativo(), () => null);
        await dev.DevolverAsync(new SolicitudDevolucion(_b.FacturaLocal(v.Encf!)!, [new LineaADevolver(0, 1)],
            "Vino dañado", "EFECTIVO", null, 1, Comprobantes.NotaTradicional));

        var r = _sv.Resumen();
        // Sales total 118 + 236 = 354, with ITBIS 18 + 36 = 54.
        Assert.Equal((2, 354m, 54m), (r.Ventas, r.TotalVendido, r.Itbis));
        Assert.Equal([("01", "Efectivo", 118m), ("02", "Tarjeta", 236m)], r.PorFormaPago);
        // EfectivoVentas counts the 118 that was charged, not the 400 handed over. Both INGRESO
        // moves are of the same kind, yet the one described as a CxC payment lands in Cobros, so
        // the summary classifies by the concept.
        Assert.Equal((118m, 50m, 30m, 20m, 100m), (r.EfectivoVentas, r.Ingresos, r.Cobros, r.Egresos, r.Retiros));
        Assert.Equal((1, 118m, 118m), (r.Devoluciones, r.TotalDevuelto, r.DevolucionesEfectivo));
        // 500 + 118 + 50 + 30 − 20 − 100 − 118 = 460: only cash refunds are subtracted.
        Assert.Equal(500m + 118m + 50m + 30m - 20m - 100m - 118m, r.Esperado);
    }

    [Fact]
    public async Task ReiniciarLaEmpresaConservaLasClavesDelEquipoYDejaRespaldo()
    {
        Bloque("B", "02");
        await Vender("B02", 200m);
        _sv.RegistrarMovimiento("RETIRO", 10m, "Depósito", 1);
        _b.GuardarConfig(new Dictionary<string, string?> { ["impresora_ticket"] = "POS80", ["tenant"] = "empresa-a" });
        // The collaborators passed as null are not used by the unlink. ClavesDelEquipo lists the
        // config keys that belong to the machine.
        var caja = new ServicioCaja(_b, null!, new LlaveNula(), null!, _ => null!, "1.0")
            { ClavesDelEquipo = ["impresora_ticket"] };

        // forzar is true even though the shift still has a sale and a move.
        caja.DesvincularLocal(forzar: true);

        // The machine key survives the reset, while the company key, catalog, shift and blocks are
        // gone.
        Assert.Equal("POS80", _b.LeerConfig("impresora_ticket"));
        Assert.Null(_b.LeerConfig("tenant"));
        Assert.All(_b.ContarCatalogo().Values, n => Assert.Equal(0, n));
        Assert.Null(_b.TurnoAbierto());
        Assert.Empty(_b.Bloques());
        // Exactly one backup ending in -desvincular.db is left in respaldos, and it still holds
        // the old data.
        var copia = new BaseLocal(Assert.Single(Directory.GetFiles(Path.Combine(_carpeta, "respaldos"), "*-desvincular.db")));
        Assert.Equal((1L, "empresa-a"), (copia.ContarCatalogo()["productos"], copia.LeerConfig("tenant")));
    }

    /// <summary>
    /// Stands in for the caja key. PemPublica and Descifrar throw, so the reset must not use them;
    /// Eliminar does nothing.
    /// </summary>
    sealed class LlaveNula : ILlaveCaja
    {
        public string PemPublica() => throw new NotSupportedException();
        public byte[] Descifrar(byte[] envuelto) => throw new NotSupportedException();
        public void Eliminar() { }
    }
}
