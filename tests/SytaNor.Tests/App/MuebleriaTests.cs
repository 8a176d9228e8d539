/*
 * Tests the furniture-store mode through the calls prefixed with m: installment sales and their
 * plan, the customer account, layaways with payments, deliveries and transfers between stores.
 * AbiertaAsync prepares each register with furniture mode, printers, no drawer and a shift opened
 * with a float of 1,000, so every cash amount taken can be checked against the "esperado" total of
 * "resumen". Amounts in the asserts follow from the payloads built by Plazos and the inline line
 * lists.
 */
using System.Text.Json;
using static SytaNor.Tests.ColasDePrueba;

namespace SytaNor.Tests.App;

/// <summary>
/// Modo mueblería por el puente como lo pide la página, contra el sustituto de K-ERP: venta a plazos
/// y sus cuotas, cuenta del cliente, separados, entregas y traslados entre tiendas.
/// </summary>
public class MuebleriaTests
{
    /// <summary>
    /// Ids as sent in payloads: payment methods, a customer and products; Destornillador is product
    /// 2.
    /// </summary>
    const long Efectivo = 1, Credito = 4, JuanPerez = 2, Pintura = 6, Destornillador = 2;
    /// <summary>
    /// Today in yyyy-MM-dd form, used for the first installment, delivery dates and date filters.
    /// </summary>
    static string Hoy => DateTime.Today.ToString("yyyy-MM-dd");

    /// <summary>Vinculada, con el usuario dentro, impresoras puestas, modo mueblería y un turno abierto.</summary>
    static async Task<CajaDePrueba> AbiertaAsync(long usuario = 2, string impreso = "ticket")
    {
        // The caller disposes of the returned register; impreso picks the furniture print target,
        // "ticket" by default.
        var caja = new CajaDePrueba();
        await caja.EntrarAsync(usuario);
        await caja.OkAsync("guardarImpresoras", new { ticket = "POS80", matricial = "MATRICIAL" });
        // Sin gaveta: su pulso, que sale tras el recibo de un cobro en efectivo, reemplazaría el recibo en POS80.prn.
        await caja.OkAsync("guardarGaveta", new { activa = false });
        await caja.OkAsync("guardarConfigVenta", new { modoMuebleria = true, impresoMuebleria = impreso });
        await caja.OkAsync("abrirTurno", new { fondo = 1000 });
        return caja;
    }

    /// <summary>Dos galones de pintura a la lista de plazos (2): 2,700 + 18 % = 3,186.</summary>
    static readonly object[] Pinturas = [new { productoId = Pintura, cantidad = 2, descuentoPct = 0, precio = 1350 }];

    /// <summary>Venta a plazos de las pinturas: 1,186 de inicial y 2,000 en 4 cuotas semanales desde hoy.</summary>
    static object Plazos(object? entrega = null, string frecuencia = "weekly", string? primera = null, long? cliente = JuanPerez) => new
    {
        uuid = Guid.NewGuid().ToString(), lineas = Pinturas, descuentoGlobalPct = 0, clienteId = cliente, imprimir = false,
        pagos = new Dictionary<long, decimal> { [Efectivo] = 1186, [Credito] = 2000 },
        plan = new { frecuencia, cuotas = 4, primera = primera ?? Hoy }, entrega,
    };

    /// <summary>
    /// Read a required string or decimal property; a missing property throws.
    /// </summary>
    static string S(JsonElement e, string p) => e.GetProperty(p).GetString()!;
    static decimal D(JsonElement e, string p) => e.GetProperty(p).GetDecimal();

