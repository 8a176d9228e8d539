using System.IO.Ports;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SytaNor.Core.Ventas;

namespace SytaNor.Windows;

/// <summary>
/// Báscula (y escáner) de la caja: puerto serie leído con <see cref="LectorBalanza"/> o, con el
/// protocolo <c>opos</c>, los controles OPOS de balanza y escáner. Una sola por proceso.
/// </summary>
public static class BalanzaWindows
{
    private static readonly object _bloqueo = new();
    private static LectorBalanza? _lector;
    private static dynamic? _escala, _escaner;
    private static Action<int>? _alEscanear;

    /// <summary>Un código leído por el escáner de la balanza.</summary>
    public static event Action<string>? Escaneo;

    public static ConfigBalanzaCaja Config { get; private set; } = ConfigBalanzaCaja.Apagada;

    /// <summary>La balanza quedó abierta y puede pesar.</summary>
    public static bool Lista { get; private set; }

    /// <summary>Por qué no quedó lista, o el aviso de lo que falló aunque pese (el escáner OPOS).</summary>
    public static string? Error { get; private set; }

    public static string[] Puertos() => SerialPort.GetPortNames().Distinct().OrderBy(p => p.Length).ThenBy(p => p).ToArray();

    public static string[] NombresOpos() => NombresEn(@"SOFTWARE\OLEforRetail\ServiceOPOS\Scale");

    public static string[] EscaneresOpos() => NombresEn(@"SOFTWARE\OLEforRetail\ServiceOPOS\Scanner");

    /// <summary>Las últimas líneas que llegaron por el puerto serie (para el formulario).</summary>
    public static IReadOnlyList<string> Recibido() => _lector?.Recibido ?? [];

