/*
 * Immutable records that group pending invoices by client with totals and balances, reference
 * payment methods, and report amounts applied to invoices with their resulting balance.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SytaNor.Core.Api;

/// <summary>
/// Fecha and Vence are plain strings and Vencida is a stored flag, so the record itself parses no
/// dates and computes nothing.
/// </summary>
public sealed record FacturaPendiente(
    long Id, string Uuid, string Numero, string Encf,
    string Fecha, string Vence, bool Vencida, decimal Total, decimal Saldo);

public sealed record PendientesCliente(
    ClienteRef Cliente, List<FacturaPendiente> Facturas, decimal Total);

/// <summary>
/// Id is nullable, unlike the invoice ids in the other records.
/// </summary>
public sealed record FormaPagoRef(long? Id, string Codigo, string Descripcion);

public sealed record MovimientoCobro(string Uuid, decimal Monto);

public sealed record AbonoAplicado(
    string Uuid, long FacturaId, string Numero, string Encf, decimal Monto, decimal Saldo);
