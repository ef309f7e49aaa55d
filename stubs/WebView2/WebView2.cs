// Stand-in for the Microsoft.Web.WebView2 package (a renderer), used on this machine only: the
// members the main program calls. The control renders no page; it shows the address it holds.
namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString() => "stand-in";
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>The browser control: holds the address and lets the user type another; renders no page.</summary>
    public class WebView2 : Control
    {
        private readonly TextBox _address = new() { Dock = DockStyle.Top };

        public WebView2()
        {
            Controls.Add(new Label { Dock = DockStyle.Fill, Text = "Navegador de prueba: no muestra páginas.", TextAlign = ContentAlignment.MiddleCenter });
            Controls.Add(_address);
        }

        public Uri? Source
        {
            get => Uri.TryCreate(_address.Text.Trim(), UriKind.Absolute, out var uri) ? uri : null;
            set => _address.Text = value?.ToString() ?? "";
        }
    }
}
