// Stands in for the WebView2 (Edge) control on non-Windows builds: instead of a page it shows a log
// of the messages exchanged and a one-line box; each line of JSON typed there (Enter) is sent to the
// App as a web message from the navigated page.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    // A RichTextBox: under Mono a multi-line TextBox docked to fill a plain Control stays one line high.
    readonly RichTextBox _registro = new() { ReadOnly = true, Dock = DockStyle.Fill };
    readonly TextBox _entrada = new() { Dock = DockStyle.Bottom };

    public WebView2()
    {
        // Fill first: docking lays out the last added control (the bottom box) first.
        Controls.Add(_registro);
        Controls.Add(_entrada);
        _entrada.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.SuppressKeyPress = true;
            string json = _entrada.Text.Trim();
            _entrada.Clear();
            if (json != "" && CoreWebView2 is not null) CoreWebView2.Recibir(json);
        };
    }

    /// <summary>Null until <see cref="EnsureCoreWebView2Async"/> has run.</summary>
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async()
    {
        CoreWebView2 ??= new CoreWebView2(this);
        return Task.CompletedTask;
    }

    internal void Anotar(string linea) => _registro.AppendText(linea + Environment.NewLine);
}
