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

    protected virtual CreateParams CreateParams => new();

    /// <summary>Reads the creation parameters as WinForms does; no window results.</summary>
    public void CreateControl() => _ = CreateParams;

    /// <summary>Key routing as in WinForms: unhandled command keys go up to the parent.</summary>
    protected virtual bool ProcessCmdKey(ref Message msg, Keys keyData)
        => _parent is not null && _parent.ProcessCmdKey(ref msg, keyData);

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

    public class ControlCollection
    {
        private readonly Control _owner;
        private readonly List<Control> _items = [];

        public ControlCollection(Control owner) => _owner = owner;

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
    public int Style { get; set; }
    public IntPtr Parent { get; set; }
}

/// <summary>A window message; the stand-in has no message loop, so none carries data.</summary>
public struct Message
{
}

public enum DockStyle
{
    None = 0,
    Fill = 5,
}

public enum FormBorderStyle
{
    None = 0,
    Sizable = 4,
}

/// <summary>Key codes with modifiers; the stand-in has no keyboard, so it produces none.</summary>
[Flags]
public enum Keys
{
    None = 0,
}
