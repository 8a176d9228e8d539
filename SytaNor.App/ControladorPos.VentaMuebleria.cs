using System.Text.Json;
using System.Text.Json.Nodes;
using SytaNor.Core.Ventas;

namespace SytaNor.App;

/// <summary>Mueblería: la venta a plazos y el cobro de sus cuotas.</summary>
internal sealed partial class ControladorPos
{
    /// <summary>
    /// Venta a plazos: la venta de siempre (con su comprobante), cobrando el inicial y dejando el
    /// resto a crédito del cliente. El plan de cuotas se guarda como <c>mueb_v_&lt;uuid&gt;</c> y
    /// sube a K-ERP con la venta; sale impreso en dos copias.
    /// </summary>
    async Task<object?> VenderMuebleriaAsync(JsonElement d)
    {
        var cajero = Requerir();
        var mue = Mueb();
        var s = JsonSerializer.Deserialize<SolicitudPantalla>(d.GetRawText(), Json)!;
        if (!Guid.TryParse(s.Uuid, out _)) throw new ArgumentException("Datos inválidos (falta el identificador).");
        if (s.ClienteId is not { } cid) throw new ArgumentException("Una venta a plazos necesita el cliente.");
        if (s.Lineas is not { Count: > 0 }) throw new ArgumentException("El carrito está vacío.");
        var erpId = ClienteErp(cid);
        var plan = CampoObjeto(d, "plan");
        // La pantalla dice weekly/biweekly/monthly; el plan y sus boletas, SEMANAL/QUINCENAL/MENSUAL.
        var i = Array.IndexOf(Frecuencias, CampoTexto(plan, "frecuencia"));
        if (i < 0) throw new ArgumentException("Elija cada cuánto paga el cliente.");
        var frecuencia = new[] { "SEMANAL", "QUINCENAL", "MENSUAL" }[i];
        var cuotas = (int)(CampoEntero(plan, "cuotas") ?? 0);
        if (cuotas < 1) throw new ArgumentException("Indique en cuántas cuotas paga.");
        if (!DateOnly.TryParseExact(CampoTexto(plan, "primera"), "yyyy-MM-dd", out var primera) || primera < DateOnly.FromDateTime(DateTime.Today))
            throw new ArgumentException("Indique el día de la primera cuota.");
        var entrega = CampoObjeto(d, "entrega").ValueKind == JsonValueKind.Object ? EntregaValida(CampoObjeto(d, "entrega")) : null;
        var vendedor = Vendedor(CampoEntero(d, "vendedorId"));

        // A plazos se vende con la lista de la mueblería: ese precio no es un cambio que pida PIN.
        foreach (var l in s.Lineas.Where(l => l.ProductoId.HasValue))
            if (App.Ventas.Producto(l.ProductoId!.Value) is { } p)
                _preciosMuebleria.Add((p.Id, CalculoVenta.R2(p.PrecioNivel(mue.NivelPlazos))));
        var (totales, _) = App.Ventas.Cotizar(Lineas(s), s.DescuentoGlobalPct, s.ClienteId, s.Tipo);
        // Lo cobrado de verdad: lo dado a crédito (04) y el cambio no son inicial.
        var inicial = CalculoVenta.R2(totales.Total - DistribucionPagos.Netear(s.Pagos ?? [], totales.Total, App.Ventas.FormasPago()).Saldo);
        var financiado = CalculoVenta.R2(totales.Total - inicial);
        if (financiado <= 0) throw new ArgumentException("No queda nada que financiar: véndalo al contado.");
        var calendario = TicketsMuebleria.Calendario(frecuencia, primera, cuotas, financiado);

        // Lo de la mueblería queda guardado antes de vender, para que suba con la venta.
        var clave = PrefijoVentaMuebleria + s.Uuid;
        App.Base.GuardarConfig(clave, new JsonObject
        {
            ["cliente_id"] = erpId,
            ["vendedor_id"] = vendedor,
            ["plan"] = new JsonObject
            {
                ["frecuencia"] = frecuencia, ["primera"] = primera.ToString("yyyy-MM-dd", null),
                ["inicial"] = inicial, ["financiado"] = financiado,
                ["mora_pct"] = mue.MoraPct, ["dias_gracia"] = mue.DiasGracia,
                ["cuotas"] = new JsonArray(calendario.Select(q => (JsonNode)new JsonObject
                    { ["numero"] = q.Numero, ["fecha"] = q.Fecha.ToString("yyyy-MM-dd", null), ["monto"] = q.Monto }).ToArray()),
            },
            ["entrega"] = entrega,
        }.ToJsonString());
        _existenciaDeOtraTienda = CampoBool(d, "deOtraTienda");
        object? vendida;
        try { vendida = await EjecutarAsync("vender", d); }
        catch
        {
            App.Base.GuardarConfig(clave, null);
            throw;
        }
        finally { _existenciaDeOtraTienda = false; _preciosMuebleria.Clear(); }

        var venta = App.Base.Venta(s.Uuid!)!;
        Registro.Info("Mueblería", $"Venta a plazos {venta.Numero}: {cuotas} cuotas {frecuencia} de RD$ {financiado:N2} por {cajero.Nombre}");
        _ = SubirEnSilencioAsync();
        var impreso = new TicketsMuebleria.PlanImpreso(venta.Numero, venta.Encf, venta.Fecha,
            venta.ClienteNombre ?? "", venta.ClienteRnc, totales.Total, inicial, financiado, frecuencia,
            mue.MoraPct, mue.DiasGracia, calendario, string.Join(", ", totales.Lineas.Select(l => l.Origen.Descripcion)));
        var cfg = App.Ventas.Config();
        var ancho = AnchoMuebleria();
        var impresionPlan = await ImprimirMuebleriaAsync(
            TicketsMuebleria.Plan(impreso, cfg, mue.Tienda(mue.AlmacenId), cajero.Nombre, "COPIA DEL CLIENTE", ancho),
            TicketsMuebleria.Plan(impreso, cfg, mue.Tienda(mue.AlmacenId), cajero.Nombre, "COPIA DE LA TIENDA", ancho));
        return new { r = vendida, plan = impreso, impresionPlan };
    }