    [Fact]
    public async Task VentaAPlazos_QuedaEnLaCuentaConSuPlan_YLaCuotaSeCobra()
    {
        using var caja = await AbiertaAsync();
        // Credit data (guarantor and income) is stored first and later shows on the account.
        var credito = await caja.OkAsync("mGuardarCredito", new { clienteId = JuanPerez, credito = new { garante = "PEDRO PEREZ", ingreso = 35000 } });
        Assert.Equal("PEDRO PEREZ", S(credito.GetProperty("credito"), "garante"));

        var vendida = await ImprimeAsync(caja, "POS80", "mVender",
            Plazos(new { direccion = "Los Mina, calle 3 #8", fecha = Hoy, tanda = "MANANA", armado = true }), "COPIA DE LA TIENDA");
        // The 3,186 sale splits into 1,186 paid in cash and 2,000 on credit, reported as inicial
        // and financiado.
        Assert.Equal(2000m, D(vendida.GetProperty("plan"), "financiado"));
        Assert.Equal(1186m, D(vendida.GetProperty("plan"), "inicial"));

        var cuenta = await caja.OkAsync("mCuenta", new { clienteId = JuanPerez });
        var plan = cuenta.GetProperty("planes")[0];
        Assert.Equal(S(vendida.GetProperty("r").GetProperty("venta"), "numero"), S(plan.GetProperty("factura"), "numero"));
        Assert.Equal(2000m, D(cuenta, "debe"));
        Assert.Equal(35000m, D(cuenta.GetProperty("credito"), "ingreso"));
        // 2,000 over 4 weekly installments gives 500 each.
        Assert.Equal([500m, 500m, 500m, 500m], plan.GetProperty("cuotas").EnumerateArray().Select(q => D(q, "monto")));
        await ImprimeAsync(caja, "POS80", "mImprimirPlan", new { planUuid = S(plan, "uuid"), cliente = "JUAN PEREZ" }, "COPIA DE LA TIENDA");

        // Paying 700 settles installment 1 (500) and 200 of installment 2, leaving 300 due on it
        // and 2,000 − 700 = 1,300 owed in total.
        var pago = await ImprimeAsync(caja, "POS80", "mCobrarCuota",
            new { planUuid = S(plan, "uuid"), monto = 700, formaPagoId = Efectivo, pagoUuid = Guid.NewGuid().ToString() }, "RECIBO DE PAGO");
        var cuotas = pago.GetProperty("r").GetProperty("plan").GetProperty("cuotas");
        Assert.Equal("PAGADA", S(cuotas[0], "estado"));
        Assert.Equal(300m, D(cuotas[1], "falta"));
        Assert.Equal(1300m, D(pago.GetProperty("r").GetProperty("plan"), "debe"));
        // El efectivo del inicial y de la cuota quedan en el turno.
        Assert.Equal(1000m + 1186m + 700m, D(await caja.OkAsync("resumen"), "esperado"));

        // With matricial printing selected, the account statement goes to MATRICIAL instead of
        // POS80.
        await caja.OkAsync("guardarConfigVenta", new { impresoMuebleria = "matricial" });
        await ImprimeAsync(caja, "MATRICIAL", "mImprimirEstado", new { clienteId = JuanPerez }, "ESTADO DE CUENTA");
        // The delivery given with the sale is active and refers to the same invoice.
        var entregas = (await caja.OkAsync("mEntregas", new { estado = "ACTIVAS" })).GetProperty("entregas");
        Assert.Equal(S(plan.GetProperty("factura"), "numero"), S(entregas[0].GetProperty("factura"), "numero"));

        var existencias = (await caja.OkAsync("mExistencias", new { productos = new[] { Pintura } })).GetProperty("productos").GetProperty("6");
        // Product 6 per warehouse: 16 in the first, the 18 the transfer test starts from less the
        // 2 gallons sold, and 8 in the second.
        Assert.Equal([16m, 8m], existencias.GetProperty("almacenes").EnumerateArray().Select(a => D(a, "cantidad")));
    }

    /// <summary>
    /// Each case breaks one plan rule: an unsupported frequency, a first installment date in the
    /// past, or no customer. The message must contain the fragment, and the shift must show no
    /// sales afterwards.
    /// </summary>
    [Theory]
    [InlineData("diario", null, JuanPerez, "cuánto paga")]
    [InlineData("weekly", "2000-01-01", JuanPerez, "primera cuota")]
    [InlineData("weekly", null, null, "necesita el cliente")]
    public async Task VentaAPlazos_SinPlanValido_NoSeVende(string frecuencia, string? primera, long? cliente, string mensaje)
    {
        using var caja = await AbiertaAsync();
        var error = await caja.ErrorAsync("mVender", Plazos(frecuencia: frecuencia, primera: primera, cliente: cliente));
        Assert.Contains(mensaje, S(error, "mensaje"));
        Assert.Equal(0, (await caja.OkAsync("ventasTurno")).GetArrayLength());
    }

