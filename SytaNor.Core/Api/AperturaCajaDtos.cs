using System;
using System.Collections.Generic;

namespace SytaNor.Core.Api;

/// <summary>
/// Usuario de caja. Trae el PIN hasheado, nunca el PIN en crudo.
/// </summary>
public sealed record UsuarioCajaDto(
    long Id,
    string Name,
    string PinHash,
    bool Supervisor = false,
    List<string>? Permisos = null);

/// <summary>Turno de caja.</summary>
public sealed record TurnoDto(
    string Uuid,
    long UserId,
    DateTimeOffset? FechaApertura,
    decimal MontoInicial,
    string Estado);

/// <summary>
/// Catálogo del tenant: limite_max y los recursos habilitados, con el total
/// de filas por recurso.
/// </summary>
public sealed record CatalogoInfo(
    List<string> Recursos,
    int LimiteMax,
    Dictionary<string, long> Totales);

/// <summary>Intervalos de sync, en segundos.</summary>
public sealed record SyncInfo(
    int IntervaloDeltaSeg,
    int IntervaloBootstrapSeg);

/// <summary>
/// Página de un recurso de catálogo. HayMas indica si existe otra página
/// después del cursor; ServidorHora es la hora del servidor.
/// </summary>
public sealed record PaginaCatalogo<T>(
    string Recurso,
    List<T> Items,
    string? Cursor,
    bool HayMas,
    DateTimeOffset ServidorHora);
