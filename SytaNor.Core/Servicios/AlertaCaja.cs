namespace SytaNor.Core.Servicios;

/// <summary>
/// Una alerta del diagnóstico de la caja.
/// </summary>
public sealed record AlertaCaja(string Codigo, string Nivel, string Titulo, string Detalle);
