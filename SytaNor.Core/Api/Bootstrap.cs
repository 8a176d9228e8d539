using System.Collections.Generic;
using System.Text.Json;

namespace SytaNor.Core.Api;

/// <summary>
/// Members after Sync may be absent from the package and then stay null, so every reader must
/// handle null. Muebleria stays a raw JsonElement, so it is never parsed here.
/// </summary>
public sealed record Bootstrap(
    ServidorInfo Servidor,
    DispositivoRef Dispositivo,
    CajaBootstrap Caja,
    EmpresaBootstrap Empresa,
    FiscalBootstrap Fiscal,
    List<ImpuestoDto> Impuestos,
    List<FormaPagoDto> FormasPago,
    List<UsuarioCajaDto> Usuarios,
    TurnoDto TurnoAbierto,
    CatalogoInfo Catalogo,
    SyncInfo Sync,
    List<CategoriaDto>? Categorias = null,
    List<long>? MasVendidos = null,
    NumeracionDto? Numeracion = null,
    List<AlertaDto>? Alertas = null,
    // Series de los artículos (lote/número de serie).
    List<SerieDto>? Series = null,
    // Tarjetas aceptadas en caja.
    List<TarjetaDto>? Tarjetas = null,
    // Niveles de precio de la empresa (nombres).
    PreciosBootstrap? Precios = null,
    bool? Presentaciones = null,
    // Config de rubros de mueblería/ferretería; se guarda tal cual como JSON.
    JsonElement? Muebleria = null);
