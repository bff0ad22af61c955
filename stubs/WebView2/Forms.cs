// Stand-in for the System.Windows.Forms members the browser adapter calls (WinForms exists only on
// Windows). Controls keep their tree, visibility and disposal, but no window is ever created:
// Handle is zero and nothing is drawn. BeginInvoke/Invoke run on the thread that created the control.
using System.ComponentModel;

namespace System.Windows.Forms;

public class Control : Component
{
    // The creating thread's context, so BeginInvoke/Invoke reach the same thread as in WinForms.
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private Control? _parent;

    public Control() => Controls = new ControlCollection(this);

    public ControlCollection Controls { get; }

    public Control? Parent
    {
        get => _parent;
        set
        {
            if (value is null) _parent?.Controls.Remove(this);
            else value.Controls.Add(this);
        }
    }

    public bool Visible { get; set; } = true;
    public virtual DockStyle Dock { get; set; }
    public virtual string Text { get; set; } = "";
    public bool IsDisposed { get; private set; }

    /// <summary>Always zero: the stand-in creates no native window.</summary>
    public virtual IntPtr Handle => IntPtr.Zero;

    protected virtual CreateParams CreateParams => new() { Caption = Text };

    /// <summary>Reads the creation parameters as WinForms does; no window results.</summary>
    public void CreateControl() => _ = CreateParams;

    /// <summary>Key routing as in WinForms: unhandled command keys go up to the parent.</summary>
    protected virtual bool ProcessCmdKey(ref Message msg, Keys keyData)
        => _parent is not null && _parent.ProcessCmdKey(ref msg, keyData);

    public IAsyncResult BeginInvoke(Action method) => BeginInvoke((Delegate)method);

    public IAsyncResult BeginInvoke(Delegate method)
    {
        var done = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        void Run(object? _)
        {
            try { done.SetResult(method.DynamicInvoke()); }
            catch (Exception e) { done.SetException(e.InnerException ?? e); }
        }
        if (_context is not null) _context.Post(Run, null);
        else ThreadPool.QueueUserWorkItem(Run);
        return done.Task;
    }

    public void Invoke(Action method) => Invoke((Delegate)method);

    public object? Invoke(Delegate method)
    {
        if (_context is null || SynchronizationContext.Current == _context) return method.DynamicInvoke();
        object? result = null;
        _context.Send(_ => result = method.DynamicInvoke(), null);
        return result;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !IsDisposed)
        {
            IsDisposed = true;
            foreach (Control child in Controls.Snapshot()) child.Dispose();
            _parent?.Controls.Remove(this);
        }
        base.Dispose(disposing);
    }

    public class ControlCollection : Collections.IEnumerable
    {
        private readonly Control _owner;
        private readonly List<Control> _items = [];

        public ControlCollection(Control owner) => _owner = owner;

        public int Count => _items.Count;

        /// <summary>Adding a control moves it out of its previous parent, as in WinForms.</summary>
        public virtual void Add(Control? value)
        {
            if (value is null || ReferenceEquals(value._parent, _owner)) return;
            ObjectDisposedException.ThrowIf(value.IsDisposed, value);
            value._parent?.Controls.Remove(value);
            _items.Add(value);
            value._parent = _owner;
        }

        public virtual void Remove(Control? value)
        {
            if (value is not null && _items.Remove(value)) value._parent = null;
        }

        public Collections.IEnumerator GetEnumerator() => _items.GetEnumerator();

        internal Control[] Snapshot() => [.. _items];
    }
}

public class Panel : Control
{
}

public class Form : Control
{
    public bool ShowInTaskbar { get; set; } = true;
    public FormBorderStyle FormBorderStyle { get; set; } = FormBorderStyle.Sizable;
}

public class CreateParams
{
    public string? Caption { get; set; }
    public int Style { get; set; }
    public IntPtr Parent { get; set; }
}

public struct Message
{
    public IntPtr HWnd { get; set; }
    public int Msg { get; set; }
    public IntPtr WParam { get; set; }
    public IntPtr LParam { get; set; }
    public IntPtr Result { get; set; }
}

public enum DockStyle
{
    None = 0,
    Top = 1,
    Bottom = 2,
    Left = 3,
    Right = 4,
    Fill = 5,
}

public enum FormBorderStyle
{
    None = 0,
    FixedSingle = 1,
    Fixed3D = 2,
    FixedDialog = 3,
    Sizable = 4,
    FixedToolWindow = 5,
    SizableToolWindow = 6,
}

/// <summary>Key codes and modifiers, with the values WinForms gives them.</summary>
[Flags]
public enum Keys
{
    KeyCode = 0xFFFF,
    Modifiers = unchecked((int)0xFFFF0000),
    None = 0,
    Back = 8,
    Tab = 9,
    Enter = 13,
    Return = 13,
    Escape = 27,
    Space = 32,
    PageUp = 33,
    PageDown = 34,
    End = 35,
    Home = 36,
    Left = 37,
    Up = 38,
    Right = 39,
    Down = 40,
    Delete = 46,
    D0 = 48, D1 = 49, D2 = 50, D3 = 51, D4 = 52, D5 = 53, D6 = 54, D7 = 55, D8 = 56, D9 = 57,
    A = 65, B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77,
    N = 78, O = 79, P = 80, Q = 81, R = 82, S = 83, T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90,
    F1 = 112, F2 = 113, F3 = 114, F4 = 115, F5 = 116, F6 = 117, F7 = 118, F8 = 119, F9 = 120, F10 = 121,
    F11 = 122, F12 = 123,
    BrowserBack = 166,
    BrowserForward = 167,
    BrowserRefresh = 168,
    BrowserHome = 172,
    Shift = 0x10000,
    Control = 0x20000,
    Alt = 0x40000,
}
