/*
 * Edits or deletes one stored photo of a topic. The photo arrives through the static PassedPhoto,
 * which must be set before the page appears, because loading, saving and deleting all read it. On
 * appearing, the photo bytes and the topic's task list load together. Setting PhotoBytes makes
 * OnPropertyChanged build the ImageSource, and the task list preselects the task PassedPhoto
 * already has. UpdateCommand copies the chosen task and description back into PassedPhoto and its
 * PhotoRecord before saving, while DeleteCommand asks for confirmation first. Each one navigates
 * back on success and shows an alert otherwise.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Storage;
using Quararel.Maui.Models;
using Quararel.Maui.Services;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using System.Linq;
using Splat;

namespace SafetyJSA.ViewModels.Photo;

public class AddEditPhotoViewModel : BaseViewModel
{
    #region Private Fields
    private readonly IRestService _RestService;
    private readonly IDialogService _DialogService;
    private byte[] _PhotoBytes;
    private ImageSource _PhotoImageSource;
    private string _Description;
    private DropDownListItem _SelectedTask;
    #endregion Private Fields

    #region Public Properties
    /// <summary>
    /// Because it is static, every instance shares it and it stays set between visits, so whatever
    /// was assigned last is the photo being edited.
    /// </summary>
    public static DisplayPhotoViewModel PassedPhoto { get; set; }

    public byte[] PhotoBytes 
    { 
        get => _PhotoBytes; 
        set => SetProperty(ref _PhotoBytes, value);
    }

    public ImageSource PhotoImageSource 
    { 
        get => _PhotoImageSource;
        set => SetProperty(ref _PhotoImageSource, value);
    }

    public string Description 
    { 
        get => _Description; 
        set => SetProperty(ref _Description, value);
    }

    public ObservableCollection<DropDownListItem> TaskList { get; } = new ObservableCollection<DropDownListItem>();
    public DropDownListItem SelectedTask 
    { 
        get => _SelectedTask; 
        set => SetProperty(ref _SelectedTask, value);
    }

    public IAsyncRelayCommand DeleteCommand { get; }
    public IAsyncRelayCommand UpdateCommand { get; }
    #endregion Public Properties
    
    #region Constructors
    public AddEditPhotoViewModel(IRoutingService routing, IVariables variables, IRestService restService,
                                 IDialogService dialogService) : base(routing, variables)
    {   
        // Injected services take priority. The Splat locator supplies them when null is passed, as
        // the parameterless constructor does.
        _RestService = restService ?? Locator.Current.GetService<IRestService>();
        _DialogService = dialogService ?? Locator.Current.GetService<IDialogService>();

        DeleteCommand = new AsyncRelayCommand(Delete);
        UpdateCommand = new AsyncRelayCommand(Update);
    }

    // required for unit testing
    public AddEditPhotoViewModel() : this(null, null, null, null)
    {
        
    }
    #endregion Constructors

    #region Overrides
    protected override async Task OnPageAppearing()
    {
        IsBusy = true;
        // Both loads run concurrently. LoadPhoto sets PhotoBytes and Description, while LoadTasks
        // fills TaskList and SelectedTask.
        await Task.WhenAll(LoadPhoto(), LoadTasks());
        IsBusy = false;
    }

    protected override void OnPropertyChanged([CallerMemberName] string propertyName = "")
    {
        base.OnPropertyChanged(propertyName);

        // The image is rebuilt only for a non-null byte array, so setting PhotoBytes to null
        // leaves the previous PhotoImageSource in place.
        if (propertyName == nameof(PhotoBytes) && PhotoBytes != null)
        {
            LoadImageSourceFromBytes();
        }
    }
    #endregion Overrides

    #region Private Method
    private async Task Delete()
    {
        var userSaysYesToDelete = await _DialogService.DisplayYesNoAlert(AppResources.TitleConfirmDelete, 
                                                                         AppResources.MsgSuccessDeletePhoto, 
                                                                         AppResources.BtnDeletePhoto,   
                                                                         AppResources.BtnCancel);
        if (!userSaysYesToDelete)
        {
            // If the user cancels, nothing is deleted and the busy flag is never set.
            return;
        }

        IsBusy = true;

        var didDelete = await TryToDeletePhotoFromDataProvider();
        if (didDelete)
        {
            await Routing.GoBack();
        }
        else
        {
            await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
        }

        IsBusy = false;  
    }

    private async Task Update()
    {
        IsBusy = true;

        // The values are copied first because the save sends PassedPhoto.PhotoRecord, not this
        // view model's properties. These changes stay on PassedPhoto even if the save then fails.
        SetValuesBackToPassedPhoto();

        var didSave = await TryToSavePhotoToDataProvider();
        if (didSave)
        {
            await Routing.GoBack();
        }
        else
        {
            await _DialogService.DisplayAlert(AppResources.TitleErrorSavingPhoto, string.Empty, AppResources.BtnOK);
        }

        IsBusy = false;  
    }

    private void SetValuesBackToPassedPhoto()
    {
        if (SelectedTask != null)
        {
            // The drop-down Value holds the task id as text (see LoadTasks), so it is parsed back
            // to an int. The id is written both to the display model and to its PhotoRecord.
            PassedPhoto.TaskId = int.Parse(SelectedTask.Value);
            PassedPhoto.PhotoRecord.TaskId = PassedPhoto.TaskId;
            PassedPhoto.Task = SelectedTask.Text;
        }

        // we know that this object is the current object in the DB
        PassedPhoto.Description = Description;
        PassedPhoto.PhotoRecord.Description = Description;
        // The Modified flag is set to 1 on every update. When no task is selected, only the
        // description changes.
        PassedPhoto.PhotoRecord.Modified = 1;
    }

    private async Task LoadPhoto() 
    {
        // only load from memory if we're revisiting the page
        if (PhotoBytes != null) 
        {
            return;
        }

        // If the provider throws, PhotoBytes stays null, so the next time the page appears the
        // load is tried again instead of being skipped.
        PhotoBytes = await TryToGetBytesFromDataProvider();
        Description = PassedPhoto.Description;
    }

    private void LoadImageSourceFromBytes()
    {
        // Each read of the image source gets a new stream over these bytes.
        var bytes = PhotoBytes;
        // The bytes are captured in a local so that the stream factory keeps this array even if
        // PhotoBytes is replaced later.
        PhotoImageSource = ImageSource.FromStream(() => new MemoryStream(bytes));
    }

    private async Task LoadTasks()
    {
        var tasksFromDataProvider = await TryToGetTasksFromDataProvider();

        if (tasksFromDataProvider == null || tasksFromDataProvider.Count == 0)
        {
            return;
        }

        // we only add if the item does not already exist because we notify when 
        // an individual item has changed
        foreach (var result in tasksFromDataProvider)
        {
            // Ids are compared as strings, so TaskId 7 matches Value "7". A task with Number 3 and
            // Name "X" is shown as "3. X".
            if (!TaskList.Any(x => x.Value == result.TaskId.ToString()))
            {
                var dropDownItem = new DropDownListItem 
                { 
                    Value = result.TaskId.ToString(), 
                    Text = $"{result.Number}. {result.Name}"
                };

                TaskList.Add(dropDownItem);

                // Only a newly added item can become the selection. On a revisit every item
                // already exists, so the selection from the earlier visit is kept.
                if (PassedPhoto.TaskId == result.TaskId) 
                {
                    SelectedTask = dropDownItem;
                }
            }
        }
    }

    private async Task<List<TopicTask>> TryToGetTasksFromDataProvider()
    {
        try
        {
            // The topic comes from PassedPhoto, and an exception yields null, which LoadTasks
            // treats as no tasks.
            return await DataProvider.GetTasks(PassedPhoto.TopicId);
        }
        catch
        {
            return null;
        }
    }

    private async Task<byte[]> TryToGetBytesFromDataProvider()
    {
        try
        {
            return await DataProvider.GetPhotoBytes(PassedPhoto.File);
        }
        catch
        {
            return null;
        }
    }

    private async Task<bool> TryToDeletePhotoFromDataProvider()
    {
        try
        {
            // The delete sends PassedPhoto.PhotoRecord. An exception becomes false, so Delete
            // shows the error alert and stays on the page.
            return await DataProvider.Delete(PassedPhoto.TopicId, PassedPhoto.PhotoRecord);
        }
        catch
        {
            return false;
        }
    }    

    private async Task<bool> TryToSavePhotoToDataProvider()
    {
        try
        {
            // The current PhotoBytes are sent along with the record that
            // SetValuesBackToPassedPhoto has just updated.
            return await DataProvider.Save(PassedPhoto.TopicId, PassedPhoto.PhotoRecord, PhotoBytes);
        }
        catch
        {
            return false;
        }
    }

    #endregion Private Method

} // class
