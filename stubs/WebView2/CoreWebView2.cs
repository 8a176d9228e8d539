// Stands in for the WebView2 (Edge) control on non-Windows builds: it renders nothing. Web messages
// come from the text box of the WebView2 control or from standard input; what the App posts is shown
// there and written to standard output.
namespace Microsoft.Web.WebView2.Core;

/// <summary>Cómo se sirven los archivos de una carpeta mapeada a un host virtual.</summary>
public enum CoreWebView2HostResourceAccessKind
{
    Deny = 0,
    Allow = 1,
    DenyCors = 2
}

/// <summary>Un mensaje que la página envió con <c>window.chrome.webview.postMessage</c>.</summary>
public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
{
    internal CoreWebView2WebMessageReceivedEventArgs(string source, string webMessageAsJson)
    {
        Source = source;
        WebMessageAsJson = webMessageAsJson;
    }

    /// <summary>La URL del documento que envió el mensaje.</summary>
    public string Source { get; }

    public string WebMessageAsJson { get; }
}

public sealed class CoreWebView2Settings
{
    internal CoreWebView2Settings() { }

    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
}

public sealed class CoreWebView2
{
    readonly WinForms.WebView2 _control;
    readonly Dictionary<string, string> _carpetas = new(StringComparer.OrdinalIgnoreCase);
    string _url = "about:blank";
    bool _leyendo;

    internal CoreWebView2(WinForms.WebView2 control) => _control = control;

    public CoreWebView2Settings Settings { get; } = new();

    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

    public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
        CoreWebView2HostResourceAccessKind accessKind)
    {
        _carpetas[hostName] = folderPath;
        _control.Anotar($"Host {hostName} -> {folderPath} ({accessKind})");
    }

    /// <summary>
    /// Records the URL as the source of later messages. For a mapped host it checks that the file
    /// exists. The first navigation also starts reading messages from standard input.
    /// </summary>
    public void Navigate(string uri)
    {
        _url = uri;
        var u = new Uri(uri);
        if (_carpetas.TryGetValue(u.Host, out var carpeta))
        {
            string archivo = Path.Combine(carpeta, Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/'));
            _control.Anotar($"Navegar {uri}: {archivo} " + (File.Exists(archivo) ? "existe" : "NO EXISTE"));
        }
        else _control.Anotar("Navegar " + uri);
        if (_leyendo) return;
        _leyendo = true;
        // Each line is handed to the UI thread; Navigate always runs there, so its context is the
        // WinForms one.
        var ui = SynchronizationContext.Current;
        new Thread(() =>
        {
            string? linea;
            while ((linea = Console.In.ReadLine()) != null)
            {
                if (linea.Trim() == "") continue;
                string json = linea;
                // Once the window has gone the UI thread takes no more work: stop reading.
                try { ui.Post(_ => { if (!_control.IsDisposed) Recibir(json); }, null); }
                catch (Exception) { return; }
            }
        }) { IsBackground = true, Name = "WebView2 stdin" }.Start();
    }

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        _control.Anotar("<< " + webMessageAsJson);
        Console.Out.WriteLine(webMessageAsJson);
        Console.Out.Flush();
    }

    /// <summary>Raises a line of JSON as a message posted by the page now loaded.</summary>
    internal void Recibir(string json)
    {
        _control.Anotar(">> " + json);
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(_url, json));
    }
}
