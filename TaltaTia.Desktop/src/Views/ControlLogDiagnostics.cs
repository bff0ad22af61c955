/*
 * Describes controls for developer trace lines: a control as its type and name, and where it sits
 * as the path from the window down to it, for example "MainWindow/Grid/ProfileView/Button#SignIn".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.VisualTree;

namespace TaltaTia.Desktop.Views;

public static class ControlLogDiagnostics
{
    public static string DescribeObject(object value) =>
        value is StyledElement { Name: { Length: > 0 } name }
            ? $"{value.GetType().Name}#{name}"
            : value.GetType().Name;

    public static string DescribePath(Control control) =>
        string.Join("/", control.GetSelfAndVisualAncestors().Reverse().Select(DescribeObject));

    // A text inline is not in the visual tree: its path is the text control holding it, then the
    // inlines down to it.
    public static string DescribeInlinePath(Inline inline)
    {
        var parts = new List<string>();
        StyledElement? element = inline;
        while (element is not null and not Control)
        {
            parts.Insert(0, DescribeObject(element));
            element = element.Parent;
        }
        return (element is Control host ? DescribePath(host) : "<unknown>") + "/" + string.Join("/", parts);
    }
}