    [Fact]
    public async Task Separado_ConAbonos_SeEntrega_YOtroSeCancelaConDevolucion()
    {
        using var caja = await AbiertaAsync();
        var uuid = Guid.NewGuid().ToString();
        // One gallon at 1,450 plus 18 % is 1,711; a deposit of 500 leaves 1,211 due.
        var lineas = new[] { new { productoId = Pintura, cantidad = 1, descuentoPct = 0, precio = 1450 } };
        var separado = await ImprimeAsync(caja, "POS80", "mSeparar", new
        {
            uuid, clienteId = JuanPerez, lineas, descuentoGlobalPct = 0, abono = 500, formaPagoId = Efectivo, abonoUuid = Guid.NewGuid().ToString(),
        }, "RECIBO DE ABONO");
        Assert.Equal(1211m, D(separado.GetProperty("r").GetProperty("separado"), "falta"));
        var entrega = new { direccion = "Los Mina, calle 3 #8", fecha = Hoy, tanda = "TARDE" };
        // Delivery is refused while a balance remains.
        Assert.Contains("saldado", S(await caja.ErrorAsync("mEntregaSeparado", new { uuid, entrega }), "mensaje"));

        // Paying exactly 1,211 brings the balance to 0, after which the delivery note is created
        // with the layaway's number.
        var saldado = await caja.OkAsync("mAbonar", new { uuid, monto = 1211, formaPagoId = Efectivo, abonoUuid = Guid.NewGuid().ToString() });
        Assert.Equal(0m, D(saldado.GetProperty("r").GetProperty("separado"), "falta"));
        var conduce = await caja.OkAsync("mEntregaSeparado", new { uuid, entrega });
        Assert.Equal(S(separado.GetProperty("r").GetProperty("separado"), "numero"), S(conduce.GetProperty("separado"), "numero"));

        // Pending deliveries filtered to today return only this note.
        var pendientes = (await caja.OkAsync("mEntregas", new { estado = "PENDIENTE", desde = Hoy, hasta = Hoy })).GetProperty("entregas");
        Assert.Equal(S(conduce, "numero"), S(pendientes.EnumerateArray().Single(), "numero"));
        // The driver set on EN_CAMINO is kept when the delivery is marked ENTREGADA without one.
        await caja.OkAsync("mEstadoEntrega", new { uuid = S(conduce, "uuid"), estado = "EN_CAMINO", chofer = "LUIS" });
        var entregada = await caja.OkAsync("mEstadoEntrega", new { uuid = S(conduce, "uuid"), estado = "ENTREGADA" });
        Assert.Equal("LUIS", S(entregada, "chofer"));
        // The note prints "en la tarde" for tanda TARDE.
        await ImprimeAsync(caja, "POS80", "mImprimirConduce", new { entrega = entregada }, "en la tarde");
        // A delivered layaway no longer appears in the customer's account.
        Assert.Empty((await caja.OkAsync("mCuenta", new { clienteId = JuanPerez })).GetProperty("separados").EnumerateArray());

        var otro = Guid.NewGuid().ToString();
        await caja.OkAsync("mSeparar", new
        {
            uuid = otro, clienteId = JuanPerez, lineas, descuentoGlobalPct = 0, abono = 800, formaPagoId = Efectivo, abonoUuid = Guid.NewGuid().ToString(),
        });
        // A second layaway with a deposit of 800 is cancelled returning 600; this needs a
        // DEVOLUCION token, and the slip shows 800 − 600 = 200.00 retained.
        var cancelar = new { uuid = otro, devolver = 600, motivo = "Se mudó" };
        Assert.Equal("REQUIERE_SUPERVISOR", S(await caja.ErrorAsync("mCancelarSeparado", cancelar), "codigo"));
        var token = await caja.SupervisoraAsync("DEVOLUCION");
        await ImprimeAsync(caja, "POS80", "mCancelarSeparado",
            new { cancelar.uuid, cancelar.devolver, cancelar.motivo, autorizacion = token }, "CANCELACION DE SEPARADO", "retenido  200.00");
        // Shift cash: 1,000 + 500 + 1,211 + 800 − 600 = 2,911.
        Assert.Equal(1000m + 500m + 1211m + 800m - 600m, D(await caja.OkAsync("resumen"), "esperado"));
    }

    [Fact]
    public async Task Traslados_SeEnvianYSeRecibenEntreTiendas()
    {
        // Runs as user 1; exactly one incoming transfer, from Tienda Norte, is waiting.
        using var caja = await AbiertaAsync(usuario: 1);
        var entrante = (await caja.OkAsync("mTraslados")).GetProperty("traslados").EnumerateArray().Single();
        Assert.Equal("Tienda Norte", S(entrante.GetProperty("origen"), "nombre"));

        // Sending 3 gallons to store 2 leaves the transfer EN_TRANSITO.
        var enviado = await ImprimeAsync(caja, "POS80", "mEnviarTraslado", new
        {
            uuid = Guid.NewGuid().ToString(), destinoId = 2, lineas = new[] { new { producto_id = Pintura, cantidad = 3 } },
        }, "COPIA DE LA TIENDA");
        Assert.Equal("EN_TRANSITO", S(enviado.GetProperty("traslado"), "estado"));
        // Sending 100 gallons fails with a message naming the missing quantity.
        Assert.Contains("No hay 100", S(await caja.ErrorAsync("mEnviarTraslado", new
        {
            uuid = Guid.NewGuid().ToString(), destinoId = 2, lineas = new[] { new { producto_id = Pintura, cantidad = 100 } },
        }), "mensaje"));

        // Receives 3 gallons and 10 of product 2; the print reports a shortfall of 1 against what
        // was sent.
        var recibido = await ImprimeAsync(caja, "POS80", "mRecibirTraslado", new
        {
            uuid = S(entrante, "uuid"),
            lineas = new object[] { new { producto_id = Pintura, cantidad = 3 }, new { producto_id = Destornillador, cantidad = 10 } },
        }, "Faltó 1");
        Assert.Equal("RECIBIDO", S(recibido.GetProperty("traslado"), "estado"));
        await ImprimeAsync(caja, "POS80", "mImprimirTraslado", new { traslado = recibido.GetProperty("traslado") }, "RECIBO DE TRASLADO");

        var existencias = (await caja.OkAsync("mExistencias", new { productos = new[] { Pintura } })).GetProperty("productos").GetProperty("6");
        // First warehouse: 18 − 3 sent + 3 received = 18; the second stays at 8.
        Assert.Equal([18m - 3m + 3m, 8m], existencias.GetProperty("almacenes").EnumerateArray().Select(a => D(a, "cantidad")));
    }
}
