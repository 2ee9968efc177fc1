using SafetyJSA.ViewModels;
using SafetyJSA.ViewModels.Photo;
using SafetyJSA.Views;

namespace SafetyJSA.Services;

/// <summary>
/// Navigates through the current Shell. Routes are the ones AppShell registers; the two pages
/// that have no route are built here, given the caller's view model, and pushed on the stack
/// (each page's Shell.PresentationMode says how it is shown).
/// </summary>
public class ShellRoutingService : IRoutingService
{
    private SelectOfflineJSAsPage _SelectOfflineJSAsPage;

    public Task Registration()
    {
        return Shell.Current.GoToAsync(Constants.RegistrationPageRoute);
    }

    public Task LoginAssistance()
    {
        return Shell.Current.GoToAsync(Constants.LoginAssistance);
    }

    /// <summary>
    /// One page serves the view model on every visit, so no page closed earlier stays bound to it.
    /// </summary>
    public Task SelectOfflineJSAs(SelectOfflineJSAsViewModel viewModel)
    {
        if (_SelectOfflineJSAsPage?.BindingContext != viewModel)
            _SelectOfflineJSAsPage = new SelectOfflineJSAsPage { BindingContext = viewModel };

        return Shell.Current.Navigation.PushAsync(_SelectOfflineJSAsPage);
    }

    /// <summary>
    /// The single-signature page shares the list's view model, so a save there is seen by the
    /// list when the page closes.
    /// </summary>
    public Task EditSingleSignature(EditSignaturesViewModel viewModel)
    {
        return Shell.Current.Navigation.PushAsync(new EditSingleSignaturePage { BindingContext = viewModel });
    }

    /// <summary>
    /// The photo page builds its own view model, which reads the photo from PassedPhoto, so that
    /// is set before navigating.
    /// </summary>
    public Task EditPhoto(DisplayPhotoViewModel viewModel)
    {
        AddEditPhotoViewModel.PassedPhoto = viewModel;

        return Shell.Current.GoToAsync(Constants.AddEditPhotoRoute);
    }

    public Task GoBack()
    {
        return Shell.Current.GoToAsync("..");
    }

    public Task GoBackModal()
    {
        return Shell.Current.Navigation.PopModalAsync();
    }

    public Task NavigateTo(string route)
    {
        return Shell.Current.GoToAsync(route);
    }
}
