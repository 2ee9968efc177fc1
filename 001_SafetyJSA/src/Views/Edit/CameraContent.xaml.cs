/*
 * Code-behind for a MAUI view whose constructor builds its XAML-declared layout.
 */
using Microsoft.Maui.Controls;

namespace SafetyJSA.Views.Edit;

public partial class CameraContent : ContentView
{
    public CameraContent()
    {
        InitializeComponent();
    }
}
