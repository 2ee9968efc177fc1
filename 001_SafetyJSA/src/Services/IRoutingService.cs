/*
 * Navigation: named targets, three taking a view model, plus back moves.
 */
using SafetyJSA.ViewModels;
using SafetyJSA.ViewModels.Photo;

namespace SafetyJSA.Services;

public interface IRoutingService
{
    //
    // Register functionality
    //
    Task Registration();

    //
    // LoginPage functionality
    //
    Task LoginAssistance();

    //
    // SyncPage functionality
    //
    Task SelectOfflineJSAs(SelectOfflineJSAsViewModel viewModel);

    //
    // EditSignaturesPage functionality
    //
    Task EditSingleSignature(EditSignaturesViewModel viewModel);

    //
    // EditPhotoPage functionality
    //
    Task EditPhoto(DisplayPhotoViewModel viewModel);

    //
    // Basic navigation functions
    //
    Task GoBack();
    Task GoBackModal();
    /// <summary>
    /// Reaches any page by route string when no named method fits.
    /// </summary>
    Task NavigateTo(string route);
}
