/*
 * These tests run the whole counter flow through the bridge and check what the caja returns, what
 * it prints and what it uploads. AbrirAsync logs cashier 2 in, sets the printers and opens a
 * shift, and most tests begin with it. After each sincronizar, the documents held by the fake
 * K-ERP server are inspected. Amounts follow the ITBIS the expected values imply: 450 becomes 531
 * and 100 becomes 118.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SytaNor.KErp;
using static SytaNor.Tests.ColasDePrueba;

namespace SytaNor.Tests.App;

/// <summary>
/// El mostrador por el puente: turno y cierre, catálogo, venta con sus autorizaciones, espera y
/// balanza, con el sustituto de K-ERP, los firmadores y la cola POS80 de CUPS.
/// </summary>
public class VentaYTurnoTests
{
    /// <summary>
    /// The exact bytes the eCF sale paid with cash and card must put on the POS80 queue. They are
    /// compared byte for byte, not tested as a PostScript job.
    /// </summary>
    static readonly byte[] Pulso = [0x1B, 0x70, 0, 25, 250];

    /// <summary>El cajero 2 dentro, con las impresoras puestas y un turno abierto con fondo de 1,000.</summary>
    static async Task<JsonElement> AbrirAsync(CajaDePrueba caja, bool entrar = true)
    {
        // Passing entrar false lets a test that has already logged in some other way reuse the
        // rest of the setup, as the pending-signature test does.
        if (entrar) await caja.EntrarAsync(2);
        await caja.OkAsync("guardarImpresoras", new { ticket = "POS80", matricial = "MATRICIAL" });
        return await caja.OkAsync("abrirTurno", new { fondo = 1000 });
    }

    /// <summary>
    /// Builds one cart line in the shape the bridge reads. The discount is a percentage and
    /// defaults to 0.
    /// </summary>
    static object Linea(long productoId, decimal cantidad, decimal precio, decimal descuentoPct = 0) =>
        new { productoId, cantidad, descuentoPct, precio };

    /// <summary>
    /// A job counts as PostScript when it is longer than four bytes and starts with the %!PS
    /// header.
    /// </summary>
    static bool EsPostScript(byte[] b) => b.Length > 4 && System.Text.Encoding.ASCII.GetString(b, 0, 4) == "%!PS";

    /// <summary>
    /// Appends the EAN-13 check digit: digits get weights 1,3,1,3…, and the digit is (10 − sum mod
    /// 10) mod 10. For 212000101500 the weighted sum is 24, so the digit is 6. The outer mod makes
    /// a sum ending in 0 give 0, not 10.
    /// </summary>
    static string Ean13(string doce) => doce + (10 - doce.Select((c, i) => (c - '0') * (i % 2 == 0 ? 1 : 3)).Sum() % 10) % 10;

    [Fact]
    public async Task Turno_conMovimientosVentaCorteYCierreContado_llegaAlErp()
    {
        using var caja = new CajaDePrueba();
        var turno = (await AbrirAsync(caja)).GetProperty("uuid").GetString()!;
        // A second abrirTurno while a shift is open is refused with the code VENTA.
        Assert.Equal("VENTA", (await caja.ErrorAsync("abrirTurno", new { fondo = 50 })).GetProperty("codigo").GetString());

        // Movimientos y corte son pantallas del cuadre: el cajero entra detrás de la supervisora.
        Assert.Equal("OPERACION_INVALIDA", (await caja.ErrorAsync("movimiento", new { tipo = "INGRESO", monto = 500, descripcion = "Cambio" })).GetProperty("codigo").GetString());
        // The PANTALLA authorization lets the cashier into the movimiento screen, and only after
        // this do the two movements below go through.
        await caja.OkAsync("entrarPantalla", new { pantalla = "movimiento", autorizacion = await caja.SupervisoraAsync("PANTALLA") });
        await caja.OkAsync("movimiento", new { tipo = "INGRESO", monto = 500, descripcion = "Cambio" });
        await caja.OkAsync("movimiento", new { tipo = "EGRESO", monto = 200, descripcion = "Hielo" });
        var venta = await caja.OkAsync("vender", new { uuid = Guid.NewGuid().ToString(), tipo = "B02", lineas = new[] { Linea(1, 1, 450) }, pagos = new Dictionary<string, decimal> { ["1"] = 600 } });
        // The B02 sale of one line at 450 totals 531, so paying 600 leaves 69 in change.
        Assert.Equal(69m, venta.GetProperty("venta").GetProperty("cambio").GetDecimal());

        var resumen = await caja.OkAsync("resumen");
        Assert.Equal(1, resumen.GetProperty("ventas").GetInt32());
        // Expected cash is the 1,000 float plus the 531 sale plus the 500 income minus the 200
        // expense, which is 1,831.
        Assert.Equal(1000m + 531m + 500m - 200m, resumen.GetProperty("esperado").GetDecimal());
        await caja.OkAsync("entrarPantalla", new { pantalla = "cortex", autorizacion = await caja.SupervisoraAsync("PANTALLA") });
        var colmado = await caja.OkAsync("resumenColmado");
        Assert.Equal(1L, colmado.GetProperty("masVendidos")[0].GetProperty("productoId").GetInt64());
        // The X cut is taken from what Salio returns for the POS80 queue, filtered with
        // EsPostScript.
        var corte = await Salio("POS80", () => caja.OkAsync("corteX"), EsPostScript);
        Assert.True(EsPostScript(corte));

        // Sin PIN no se cierra; esta caja cuadra en la estación, y el desglose debe sumar lo contado.
        Assert.Equal("Confirme el cierre con su PIN.", (await caja.ErrorAsync("cerrarTurno", new { contado = 1830 })).GetProperty("mensaje").GetString());
        // 1111 is cashier 2's PIN, the same one used in login elsewhere, so 9999 fails and the
        // next call confirms.
        Assert.Equal("PIN incorrecto.", (await caja.ErrorAsync("confirmarCierre", new { pin = "9999" })).GetProperty("mensaje").GetString());
        await caja.OkAsync("confirmarCierre", new { pin = "1111" });
        // Handing over without counting is only accepted when the ERP has asked for the close, as
        // the next test shows.
        Assert.Equal("Esta caja cuadra en la estación: cuente el efectivo.", (await caja.ErrorAsync("cerrarTurno", new { entregar = true })).GetProperty("mensaje").GetString());
        Assert.Equal("El desglose de efectivo no suma lo contado.", (await caja.ErrorAsync("cerrarTurno", new { contado = 1830, desglose = new[] { new { denominacion = 1000, cantidad = 1 } } })).GetProperty("mensaje").GetString());
        // 1000+500+200+100+25+5 adds up to exactly 1,830, the counted amount.
        var desglose = new[] { (1000, 1), (500, 1), (200, 1), (100, 1), (25, 1), (5, 1) }.Select(x => new { denominacion = x.Item1, cantidad = x.Item2 });
        var cierre = await caja.OkAsync("cerrarTurno", new { contado = 1830, desglose });
        // 1,830 counted against 1,831 expected gives a difference of −1.
        Assert.Equal(-1m, cierre.GetProperty("diferencia").GetDecimal());
        Assert.True(cierre.GetProperty("impreso").GetProperty("ok").GetBoolean());

        await caja.OkAsync("sincronizar");
        // ERP documents are keyed by uuid, and the close is stored under the shift uuid, not under
        // a uuid of its own.
        Assert.Equal("CERRADO", caja.Erp!.Documentos("turnos")[turno].Estado);
        Assert.Equal(1830m, caja.Erp.Documentos("cierres")[turno].Datos["contado"]!.GetValue<decimal>());
        // Only the two movements of this shift are counted, matched through their turno_uuid.
        Assert.Equal(2, caja.Erp.Documentos("movimientos").Values.Count(m => m.Datos["turno_uuid"]!.GetValue<string>() == turno));
        Assert.Contains(venta.GetProperty("venta").GetProperty("uuid").GetString()!, caja.Erp.Documentos("ventas").Keys);
    }

    [Fact]
    public async Task CierrePedidoPorElErp_seEntregaSinContarOSeCierraDesdeElErp()
    {
        using var caja = new CajaDePrueba();
        var primero = (await AbrirAsync(caja)).GetProperty("uuid").GetString()!;
        // With no close request from the ERP, cerrarPorErp is refused.
        Assert.Equal("El ERP no pidió cerrar este turno.", (await caja.ErrorAsync("cerrarPorErp")).GetProperty("mensaje").GetString());
        // The sync uploads the shift first; SolicitarCierre returning true shows the ERP now knows
        // it.
        await caja.OkAsync("sincronizar");
        Assert.True(caja.Erp!.SolicitarCierre(primero));
        // La consulta en línea del estado ve el pedido, y con él se entrega la caja sin contar.
        Assert.True((await caja.OkAsync("estadoTurno")).GetProperty("cierreSolicitado").GetBoolean());
        await caja.OkAsync("confirmarCierre", new { pin = "1111" });
        // Because the ERP asked, entregar=true is accepted without a count and reports entregado.
        Assert.True((await caja.OkAsync("cerrarTurno", new { entregar = true })).GetProperty("entregado").GetBoolean());

        // El segundo pedido llega con el bootstrap y el turno se cierra sin cajero.
        var segundo = (await caja.OkAsync("abrirTurno", new { fondo = 300 })).GetProperty("uuid").GetString()!;
        // The new shift has to reach the ERP before the ERP can ask for its close.
        await caja.OkAsync("sincronizar");
        Assert.True(caja.Erp.SolicitarCierre(segundo));
        // This second sync brings the ERP's request down to the caja.
        await caja.OkAsync("sincronizar");
        // After logout no cashier is present, yet cerrarPorErp still closes and prints.
        await caja.OkAsync("logout");
        Assert.True((await caja.OkAsync("cerrarPorErp")).GetProperty("impreso").GetProperty("ok").GetBoolean());
        // After the close, the caja reports no open shift.
        Assert.False((await caja.OkAsync("estadoTurno")).GetProperty("turno").GetBoolean());

        await caja.OkAsync("sincronizar");
        Assert.All(new[] { primero, segundo }, t => Assert.Equal("CERRADO", caja.Erp.Documentos("turnos")[t].Estado));
        // A close done from the ERP stores no contado, because nothing was counted.
        Assert.Null(caja.Erp.Documentos("cierres")[segundo].Datos["contado"]);
    }

    [Fact]
    public async Task Catalogo_seBuscaPorTextoCodigoCategoriaYCliente()
    {
        using var caja = new CajaDePrueba();
        await caja.EntrarAsync(2);
        Assert.Equal(1L, (await caja.OkAsync("buscarProductos", new { texto = "martillo" }))[0].GetProperty("id").GetInt64());
        // A 13-digit barcode resolves to product 1.
        Assert.Equal(1L, (await caja.OkAsync("productoPorCodigo", new { codigo = "7460000000011" })).GetProperty("id").GetInt64());
        // A 14-digit code resolves to product 9 and also reports presentation 91 as the one
        // chosen.
        var paquete = await caja.OkAsync("productoPorCodigo", new { codigo = "17460000000094" });
        Assert.Equal((9L, 91L), (paquete.GetProperty("id").GetInt64(), paquete.GetProperty("presentacionElegida").GetInt64()));
        // An unknown code is not an error: the success payload is empty, so the element is
        // undefined.
        Assert.Equal(JsonValueKind.Undefined, (await caja.OkAsync("productoPorCodigo", new { codigo = "0000" })).ValueKind);
        Assert.Equal([1L, 2, 3, 4, 5], (await caja.OkAsync("categorias")).EnumerateArray().Select(c => c.GetProperty("id").GetInt64()));
        // Category 2 returns products 4 and then 3, in that order.
        Assert.Equal([4L, 3], (await caja.OkAsync("productosPorCategoria", new { categoriaId = 2 })).EnumerateArray().Select(p => p.GetProperty("id").GetInt64()));
        Assert.Equal(1L, (await caja.OkAsync("buscarClientes", new { texto = "caribe" }))[0].GetProperty("id").GetInt64());

        var tipos = await caja.OkAsync("tiposComprobante", new { clienteId = 1 });
        // With client 1 the default receipt type is 31, and 31, B01 and B02 are all offered as
        // available.
        Assert.Equal("31", tipos.GetProperty("porDefecto").GetString());
        var opciones = tipos.GetProperty("opciones").EnumerateArray().ToDictionary(o => o.GetProperty("tipo").GetString()!, o => o.GetProperty("disponible").GetBoolean());
        Assert.True(opciones["31"] && opciones["B01"] && opciones["B02"]);
        // Without a client the default falls back to 32.
        Assert.Equal("32", (await caja.OkAsync("tiposComprobante")).GetProperty("porDefecto").GetString());
    }

    [Fact]
    public async Task Venta_eCFConEfectivoYTarjeta_yNcfDePapel_seFirmanImprimenYSuben()
    {
        using var caja = new CajaDePrueba();
        await AbrirAsync(caja);
        var uuid = Guid.NewGuid().ToString();
        var lineas = new[] { Linea(1, 2, 450, 15), Linea(2, 1, 100), Linea(9, 3, 25) };
        var cotizado = await caja.OkAsync("cotizar", new { lineas, tipo = "32" });
        var total = cotizado.GetProperty("total").GetDecimal();
        // The quote for type 32 must equal 1,095.70: 765 + 137.70 + 118 + 75, from CalculoEsperado
        // at the end.
        Assert.Equal(CalculoEsperado(), total);

        // El 15 % pasa el tope del cajero (10 %) y el precio de 100 no es el de lista: los dos piden a la supervisora.
        var pide = await caja.ErrorAsync("autorizarDescuento", new { uuid, lineas });
        Assert.Equal(("REQUIERE_SUPERVISOR", "DESCUENTO"), (pide.GetProperty("codigo").GetString(), pide.GetProperty("accion").GetString()));
        // A single line at 10 % and list price stays within the cashier's limits, so the reply
        // carries no supervisor.
        Assert.False((await caja.OkAsync("autorizarDescuento", new { uuid, lineas = new[] { Linea(1, 1, 450, 10) } })).TryGetProperty("supervisor", out _));
        // The same lines that were refused above pass once a DESCUENTO authorization is sent, and
        // the reply names the supervisor.
        Assert.Equal("Ana Supervisora", (await caja.OkAsync("autorizarDescuento", new { uuid, lineas, autorizacion = await caja.SupervisoraAsync("DESCUENTO") })).GetProperty("supervisor").GetString());
        // Product 2 at 100 instead of its list price needs a PRECIO authorization on its own.
        Assert.Equal("PRECIO", (await caja.ErrorAsync("cambiarPrecio", new { productoId = 2, precio = 100 })).GetProperty("accion").GetString());
        Assert.Equal("Ana Supervisora", (await caja.OkAsync("cambiarPrecio", new { productoId = 2, precio = 100, autorizacion = await caja.SupervisoraAsync("PRECIO") })).GetProperty("supervisor").GetString());

        JsonElement ecf = default;
        // The eCF sale pays 500 in cash and the rest, 595.70, by card 1 under payment key 3. The
        // job on POS80 must match Pulso exactly.
        var pulso = await Salio("POS80", async () => ecf = await caja.OkAsync("vender", new
        {
            uuid, tipo = "32", lineas,
            pagos = new Dictionary<string, decimal> { ["1"] = 500, ["3"] = total - 500 },
            tarjetas = new[] { new { tarjetaId = 1, monto = total - 500 } },
        }), b => b.SequenceEqual(Pulso));
        Assert.Equal(Pulso, pulso);
        var venta = ecf.GetProperty("venta");
        Assert.Equal("FIRMADA", venta.GetProperty("estado").GetString());
        // The signed sale gets an encf with the E32 prefix and a non-empty security code.
        Assert.StartsWith("E32", venta.GetProperty("encf").GetString());
        Assert.False(string.IsNullOrEmpty(venta.GetProperty("codigoSeguridad").GetString()));
        Assert.True(ecf.GetProperty("impresion").GetProperty("ok").GetBoolean());

        JsonElement papel = default;
        // The paper B02 sale is paid 531 entirely by card 2, and its ticket reaches POS80 as
        // PostScript.
        var ticket = await Salio("POS80", async () => papel = await caja.OkAsync("vender", new
        {
            uuid = Guid.NewGuid().ToString(), tipo = "B02", lineas = new[] { Linea(1, 1, 450) },
            pagos = new Dictionary<string, decimal> { ["3"] = 531 }, tarjetas = new[] { new { tarjetaId = 2, monto = 531m } },
        }), EsPostScript);
        Assert.True(EsPostScript(ticket));
        Assert.StartsWith("B02", papel.GetProperty("venta").GetProperty("encf").GetString());

        // Retrying the signature of an already signed sale still answers FIRMADA.
        Assert.Equal("FIRMADA", (await caja.OkAsync("reintentarFirma", new { uuid })).GetProperty("venta").GetProperty("estado").GetString());
        Assert.True((await caja.OkAsync("reimprimir", new { uuid })).GetProperty("ok").GetBoolean());
        // The shift now holds exactly the two sales just made.
        Assert.Equal(2, (await caja.OkAsync("ventasTurno")).GetArrayLength());
        // Product 1 sold three units across both sales, more than any other, so it heads the list.
        Assert.Equal(1L, (await caja.OkAsync("productosMasVendidos"))[0].GetProperty("id").GetInt64());
        // Un precio aprobado vale para una venta: la siguiente lo vuelve a pedir.
        Assert.Equal("REQUIERE_SUPERVISOR", (await caja.ErrorAsync("vender", new { uuid = Guid.NewGuid().ToString(), tipo = "B02", lineas = new[] { Linea(2, 1, 100) }, pagos = new Dictionary<string, decimal> { ["1"] = 118 } })).GetProperty("codigo").GetString());

        await caja.OkAsync("sincronizar");
        var subida = caja.Erp!.Documentos("ventas");
        // The uploaded sale includes its XML and the same total the quote gave.
        Assert.NotNull(subida[uuid].Datos["xml"]);
        Assert.Equal(total, subida[uuid].Datos["total"]!.GetValue<decimal>());
        Assert.Contains(papel.GetProperty("venta").GetProperty("uuid").GetString()!, subida.Keys);
        // Exactly two authorizations are uploaded, one per approval used. They are sorted so the
        // check does not depend on upload order.
        Assert.Equal(["DESCUENTO", "PRECIO"], caja.Erp.Documentos("autorizaciones").Values.Select(a => a.Datos["accion"]!.GetValue<string>()).OrderBy(a => a));

        // 2 × 450 con 15 % = 765 + ITBIS; 100 + ITBIS; 3 × 25 exento.
        static decimal CalculoEsperado() => 765m + 137.70m + 118m + 75m;
    }

    [Fact]
    public async Task Venta_eCF_seFirmaEnProcesoConSYTANOR_FIRMA_nativo()
    {
        // The variable selects the in-process signer when CajaDePrueba builds the app, so it must
        // be set before the constructor runs.
        Environment.SetEnvironmentVariable("SYTANOR_FIRMA", "nativo");
        // The finally clears the variable again, so it does not stay set for later tests in the
        // process.
        try
        {
            using var caja = new CajaDePrueba();
            Assert.IsType<SytaNor.Core.Firma.FirmadorNativo>(caja.App.Firmador);
            await AbrirAsync(caja);
            // Sin impresora de tickets la venta se hace igual y la impresión dice por qué no salió.
            await caja.OkAsync("guardarImpresoras", new { ticket = "" });
            // Two exempt units at 25 total exactly 50, so cash of 50 leaves no change. This sale
            // sends no uuid.
            var r = await caja.OkAsync("vender", new { tipo = "32", lineas = new[] { Linea(9, 2, 25) }, pagos = new Dictionary<string, decimal> { ["1"] = 50 } });
            Assert.Equal("FIRMADA", r.GetProperty("venta").GetProperty("estado").GetString());
            Assert.StartsWith("E32", r.GetProperty("venta").GetProperty("encf").GetString());
            Assert.Equal("Falta configurar la impresora de tickets.", r.GetProperty("impresion").GetProperty("mensaje").GetString());
        }
        finally { Environment.SetEnvironmentVariable("SYTANOR_FIRMA", null); }
    }

    [Fact]
    public async Task ReintentarFirma_firmaLaVentaQueQuedoPendiente()
    {
        // Un ERP con la empresa en un ambiente que el firmador no acepta: la venta queda guardada sin firma.
        var datos = JsonNode.Parse(File.ReadAllText(ServidorKErp.DatosPorDefecto), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip })!.AsObject();
        datos["empresa"]!["ambiente_fe"] = "DEV";
        using var erp = new ServidorKErp(datos);
        erp.Iniciar();
        using var caja = new CajaDePrueba();
        // The caja is linked to this server with its address and pairing code, instead of the
        // default fake that other tests use.
        await caja.OkAsync("vincular", new { servidor = erp.Direccion, codigo = erp.CodigoEmparejamiento });
        // The test waits for the estado event before logging in with PIN 1111.
        await caja.EventoAsync("estado");
        await caja.OkAsync("login", new { usuarioId = 2, pin = "1111" });
        // The login has already happened above, so AbrirAsync only sets printers and opens the
        // shift.
        await AbrirAsync(caja, entrar: false);
        var uuid = Guid.NewGuid().ToString();
        // The sale fails with an error, but the message says it was stored; the session then lists
        // it as pending signature.
        var error = await caja.ErrorAsync("vender", new { uuid, tipo = "32", lineas = new[] { Linea(1, 1, 450) }, pagos = new Dictionary<string, decimal> { ["1"] = 531 } });
        Assert.Contains("quedó guardada pero no se pudo firmar", error.GetProperty("mensaje").GetString());
        Assert.Equal(uuid, (await caja.OkAsync("sesion")).GetProperty("pendientesFirma")[0].GetProperty("uuid").GetString());
        // An unsigned sale cannot be reprinted.
        Assert.Equal("La venta no está firmada todavía.", (await caja.ErrorAsync("reimprimir", new { uuid })).GetProperty("mensaje").GetString());
        await caja.OkAsync("confirmarCierre", new { pin = "1111" });
        // 1,531 is the float plus the sale, yet the close is refused while any sale is unsigned.
        Assert.Equal("Hay ventas sin firmar. Reintente la firma antes de cerrar.", (await caja.ErrorAsync("cerrarTurno", new { contado = 1531 })).GetProperty("mensaje").GetString());

        // La oficina corrige el ambiente; la caja sincroniza, recibe el certificado de nuevo y la firma pasa.
        datos["empresa"]!["ambiente_fe"] = "TEST";
        await caja.OkAsync("sincronizar");
        var r = await caja.OkAsync("reintentarFirma", new { uuid });
        Assert.Equal("FIRMADA", r.GetProperty("venta").GetProperty("estado").GetString());
        Assert.True(r.GetProperty("impresion").GetProperty("ok").GetBoolean());
        // Once the retry succeeds, the pending list is empty.
        Assert.Empty((await caja.OkAsync("sesion")).GetProperty("pendientesFirma").EnumerateArray());
    }

    [Fact]
    public async Task VentaEnEspera_seGuardaListaRecuperaYElimina()
    {
        using var caja = new CajaDePrueba();
        await caja.EntrarAsync(2);
        var solicitud = new { lineas = new[] { Linea(1, 2, 450) } };
        var puesta = await caja.OkAsync("ponerEnEspera", new { solicitud, pantalla = new { carrito = new[] { new { productoId = 1, cantidad = 2 } } }, etiqueta = "Mesa 1" });
        // Two units at 450 give 900 plus 162 ITBIS, which is 1,062. Cantidad counts cart lines, so
        // it is 1.
        Assert.Equal((1062m, 1), (puesta.GetProperty("total").GetDecimal(), puesta.GetProperty("cantidad").GetInt32()));
        // The same request can be held twice; an empty label is replaced by a generated one
        // starting with Venta.
        var otra = (await caja.OkAsync("ponerEnEspera", new { solicitud, pantalla = new { }, etiqueta = "" })).GetProperty("id").GetInt64();
        var lista = await caja.OkAsync("ventasEnEspera");
        Assert.Equal("Mesa 1", lista[0].GetProperty("etiqueta").GetString());
        Assert.StartsWith("Venta ", lista[1].GetProperty("etiqueta").GetString());

        var id = puesta.GetProperty("id").GetInt64();
        // Recovering gives back the pantalla object that was stored, with cantidad 2, and takes
        // the sale out of the hold list.
        Assert.Equal(2m, (await caja.OkAsync("recuperarEspera", new { id })).GetProperty("carrito")[0].GetProperty("cantidad").GetDecimal());
        Assert.Equal("Esa venta ya no está en espera.", (await caja.ErrorAsync("recuperarEspera", new { id })).GetProperty("mensaje").GetString());
        Assert.True((await caja.OkAsync("eliminarEspera", new { id = otra })).GetBoolean());
        // Deleting returns true the first time and false once the id is gone.
        Assert.False((await caja.OkAsync("eliminarEspera", new { id = otra })).GetBoolean());
        Assert.Equal(0, (await caja.OkAsync("ventasEnEspera")).GetArrayLength());
        // A hold with no lines is refused before anything is stored.
        Assert.Equal("El carrito está vacío.", (await caja.ErrorAsync("ponerEnEspera", new { solicitud = new { lineas = Array.Empty<object>() }, pantalla = new { } })).GetProperty("mensaje").GetString());
    }

    [Fact]
    public async Task Balanza_etiquetaConPesoYVentaPorDinero()
    {
        using var caja = new CajaDePrueba();
        await AbrirAsync(caja);
        // The prefix 2 with a 4-digit code is refused, with a message that starts by naming that
        // combination.
        Assert.StartsWith("Con el prefijo 2 y 4 dígitos", (await caja.ErrorAsync("guardarConfigBalanza", new { prefijos = "2", digitosCodigo = 4 })).GetProperty("mensaje").GetString());
        // Prefix 21, a 5-digit scale code, a weight value with 3 decimals, in pounds.
        await caja.OkAsync("guardarConfigBalanza", new { prefijos = "21", digitosCodigo = 5, valorEsPrecio = false, decimales = 3, unidad = "lb" });
        Assert.Equal("21", (await caja.OkAsync("configBalanza")).GetProperty("prefijos").GetString());

        // 21 + código de balanza 20001 + 1.500 lb + verificador: los clavos a 65 + ITBIS la libra.
        var etiqueta = Ean13("212000101500");
        var prueba = await caja.OkAsync("probarEtiquetaBalanza", new { codigo = etiqueta });
        Assert.Equal(("20001", 1.5m), (prueba.GetProperty("codigo").GetString(), prueba.GetProperty("valor").GetDecimal()));
        // Adds one to the check digit modulo 10 (6 becomes 7), so the label no longer validates.
        var otroVerificador = etiqueta.Substring(0, 12) + (char)('0' + (etiqueta[12] - '0' + 1) % 10);
        Assert.False((await caja.OkAsync("probarEtiquetaBalanza", new { codigo = otroVerificador })).GetProperty("ok").GetBoolean());
        var pesado = await caja.OkAsync("productoPorCodigo", new { codigo = etiqueta });
        Assert.Equal(8L, pesado.GetProperty("id").GetInt64());
        // 65 plus 18 % is 76.70 per pound, and 1.5 lb × 76.70 gives 115.05.
        Assert.Equal((1.5m, 115.05m), (pesado.GetProperty("balanza").GetProperty("cantidad").GetDecimal(), pesado.GetProperty("balanza").GetProperty("total").GetDecimal()));
        // Scale code 20002 matches no product, so the lookup fails with an error instead of
        // returning empty.
        Assert.StartsWith("Etiqueta de balanza: no hay producto", (await caja.ErrorAsync("productoPorCodigo", new { codigo = Ean13("212000201500") })).GetProperty("mensaje").GetString());

        var porDinero = await caja.OkAsync("lineaPorDinero", new { productoId = 8, monto = 100 });
        // 100 ÷ 76.70 is 1.30378…, rounded to the 3 configured decimals as 1.304 lb.
        Assert.Equal(1.304m, porDinero.GetProperty("peso").GetDecimal());
        Assert.Equal("RD$ 100.00 · 1.304 lb", porDinero.GetProperty("detalle").GetString());
        // A zero amount is refused.
        Assert.Equal("El monto no es válido.", (await caja.ErrorAsync("lineaPorDinero", new { productoId = 8, monto = 0 })).GetProperty("mensaje").GetString());

        // La línea pesada y la de RD$ 100 se venden a su precio calculado sin pedir supervisor.
        var vendida = await caja.OkAsync("vender", new
        {
            tipo = "B02", imprimir = false, pagos = new Dictionary<string, decimal> { ["1"] = 300 },
            lineas = new object[]
            {
                new { productoId = 8, cantidad = 1.5m, descuentoPct = 0, precio = pesado.GetProperty("balanza").GetProperty("precio").GetDecimal(), peso = 1.5m },
                new { productoId = 8, cantidad = porDinero.GetProperty("cantidad").GetDecimal(), descuentoPct = 0, precio = porDinero.GetProperty("precio").GetDecimal(), monto = 100 },
            },
        });
        // The sale total is the weighed line plus the money line, each at its computed price.
        Assert.Equal(115.05m + porDinero.GetProperty("total").GetDecimal(), vendida.GetProperty("venta").GetProperty("total").GetDecimal());
    }
}
