/*
 * Loads a resource dictionary whose entries are declared in the paired XAML and offers one shared
 * static instance.
 */
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Quararel.Maui.Converters;

namespace SafetyJSA
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DevicesStyleSmall : ResourceDictionary
    {
        /// <summary>
        /// Built once, when the type is first used; the public constructor still lets callers
        /// create separate copies.
        /// </summary>
        public static DevicesStyleSmall SharedInstance { get; } = new DevicesStyleSmall();
        public DevicesStyleSmall()
        {
            // Fills the dictionary from the paired XAML, so without this call it would stay empty.
            InitializeComponent();
        }
    }
}
