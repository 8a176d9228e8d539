namespace SytaNor.Core.Api;

/// <summary>Resultado de apartar saldo de una NC. <see cref="ExpiraEn"/> marca el plazo de la reserva.</summary>
public sealed record ReservaNotaCredito(string Ncf, decimal Monto, decimal SaldoDisponible, DateTimeOffset? ExpiraEn);
