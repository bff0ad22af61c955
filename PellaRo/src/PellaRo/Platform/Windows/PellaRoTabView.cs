/*
 * Shows a session tab inside an Avalonia window. It creates a WinForms child control under the
 * native parent handle Avalonia supplies and moves the tab's view panel into it. On teardown the
 * panel returns to the session's hidden parking form, unless another presenter already holds it.
 * Foreground state follows whichever host is showing the panel.
 */
using Avalonia.Platform;

namespace PellaRo.Platform.Windows;

/// <summary>Hosts one <see cref="WebView2Tab"/>'s existing WinForms content inside the Avalonia
/// tree by reparenting its HWND into a child host the native creation callback returns. The
/// single reparent seam: both the parking form and a presenting host use it, so visibility and
/// ownership have one writer.</summary>
public sealed class PellaRoTabView : Avalonia.Controls.NativeControlHost
{
    private readonly WebView2Session _session;
    private readonly WebView2Tab _tab;
    /// <summary>
    /// Null until Avalonia asks for the native control, and null again after it is destroyed.
    /// </summary>
    private ChildHost? _host;

    internal PellaRoTabView(WebView2Session session, WebView2Tab tab)
    {
        _session = session;
        _tab = tab;
    }

    public WebView2Tab Tab => _tab;

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        _host = new ChildHost(parent.Handle);
        // Creating the control applies the CreateParams below, making it a child window of
        // Avalonia's parent.
        _host.CreateControl();
        System.Windows.Forms.Panel view = _tab.Inner.View;
        view.Dock = System.Windows.Forms.DockStyle.Fill;
        // Adding the panel moves it out of its previous parent, such as the parking form or
        // another host.
        _host.Controls.Add(view);
        view.Visible = true;
        _tab.Inner.SetForeground(true); // the presented host is foreground
        return new PlatformHandle(_host.Handle, "HWND");
    }

    protected override void DestroyNativeControlCore(IPlatformHandle control)
    {
        System.Windows.Forms.Panel view = _tab.Inner.View;
        try
        {
            // If a host is torn down while the WinForms Panel is no longer hosted by it (another
            // host already holds it), only the host is disposed; otherwise the view goes back to the parking parent.
            if (view.IsDisposed || !ReferenceEquals(view.Parent, _host))
            {
                _host?.Dispose();
                _host = null;
                return;
            }
            _tab.Inner.SetForeground(false);
            view.Visible = false;
            // The panel goes back under the parking form, so it stays alive and hidden until a
            // view adopts it again.
            if (!view.IsDisposed) _session.ParkingParent.Controls.Add(view);
        }
        catch (ObjectDisposedException)
        {
            // Disposed during teardown; nothing left to adopt.
        }
        // The host is disposed on this path too; _host ends null in every case.
        _host?.Dispose();
        _host = null;
    }

    private sealed class ChildHost : System.Windows.Forms.Control
    {
        private readonly nint _parent;
        private const int WS_CHILD = 0x40000000;
        private const int WS_CLIPCHILDREN = 0x02000000;
        private const int WS_CLIPSIBLINGS = 0x04000000;

        public ChildHost(nint parent) => _parent = parent;

        protected override System.Windows.Forms.CreateParams CreateParams
        {
            get
            {
                System.Windows.Forms.CreateParams cp = base.CreateParams;
                cp.Parent = _parent;
                // Adds child-window and clipping styles, so painting excludes the areas of child
                // and sibling windows.
                cp.Style = cp.Style | WS_CHILD | WS_CLIPCHILDREN | WS_CLIPSIBLINGS;
                return cp;
            }
        }
    }
}
