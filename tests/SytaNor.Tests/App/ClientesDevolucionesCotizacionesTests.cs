/*
 * Exercises returns, credit-note payments, receivables, quotes and customers through CajaDePrueba,
 * against the ERP served by caja.Erp. AbiertaAsync brings a caja to a selling state, L builds cart
 * lines and VenderAsync sells without printing. The tests then chain the returned sale's "encf",
 * "numero" or "uuid" into later actions. Printing actions go through ImprimeAsync from
 * ColasDePrueba, which gets the POS80 queue and a text the printout is expected to hold. Several
 * checks need a "sincronizar" call first, because what the caja does reaches the ERP, and figures
 * read back from the ERP, only after syncing.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SytaNor.KErp;
using static SytaNor.Tests.ColasDePrueba;

namespace SytaNor.Tests.App;

/// <summary>
/// Clientes, devoluciones, pagos con nota de crédito, cuentas por cobrar y cotizaciones, por el
/// puente como los pide la página, contra el sustituto de K-ERP.
/// </summary>
public class ClientesDevolucionesCotizacionesTests
{
    /// <summary>
    /// Payment method ids, used as keys in the pagos and referencias dictionaries.
    /// </summary>
    const long Efectivo = 1, Credito = 4, NotaCredito = 5;

    /// <summary>Vinculada, con el usuario dentro, impresoras puestas y un turno abierto.</summary>
    static async Task<CajaDePrueba> AbiertaAsync(long usuario)
    {
        var caja = new CajaDePrueba();
        await caja.EntrarAsync(usuario);
        await caja.OkAsync("guardarImpresoras", new { ticket = "POS80", matricial = "MATRICIAL" });
        await caja.OkAsync("abrirTurno", new { fondo = 1000 });
        return caja;
    }

    /// <summary>Una línea de un producto del catálogo a su precio, como la manda la página.</summary>
    static object L(long producto, decimal precio, decimal cantidad) => new { productoId = producto, cantidad, descuentoPct = 0, precio };

    /// <summary>Vende sin imprimir y devuelve la venta.</summary>
    static async Task<JsonElement> VenderAsync(CajaDePrueba caja, object[] lineas, Dictionary<long, decimal> pagos, long? clienteId = null,
        string? tipo = null, string? uuid = null, Dictionary<long, string>? referencias = null, object? cotizacion = null) =>
        (await caja.OkAsync("vender", new
        {
            lineas, descuentoGlobalPct = 0, clienteId, pagos, referencias, uuid, tipo, cotizacion, imprimir = false,
        })).GetProperty("venta");

    /// <summary>
    /// The sequence these tests expect in the POS80 output of actions that pay out or take in cash:
    /// the paper return refunded in cash and the cash collection.
    /// </summary>
    const string Pulso = "\x1Bp\0";

    static string S(JsonElement e, string p) => e.GetProperty(p).GetString()!;
    static decimal D(JsonElement e, string p) => e.GetProperty(p).GetDecimal();

    [Fact]
    public async Task Devoluciones_DeEstaCajaYDeOtra_ConNotaElectronicaYDePapel()
    {
        using var caja = await AbiertaAsync(2);
        // Without tipo the sale gets an electronic number, and its return later starts with E34.
        // With tipo B02 the sale gets a paper sequence.
        var e32 = await VenderAsync(caja, [L(1, 450, 2)], new() { [Efectivo] = 2000 });
        var b02 = await VenderAsync(caja, [L(2, 125, 3)], new() { [Efectivo] = 500 }, tipo: "B02");
        // Una venta de la Caja 2 como llegó en su sincronización.
        var ajena = "E320000000777";
        // Writing straight into the ERP's ventas documents under CajaId 2 puts another caja's sale
        // where the return search can reach it. 3 × 210 = 630, plus 113.4 tax, gives the 743.4
        // total.
        caja.Erp!.Documentos("ventas")["a0000000-0000-0000-0000-000000000777"] = new Documento
        {
            CajaId = 2, Recibido = DateTimeOffset.Now,
            Datos = JsonNode.Parse($$"""
                {"uuid":"a0000000-0000-0000-0000-000000000777","numero":"B-000007","encf":"{{ajena}}","fecha":"2026-12-14T16:20:00-04:00",
                 "user_id":3,"subtotal":630,"descuento":0,"itbis":113.4,"total":743.4,"saldo":0,"estado_pago":"SALDADA",
                 "lineas":[{"producto_id":5,"descripcion":"TUBO PVC 1/2\" X 19'","cantidad":3,"precio":210,"descuento":0,"impuesto":113.4,"total":743.4}],
                 "pagos":[{"forma_pago_id":1,"monto":743.4}]}
                """)!.AsObject(),
            Resultado = new JsonObject { ["ok"] = true },
        };

        Assert.Equal("REQUIERE_SUPERVISOR", S(await caja.ErrorAsync("entrarPantalla", new { pantalla = "devolucion" }), "codigo"));
        var token = await caja.SupervisoraAsync("PANTALLA");
        await caja.OkAsync("entrarPantalla", new { pantalla = "devolucion", autorizacion = token });

        // This caja's own encf is found as esLocal. The other caja's number is found remotely even
        // in lower case, with its 743.4 total.
        var local = await caja.OkAsync("buscarFacturaDevolucion", new { texto = S(e32, "encf") });
        Assert.True(local.GetProperty("esLocal").GetBoolean());
        var remota = await caja.OkAsync("buscarFacturaDevolucion", new { texto = ajena.ToLowerInvariant() });
        Assert.False(remota.GetProperty("esLocal").GetBoolean());
        Assert.Equal(743.4m, D(remota, "total"));

        // Returning one of the two items with a CREDITO refund yields an electronic credit note
        // with prefix E34, already FIRMADA.
        var electronica = (await ImprimeAsync(caja, "POS80", "devolver", new
        {
            encf = S(e32, "encf"), lineas = new[] { new { linea = 0, cantidad = 1 } }, motivo = "Mango roto", reembolso = "CREDITO",
        }, "NOTA DE CREDITO ELECTRONICA")).GetProperty("devolucion");
        Assert.StartsWith("E34", S(electronica, "encf"));
        Assert.Equal("FIRMADA", S(electronica, "estado"));

        await caja.OkAsync("buscarFacturaDevolucion", new { texto = S(b02, "numero") });
        // A full return of all 3 units with an EFECTIVO refund and tipoNota B04 yields a B04 note
        // and sends the cash sequence to POS80.
        var papel = (await ImprimeAsync(caja, "POS80", "devolver", new
        {
            encf = S(b02, "encf"), lineas = new[] { new { linea = 0, cantidad = 3 } }, motivo = "No era la medida", reembolso = "EFECTIVO", tipoNota = "B04",
        }, Pulso)).GetProperty("devolucion");
        Assert.StartsWith("B04", S(papel, "encf"));

        await caja.OkAsync("devolver", new { encf = ajena, lineas = new[] { new { linea = 0, cantidad = 1 } }, motivo = "Tubo rajado", reembolso = "CREDITO" });
        await caja.OkAsync("sincronizar");
        remota = await caja.OkAsync("buscarFacturaDevolucion", new { texto = ajena });
        Assert.Equal(247.8m, D(remota, "devuelto"));
        Assert.Equal(1m, D(remota.GetProperty("lineas")[0], "devuelta"));

        // Retrying the signature of an already signed note keeps it FIRMADA. The reprint carries
        // COPIA, and the shift lists all three returns.
        var reintento = await caja.OkAsync("reintentarFirmaDevolucion", new { uuid = S(electronica, "uuid") });
        Assert.Equal("FIRMADA", S(reintento.GetProperty("devolucion"), "estado"));
        await ImprimeAsync(caja, "POS80", "reimprimirDevolucion", new { uuid = S(electronica, "uuid") }, "COPIA");
        Assert.Equal(3, (await caja.OkAsync("devolucionesTurno")).GetArrayLength());
    }

    [Fact]
    public async Task PagoConNotaDeCredito_SeReservaYRebajaSuSaldo()
    {
        using var caja = await AbiertaAsync(1);
        var venta = await VenderAsync(caja, [L(6, 1450, 1)], new() { [Efectivo] = 2000 });
        await caja.OkAsync("buscarFacturaDevolucion", new { texto = S(venta, "encf") });
        var nota = S((await caja.OkAsync("devolver", new
        {
            encf = S(venta, "encf"), lineas = new[] { new { linea = 0, cantidad = 1 } }, motivo = "Color equivocado", reembolso = "CREDITO",
        })).GetProperty("devolucion"), "encf");
        await caja.OkAsync("sincronizar");
        // Returning the 1450 item gives a note with 1711 available after sync, that is 1450 plus
        // 261 of tax. The ncf lookup ignores case.
        Assert.Equal(1711m, D(await caja.OkAsync("consultarNotaCredito", new { ncf = nota.ToLowerInvariant() }), "saldoDisponible"));

        var uuid = Guid.NewGuid().ToString();
        // Reserving 1000 of the note for the sale uuid leaves 711 free.
        Assert.Equal(711m, D(await caja.OkAsync("reservarNotaCredito", new { ncf = nota, monto = 1000, ventaUuid = uuid }), "saldoDisponible"));
        // Lo apartado para esta venta no se le puede dar a otra, ni se paga con la nota lo que no se apartó.
        Assert.Contains("711.00", S(await caja.ErrorAsync("reservarNotaCredito", new { ncf = nota, monto = 800, ventaUuid = Guid.NewGuid().ToString() }), "mensaje"));
        // The same sale uuid is refused when it tries to pay 1200 with the note, more than the
        // 1000 it reserved.
        Assert.Contains("no está reservado", S(await caja.ErrorAsync("vender", new
        {
            lineas = new[] { L(1, 450, 3) }, pagos = new Dictionary<long, decimal> { [NotaCredito] = 1200, [Efectivo] = 400 },
            referencias = new Dictionary<long, string> { [NotaCredito] = nota }, uuid,
        }), "mensaje"));

        // Paying exactly the reserved 1000 plus 600 in cash covers 3 × 450 = 1350 plus 243 tax =
        // 1593. After sync the balance is still 711, so the reservation and the sale count only
        // once.
        await VenderAsync(caja, [L(1, 450, 3)], new() { [NotaCredito] = 1000, [Efectivo] = 600 }, uuid: uuid,
            referencias: new() { [NotaCredito] = nota });
        await caja.OkAsync("sincronizar");
        Assert.Equal(711m, D(await caja.OkAsync("consultarNotaCredito", new { ncf = nota }), "saldoDisponible"));
    }

    [Fact]
    public async Task CuentasPorCobrar_CobroEnEfectivoConReciboYGaveta()
    {
        using var caja = await AbiertaAsync(2);
        // 2 × 590 = 1180, plus 212.4 tax, gives 1392.4, all on credit for client 2. That leaves
        // one open invoice with that balance.
        var venta = await VenderAsync(caja, [L(7, 590, 2)], new() { [Credito] = 1392.4m }, clienteId: 2);
        var factura = (await caja.OkAsync("cobrosPendientes", new { clienteId = 2 })).GetProperty("facturas").EnumerateArray().Single();
        Assert.Equal(S(venta, "encf"), S(factura, "encf"));
        Assert.Equal(1392.4m, D(factura, "saldo"));

        // Each Cobro gets a fresh uuid and movimientoUuid, so every call is a new collection.
        object Cobro(decimal monto) => new
        {
            uuid = Guid.NewGuid().ToString(), clienteId = 2, formaPagoId = Efectivo, movimientoUuid = Guid.NewGuid().ToString(),
            abonos = new[] { new { facturaId = factura.GetProperty("id").GetInt64(), monto, encf = S(factura, "encf") } },
        };
        // 1500 exceeds the balance, and the refusal quotes it with a thousands separator.
        Assert.Contains("1,392.40", S(await caja.ErrorAsync("cobrar", Cobro(1500)), "mensaje"));
        // Collecting 400 in cash prints the receipt with the cash sequence and leaves 1392.4 − 400
        // = 992.4, which the pending total also shows.
        var r = await ImprimeAsync(caja, "POS80", "cobrar", Cobro(400), Pulso);
        Assert.True(r.GetProperty("impresion").GetProperty("ok").GetBoolean());
        var cobro = r.GetProperty("cobro");
        Assert.Equal(992.4m, D(cobro.GetProperty("abonos")[0], "saldo"));
        Assert.Equal(992.4m, D(await caja.OkAsync("cobrosPendientes", new { clienteId = 2 }), "total"));
        // Reprinting the returned cobro object gives the copy heading.
        await ImprimeAsync(caja, "POS80", "imprimirRecibo", new { cobro }, "RECIBO DE COBRO (COPIA)");
    }

    [Fact]
    public async Task Cotizaciones_DeLaCajaYDelErp_HastaFacturarse()
    {
        using var caja = await AbiertaAsync(2);
        // Sends both the sale request and the cart as the page holds it, with a delivery note.
        // Only the printed save goes through ImprimeAsync.
        async Task<string> GuardarAsync(long producto, decimal precio, decimal cantidad, bool imprimir = false)
        {
            var datos = new
            {
                solicitud = new { lineas = new[] { L(producto, precio, cantidad) }, descuentoGlobalPct = 0 },
                pantalla = new { carrito = new[] { L(producto, precio, cantidad) } }, imprimir, nota = "Entrega en obra",
            };
            var r = imprimir ? await ImprimeAsync(caja, "POS80", "guardarCotizacion", datos, "COTIZACI") : await caja.OkAsync("guardarCotizacion", datos);
            return S(r.GetProperty("cotizacion"), "uuid");
        }
        var aprobada = await GuardarAsync(1, 450, 2, imprimir: true);
        var rechazada = await GuardarAsync(2, 125, 1);
        var borrada = await GuardarAsync(3, 85, 4);
        Assert.Equal(3, (await caja.OkAsync("cotizaciones", new { texto = "" })).GetArrayLength());
        // Approving marks the quote APROBADA. eliminarCotizacion returns true for a pending quote
        // and false for the approved one.
        Assert.Equal("APROBADA", S(await caja.OkAsync("aprobarCotizacion", new { uuid = aprobada }), "estado"));
        Assert.True((await caja.OkAsync("rechazarCotizacion", new { uuid = rechazada })).GetBoolean());
        Assert.True((await caja.OkAsync("eliminarCotizacion", new { uuid = borrada })).GetBoolean());
        Assert.False((await caja.OkAsync("eliminarCotizacion", new { uuid = aprobada })).GetBoolean());
        await ImprimeAsync(caja, "POS80", "imprimirCotizacion", new { uuid = aprobada }, "Entrega en obra");

        // Al aprobarla sube, y K-ERP la ofrece con su número junto a la que se aprobó en la oficina.
        var erp = await caja.OkAsync("cotizacionesErp", new { texto = "" });
        // The approved quote is uploaded in the background, so the test polls up to 100 times at
        // 100 ms until two ERP quotes appear. A text search for "calle 5" narrows the list to
        // COT-000001.
        for (int i = 0; i < 100 && erp.GetArrayLength() < 2; i++, await Task.Delay(100))
            erp = await caja.OkAsync("cotizacionesErp", new { texto = "" });
        Assert.Equal(["COT-000001", "COT-000002"], erp.EnumerateArray().Select(q => S(q, "numero")));
        Assert.Equal("COT-000001", S((await caja.OkAsync("cotizacionesErp", new { texto = "calle 5" })).EnumerateArray().Single(), "numero"));

        var pantalla = await caja.OkAsync("cargarCotizacion", new { uuid = aprobada });
        // The loaded carrito elements are sent back as they came. 2 × 450 = 900 plus 162 tax =
        // 1062, paid exactly.
        await VenderAsync(caja, pantalla.GetProperty("carrito").EnumerateArray().Cast<object>().ToArray(), new() { [Efectivo] = 1062 },
            cotizacion: pantalla.GetProperty("cotizacion"));
        // ERP quote 1 loads with client 1, and selling it totals 7552.
        var deErp = await caja.OkAsync("cargarCotizacionErp", new { id = 1 });
        Assert.Equal(1, deErp.GetProperty("cliente").GetProperty("id").GetInt64());
        var venta = await VenderAsync(caja, deErp.GetProperty("carrito").EnumerateArray().Cast<object>().ToArray(), new() { [Efectivo] = 7552 },
            clienteId: 1, cotizacion: deErp.GetProperty("cotizacion"));
        Assert.Equal(7552m, D(venta, "total"));

        // Both invoiced quotes show FACTURADA locally, and the ERP has none left to offer. After
        // sync the ERP holds both as FACTURADA.
        Assert.Equal(2, (await caja.OkAsync("cotizaciones", new { estado = "FACTURADA" })).GetArrayLength());
        Assert.Empty((await caja.OkAsync("cotizacionesErp", new { texto = "" })).EnumerateArray());
        await caja.OkAsync("sincronizar");
        Assert.Equal(["FACTURADA", "FACTURADA"], caja.Erp!.Documentos("cotizaciones").Values.Select(d => (string?)d.Datos["estado"]));
    }

    [Fact]
    public async Task Clientes_EnLineaYSinConexion_YPadronDgii()
    {
        using var caja = new CajaDePrueba();
        await caja.EntrarAsync(2);
        // The lookup accepts the RNC with dashes. A number outside the register is refused with a
        // message.
        var padron = await caja.OkAsync("padronDgii", new { rncCedula = "131-45678-2" });
        Assert.Equal("DISTRIBUIDORA LOS PINOS EIRL", S(padron, "razonSocial"));
        Assert.Contains("no aparece en el padrón", S(await caja.ErrorAsync("padronDgii", new { rncCedula = "130000001" }), "mensaje"));
        // With the ERP reachable, the client is created online and gets id 4.
        var enLinea = await caja.OkAsync("crearCliente", new { nombre = "Los Pinos", rncCedula = "131456782", razonSocial = S(padron, "razonSocial"), tipoComprobante = "31" });
        Assert.True(enLinea.GetProperty("enLinea").GetBoolean());
        Assert.Equal(4, enLinea.GetProperty("cliente").GetProperty("id").GetInt64());

        // With the ERP stopped, creation falls back to offline with a negative temporary id, and
        // the register lookup fails with "Sin conexión".
        caja.Erp!.Detener();
        var sinRed = await caja.OkAsync("crearCliente", new { nombre = "Pedro Gómez", telefono = "809-555-0404" });
        Assert.False(sinRed.GetProperty("enLinea").GetBoolean());
        Assert.True(sinRed.GetProperty("cliente").GetProperty("id").GetInt64() < 0);
        Assert.StartsWith("Sin conexión", S(await caja.ErrorAsync("padronDgii", new { rncCedula = "131456782" }), "mensaje"));

        // Restarting on the same port keeps the linked address valid. After sync, the offline
        // client is found under ERP id 5.
        caja.Erp.Iniciar(new Uri(caja.Erp.Direccion).Port);
        await caja.OkAsync("sincronizar");
        Assert.Equal(5, (await caja.OkAsync("buscarClientes", new { texto = "PEDRO" })).EnumerateArray().Single().GetProperty("id").GetInt64());
    }
}
