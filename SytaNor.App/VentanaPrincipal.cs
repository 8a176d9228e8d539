using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SytaNor.Core.Ventas;
using System.Windows.Forms;

namespace SytaNor.App;

/// <summary>
/// La ventana de la caja: toda su pantalla es la página web en el WebView2. Aquí se juntan el
/// puente con la página, la sincronización periódica y el aviso de vinculación perdida.
/// </summary>
sealed class VentanaPrincipal : Form
{
    const string Sitio = "sytanor.app";
    readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    readonly System.Windows.Forms.Timer _sincronizacion = new();
    PuenteWeb? _puente;
    bool _sincronizando;

    public Composicion App { get; private set; }
    public Actualizador Actualizador { get; }

    public VentanaPrincipal(Composicion app)
    {
        App = app;
        Actualizador = new Actualizador(() => App.Http, () => App.Base.LeerConfig("actualizaciones_url"));
        Text = "K-POS";
        ClientSize = new System.Drawing.Size(1024, 700);
        Controls.Add(_web);
        _sincronizacion.Tick += async (_, _) => await SincronizarAsync();
        Load += async (_, _) => await IniciarAsync();
        FormClosed += (_, _) => _sincronizacion.Stop();
        PerfilesCaja.Cambiado += () => BeginInvoke(new Action(CambiarDeCaja));
    }

    async Task IniciarAsync()
    {
        if (App.Base.LeerConfig("pantalla_completa") == "1") PantallaCompleta(true);
        await _web.EnsureCoreWebView2Async();
        _web.CoreWebView2.SetVirtualHostNameToFolderMapping(Sitio,
            Path.Combine(AppContext.BaseDirectory, "web"), CoreWebView2HostResourceAccessKind.Allow);
        _web.CoreWebView2.WebMessageReceived += async (_, e) => { if (_puente is { } p) await p.RecibirAsync(e); };
        Conectar();
        _web.CoreWebView2.Navigate($"https://{Sitio}/index.html");
    }

    /// <summary>Un puente para la composición de la caja activa, con sus avisos y su ciclo.</summary>
    void Conectar()
    {
        var caja = App.Caja;
        _puente = new PuenteWeb(_web.CoreWebView2, App, this);
        caja.VinculacionPerdida += (_, _) => _puente?.EmitirEstado(caja.Estado());
        ProgramarSincronizacion();
    }

    /// <summary>Cada <c>sync.intervalo_delta_seg</c> del bootstrap; sin bootstrap, cada minuto.</summary>
    void ProgramarSincronizacion()
    {
        int segundos;
        try { segundos = App.Ventas.Config().Sync.IntervaloDeltaSeg; }
        catch (VentaException) { segundos = 0; }
        _sincronizacion.Interval = (segundos > 0 ? segundos : 60) * 1000;
        _sincronizacion.Start();
    }

    async Task SincronizarAsync()
    {
        // Una caja sin vincular no tiene con quién sincronizar, y un ciclo no se encima con otro.
        if (_sincronizando || !App.Caja.Estado().Vinculada) return;
        _sincronizando = true;
        try
        {
            var est = await App.Caja.SincronizarAsync();
            App.TrasSincronizar(est);
            _puente?.EmitirEstado(est);
        }
        catch (Exception e) { Registro.Error("Sincronización", e); }
        finally
        {
            _sincronizando = false;
            ProgramarSincronizacion();
        }
    }

    /// <summary>Otra caja del equipo pasó a ser la activa: su composición reemplaza a esta.</summary>
    void CambiarDeCaja()
    {
        var anterior = App;
        App = Composicion.Crear();
        anterior.Dispose();
        Conectar();
        _web.CoreWebView2.Navigate($"https://{Sitio}/index.html");
    }

    public object EstadoVentana() => new
    {
        pantallaCompleta = FormBorderStyle == FormBorderStyle.None,
        estado = WindowState.ToString().ToLowerInvariant(),
    };

    public object Ventana(string op)
    {
        switch (op)
        {
            case "completa":
            case "normal":
                PantallaCompleta(op == "completa");
                App.Base.GuardarConfig("pantalla_completa", op == "completa" ? "1" : null);
                break;
            case "minimizar":
                WindowState = FormWindowState.Minimized;
                break;
            case "cerrar":
                BeginInvoke(new Action(Close));
                break;
            default:
                throw new ArgumentException("Operación de ventana desconocida: " + op);
        }
        return EstadoVentana();
    }

    void PantallaCompleta(bool si)
    {
        FormBorderStyle = si ? FormBorderStyle.None : FormBorderStyle.Sizable;
        WindowState = si ? FormWindowState.Maximized : FormWindowState.Normal;
    }
}
