namespace SytaNor.Core.Api;

// Una tarjeta aceptada en caja y la forma de pago con la que se cobra.
public sealed record TarjetaDto(long Id, string Nombre, long FormaPagoId, bool Activa = true);
