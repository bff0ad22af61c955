/*
 * Loads the view's layout from markup, then writes developer-log trace entries when the view
 * loads, when its data context changes and when a pointer is released. Each pointer-release entry
 * is written before base handling runs.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace TaltaTia.Desktop.Views;

public partial class ProfileView : UserControl
{
    public ProfileView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            DevLogger.Trace("[ProfileView] DataContextChanged");
        };
    }

    protected override void OnPointerReleased(Avalonia.Input.PointerReleasedEventArgs e)
    {
        var source = e.Source;
        var sourceName = source?.GetType().Name ?? "<null>";
        // Controls and text inlines each get their own path description; any other source, or no
        // source, is logged as "<unknown>/".
        var sourcePath = source is Control sourceControl
            ? ControlLogDiagnostics.DescribePath(sourceControl)
            : source is Avalonia.Controls.Documents.Inline inline
                ? ControlLogDiagnostics.DescribeInlinePath(inline)
                : "<unknown>/";

        DevLogger.Trace($"[ProfileView] PointerReleased sender={ControlLogDiagnostics.DescribeObject(this)} source={sourceName}@{sourcePath}");
        base.OnPointerReleased(e);
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        DevLogger.Trace("[ProfileView] Loaded");
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}