    /// <summary>Cierra lo abierto y aplica la configuración; una apagada deja la balanza apagada sin error.</summary>
    public static void Configurar(ConfigBalanzaCaja c)
    {
        lock (_bloqueo)
        {
            Cerrar();
            Config = c;
            Lista = false;
            Error = c.Activa ? c.Error() : null;
            if (!c.Activa || Error is not null) return;
            if (c.Protocolo == "opos") { AbrirOpos(c); return; }
            try
            {
                var lector = new LectorBalanza(new PuertoSerie(c), new ProtocoloBalanza(c));
                lector.Escaneo += cod => Escaneo?.Invoke(cod);
                _lector = lector;
                Lista = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
            {
                Error = $"No se pudo abrir el puerto {c.Puerto} de la balanza: {ex.Message}";
            }
        }
    }

    public static async Task<ResultadoPeso> LeerPesoAsync()
    {
        if (!Config.Activa) return ResultadoPeso.Error("no_lista", "No hay balanza configurada en esta caja.");
        if (!Lista) return ResultadoPeso.Error("puerto", Error ?? "La balanza no está lista.");
        if (_lector is { } lector) return await lector.LeerPesoAsync();
        var escala = _escala;
        try
        {
            int rc = escala!.ReadWeight(out int peso, 3000);
            int extendido = rc == OposBalanza.Extendido ? escala.ResultCodeExtended : 0;
            return OposBalanza.Interpretar(rc, extendido, peso, (int)escala.WeightUnit, Config.Unidad);
        }
        catch (COMException ex)
        {
            return ResultadoPeso.Error("sin_respuesta", $"La balanza OPOS no respondió: {ex.Message}");
        }
    }

    private static string[] NombresEn(string clave)
    {
        using var k = Registry.LocalMachine.OpenSubKey(clave);
        return k?.GetSubKeyNames().OrderBy(n => n).ToArray() ?? [];
    }

    private static void AbrirOpos(ConfigBalanzaCaja c)
    {
        _escala = AbrirControl("OPOS.Scale", c.Puerto.Trim(), "balanza", out var error);
        if (_escala is null) { Error = error; return; }
        Lista = true;
        if (!c.Escaner) return;
        var nombre = (c.NombreEscaner ?? "").Trim();
        _escaner = AbrirControl("OPOS.Scanner", nombre, "escáner", out error);
        if (_escaner is null) { Error = error; return; }   // pesa igual: queda como aviso
        var escaner = _escaner;
        // El control entrega cada lectura en DataEvent y apaga DataEventEnabled: se vuelve a encender.
        _alEscanear = _ =>
        {
            string codigo = escaner.ScanDataLabel is string l && l.Trim() != "" ? l.Trim() : ((string)escaner.ScanData).Trim();
            escaner.DataEventEnabled = true;
            if (codigo != "") Escaneo?.Invoke(codigo);
        };
        try
        {
            escaner.DataEvent += _alEscanear;
            escaner.DecodeData = true;
            escaner.DataEventEnabled = true;
        }
        catch (COMException ex)
        {
            Error = $"El escáner OPOS «{nombre}» no entrega lecturas: {ex.Message}";
        }
    }

    /// <summary>Crea el control por su ProgID, lo abre con el nombre lógico, lo reclama y lo habilita.</summary>
    private static dynamic? AbrirControl(string progId, string nombre, string que, out string? error)
    {
        Type? tipo = null;
        try { tipo = Type.GetTypeFromProgID(progId); }
        catch (NotImplementedException) { }   // sin COM (Mono)
        if (tipo is null)
        {
            error = $"No está instalado el control OPOS de {que} ({progId}): instale los controles OPOS (CCO) del fabricante.";
            return null;
        }
        dynamic? d = null;
        string paso = "Open";
        try
        {
            d = Activator.CreateInstance(tipo)!;
            int rc = d.Open(nombre);
            if (rc == OposBalanza.Exito) { paso = "ClaimDevice"; rc = d.ClaimDevice(1000); }
            if (rc == OposBalanza.Exito) { paso = "DeviceEnabled"; d.DeviceEnabled = true; rc = d.ResultCode; }
            if (rc == OposBalanza.Exito) { error = null; return d; }
            error = que == "balanza" ? OposBalanza.ErrorAlAbrir(paso, nombre, rc)
                : $"El {que} OPOS «{nombre}» falló en {paso}: {OposBalanza.Codigo(rc)}.";
        }
        catch (COMException ex)
        {
            error = $"El {que} OPOS «{nombre}» falló en {paso}: {ex.Message}";
        }
        Liberar(d);
        return null;
    }

    private static void Cerrar()
    {
        _lector?.Dispose();
        _lector = null;
        if (_escaner is not null && _alEscanear is not null)
            try { _escaner.DataEvent -= _alEscanear; } catch (COMException) { }
        Liberar(_escaner);
        Liberar(_escala);
        _escaner = _escala = null;
        _alEscanear = null;
    }

    private static void Liberar(dynamic? d)
    {
        if (d is null) return;
        try { d.DeviceEnabled = false; d.ReleaseDevice(); d.Close(); }
        catch (COMException) { }
        Marshal.FinalReleaseComObject((object)d);
    }

    /// <summary>Puerto serie de la balanza: un hilo lee y entrega los bytes al lector.</summary>
    private sealed class PuertoSerie : IPuertoBalanza
    {
        private readonly SerialPort _puerto;
        private volatile bool _cerrado;

        public event Action<byte[]>? Recibido;

        public PuertoSerie(ConfigBalanzaCaja c)
        {
            var paridad = c.Paridad switch
            {
                "par" => Parity.Even, "impar" => Parity.Odd, "marca" => Parity.Mark, "espacio" => Parity.Space,
                _ => Parity.None,
            };
            _puerto = new SerialPort(c.Puerto.Trim(), c.Baudios, paridad, c.BitsDatos,
                c.BitsParada == 2 ? StopBits.Two : StopBits.One) { ReadTimeout = 500, WriteTimeout = 1000 };
            _puerto.Open();
            new Thread(Leer) { IsBackground = true, Name = "Balanza " + c.Puerto }.Start();
        }

        private void Leer()
        {
            var buf = new byte[256];
            while (!_cerrado)
            {
                int n;
                try { n = _puerto.Read(buf, 0, buf.Length); }
                catch (TimeoutException) { continue; }
                // Cerrado o desconectado: la próxima escritura del lector da el error del puerto.
                catch (Exception ex) when (ex is IOException or InvalidOperationException or ObjectDisposedException) { return; }
                if (n > 0) Recibido?.Invoke(buf.AsSpan(0, n).ToArray());
            }
        }

        public void Escribir(byte[] datos) => _puerto.Write(datos, 0, datos.Length);

        public void Dispose()
        {
            _cerrado = true;
            _puerto.Dispose();
        }
    }
}
