/*
 * Loads the chat panel's markup, whose bindings target the AI view model.
 */
using Avalonia.Controls;

namespace TaltaTia.Desktop.Views;

public partial class AiView : UserControl
{
    public AiView()
    {
        // Builds the controls declared in the markup; bindings need it.
        InitializeComponent();
    }
}
