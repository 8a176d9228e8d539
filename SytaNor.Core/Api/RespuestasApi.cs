namespace SytaNor.Core.Api;

/// Estado del servidor para calcular el desfase del reloj local.
public sealed record ServidorInfo(DateTimeOffset Hora, int Api);

/// `dispositivos/emparejar` (200): Caja trae `prefijo`.
public sealed record RespuestaEmparejar(
    string Token,
    DispositivoRef Dispositivo,
    CajaRef Caja,
    string Tenant,
    ServidorInfo Servidor);

public sealed record DispositivoRef(string Uuid);

/// <summary>
/// Id is a long, like the clienteId and userId this client sends.
/// </summary>
public sealed record CajaRef(long Id, string Nombre, string Prefijo);
