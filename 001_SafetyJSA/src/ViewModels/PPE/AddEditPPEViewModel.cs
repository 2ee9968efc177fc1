/*
 * Lets the user tick which PPE items apply to one topic and writes the choices back through
 * DataProvider. Each time the page appears, LoadPPE rebuilds the PPE collection from the provider
 * and marks the items that already have a stored link as selected. UpdateCommand then walks that
 * collection: it saves ticked items and deletes unticked ones that were stored. It navigates back
 * only if every call succeeded. Every provider call goes through a Try wrapper that turns an
 * exception into a failed result.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Quararel.Maui.Models.Enums;
using Quararel.Maui.Services;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using Splat;

namespace SafetyJSA.ViewModels.PPE;

/// <summary>
/// Shell navigation copies the "id" query value into TopicId, and every provider call in this class
/// uses it.
/// </summary>
[QueryProperty(nameof(TopicId), "id")]
public class AddEditPPEViewModel : BaseViewModel
{
    #region Private Properties
    private readonly IVariables _Variables;
    private readonly IDialogService _DialogService;
    #endregion

    #region Public Properties
    public int TopicId { get; set; }

    public CheckboxColor CheckboxColor { get; set; }

    public ObservableCollection<TopicPPE> PPE { get; } = new ObservableCollection<TopicPPE>();

    public IAsyncRelayCommand UpdateCommand { get; }    
    #endregion

    #region Constructors
    public AddEditPPEViewModel(IRoutingService routing, IVariables variables) : base(routing, variables)
    {
        UpdateCommand = new AsyncRelayCommand(Update);
        // Both services come from the Splat locator rather than from the constructor arguments, so
        // they are resolved even when null is passed in.
        _Variables = Locator.Current.GetService<IVariables>();
        _DialogService = Locator.Current.GetService<IDialogService>();

        // The colour is chosen once, at construction, so later changes to the flag do not recolour
        // the checkboxes.
        CheckboxColor = _Variables.IsValvoToEHS ? CheckboxColor.SolidGreen : CheckboxColor.Blue;
    }

    // required for unit testing
    public AddEditPPEViewModel() : this(null, null)
    {
        
    }
    #endregion

    #region Overrides
    protected override async Task OnPageAppearing()
    {
        IsBusy = true;
        await LoadPPE();
        IsBusy = false;
    }
    #endregion

    #region Private Methods
    private async Task LoadPPE()
    {
        // The collection is cleared first so that revisiting the page does not duplicate items.
        // After a provider failure or an empty result the list stays empty.
        PPE.Clear();
        var ppeFromDataProvider = await TryToGetPPEFromDataProvider();

        if (ppeFromDataProvider == null || ppeFromDataProvider.Count == 0)
        {
            return;
        }

        ppeFromDataProvider.ForEach(x => 
        {
            // A nonzero TopicReqPPEId means the item is already linked to the topic, so it starts
            // ticked. For example, id 12 shows ticked and id 0 shows unticked.
            x.IsSelected = x.TopicReqPPEId != 0;
            PPE.Add(x);
        });
    }

    private async Task Update()
    {
        IsBusy = true;

        // Every selected item is saved again, even if it was already stored. On any save or delete
        // failure the page stays open with an error.
        var success = true;
        foreach (var OnePPE in PPE) 
        {
            // if the item is selected save it
            if (OnePPE.IsSelected)
            {
                // The non-short-circuit & keeps saving and deleting the remaining items after an
                // earlier failure. With &&, a false success would skip every later await.
                success = success & await TryToSaveToDataProvider(OnePPE);
                continue;
            }

            // if the item was unselected and is in the table, delete it
            if (OnePPE.TopicReqPPEId != 0)
            {
                success = success & await TryToDeleteFromDataProvider(OnePPE);
            }
        }

        if (!success)
        {
            await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
            IsBusy = false;
            return;
        }

        // Navigation back happens only when every save and delete returned true.
        await Routing.GoBack();
        IsBusy = false;
    }

    private async Task<bool> TryToDeleteFromDataProvider(TopicPPE ppe)
    {
        try
        {
            // Any exception is reported as false, so Update treats it the same as a delete that
            // returned false.
            return await DataProvider.Delete(TopicId, ppe);
        }
        catch
        {
            return false;
        }
    }
    private async Task<bool> TryToSaveToDataProvider(TopicPPE ppe)
    {
        try
        {
            return await DataProvider.Save(TopicId, ppe);
        }
        catch
        {
            return false;
        }
    }

    private async Task<List<TopicPPE>> TryToGetPPEFromDataProvider()
    {
        try
        {
            // On an exception this returns null, which LoadPPE handles the same as an empty list.
            return await DataProvider.GetPPE(TopicId);
        }
        catch
        {
            return null;
        }
    }
    #endregion

} // class AddEditPPEViewModel
