/*
 * Code-behind for the Integrations page; the constructor only loads the paired markup.
 */
using Avalonia.Controls;

namespace TaltaTia.Desktop.Views;

public partial class IntegrationsView : UserControl
{
    public IntegrationsView() => InitializeComponent();
}
