using CommunityToolkit.Mvvm.ComponentModel;
using SafetyJSA.ViewModels.Edit;
using Microsoft.Maui.Controls;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using Sentry;
using Microsoft.Maui.ApplicationModel;
using SafetyJSA.Controls;

namespace SafetyJSA.Views.Edit;

[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class TrainingContent : ContentView
{
}
