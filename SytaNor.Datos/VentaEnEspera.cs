namespace SytaNor.Datos;

/// <summary>Una venta guardada para retomarla o cobrarla después.</summary>
public sealed record VentaEnEspera(long Id, string Etiqueta, long UserId, string Cajero, decimal Total, int Lineas, System.DateTimeOffset CreadoEn);