    /// <summary>
    /// Pago de un plan a plazos: K-ERP lo aplica a las cuotas (con su mora) y devuelve el plan al
    /// día; el efectivo entra al turno, sale el plan como recibo y se abre la gaveta.
    /// </summary>
    async Task<object?> CobrarCuotaAsync(JsonElement d)
    {
        var cajero = Requerir();
        var mue = Mueb();
        var turno = App.Ventas.TurnoAbierto() ?? throw new InvalidOperationException("Abra un turno para cobrar.");
        var api = ApiRequerida();
        var planUuid = Uuid(d, "planUuid");
        var monto = CalculoVenta.R2(CampoDecimal(d, "monto"));
        if (monto <= 0) throw new ArgumentException("Indique cuánto paga.");
        var forma = FormaAbono(CampoEntero(d, "formaPagoId"));
        await SubirPendientesAsync(api);
        var r = await api.MuebleriaAsync(HttpMethod.Post, $"planes/{planUuid}/pagos", new
        {
            uuid = Uuid(d, "pagoUuid"), monto, forma_pago_id = forma.Id,
            referencia = NullSiVacio(CampoTexto(d, "referencia")), turno_uuid = turno.Uuid,
            movimiento_uuid = Guid.NewGuid().ToString(), user_id = cajero.Id,
        });
        var plan = CampoObjeto(r, "plan");
        var pago = CampoObjeto(r, "pago");
        _planesCargados[planUuid] = plan.Clone();
        var cliente = CampoTextoONulo(plan, "cliente") ?? CampoTexto(d, "cliente");
        if (forma.Codigo == "01")
            EfectivoYaSubido(CampoTextoONulo(CampoObjeto(pago, "movimiento"), "uuid"), "INGRESO", CampoNumero(pago, "monto"),
                "Cuota factura " + CampoTextoONulo(CampoObjeto(plan, "factura"), "numero") + " · " + cliente, cajero.Id);
        Registro.Info("Mueblería", $"Cuota {monto:N2} del plan {planUuid} por {cajero.Nombre}");
        var impresion = await ImprimirMuebleriaAsync(TicketsMuebleria.Plan(TicketsMuebleria.PlanDeErp(plan, cliente, mue),
            App.Ventas.Config(), mue.Tienda(mue.AlmacenId), cajero.Nombre, "RECIBO DE PAGO", AnchoMuebleria()));
        if (forma.Codigo == "01" && GavetaActiva()) _ = AbrirGavetaEnSilencioAsync();
        return new { r, impresion };
    }
}
