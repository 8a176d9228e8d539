using System.Text.Json;
using System.Text.Json.Serialization;

namespace SytaNor.Core.Api;

/// <summary>Error de la API del ERP con el código del sobre de error y el status HTTP.</summary>
public sealed class BrariVikApiException : Exception
{
    /// <summary>
    /// It is above 500, so filters testing Status &gt;= 500 treat it as a server error, while
    /// EsDeRed does not.
    /// </summary>
    public const int RespuestaIlegible = 999;

    public BrariVikApiException(int status, string codigo, string mensaje, Exception interna = null)
        : base(mensaje, interna)
    {
        Status = status;
        Codigo = codigo;
    }

    /// <summary>Código HTTP; <c>0</c> = no hubo respuesta (sin red, timeout o interrupción).</summary>
    public int Status { get; }

    public string Codigo { get; }

    /// <summary>Sin red, timeout o caída del servidor: el llamador puede encolar y reintentar.</summary>
    public bool EsDeRed => Status == 0 || Status == 502 || Status == 503 || Status == 504;

    /// <summary>Falta vincular (o el token fue revocado): la app debe volver al diálogo de vinculación.</summary>
    public bool RequiereVincular => Status == 401;

    public override string ToString() => $"{Codigo} ({Status}): {Message}";
}
