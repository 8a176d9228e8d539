
namespace SytaNor.Core.Api;

/// <summary>Saldo disponible de una nota de credito.</summary>
public sealed record NotaCreditoSaldo(string Ncf, ClienteRef Cliente, decimal Total, decimal SaldoDisponible);
