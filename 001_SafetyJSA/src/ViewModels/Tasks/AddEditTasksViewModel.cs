/*
 * Manages the ordered task list of one topic, whose id comes from the "id" navigation query. The
 * list is reloaded from DataProvider each time the page appears and after every successful save,
 * move or delete. A single text box serves both adding and renaming: SetEditModeTo switches
 * IsEditing and the labels, and Save either creates a new task or writes the edited CurrentTask.
 * Move up and move down change a task's Number by one through the provider. Their can-execute
 * checks read the Number values in Tasks, so they are re-evaluated after each load. While editing,
 * the back button leaves edit mode instead of navigating away.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Maui.Storage;
using Quararel.Maui.Services;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using System.Linq;
using Splat;

namespace SafetyJSA.ViewModels.Tasks;

[QueryProperty(nameof(TopicId), "id")]
public class AddEditTasksViewModel : BaseViewModel
{
    #region Private Properties
    private readonly IDialogService _DialogService;
    private string _NewTaskText;
    private bool _IsEditing;
    private string _TaskTextLabel;
    private string _SaveButtonLabel;
    private TopicTask _CurrentTask;
    #endregion

    #region Public Properties

    public int TopicId { get; set; }
    
    public string NewTaskText 
    { 
        get => _NewTaskText;
        set => SetProperty(ref _NewTaskText, value);
    }

    public ObservableCollection<TopicTask> Tasks { get;  } = new ObservableCollection<TopicTask>();

    public IAsyncRelayCommand SaveCommand { get; }
    public IAsyncRelayCommand<TopicTask> MoveUpCommand { get; }
    public IAsyncRelayCommand<TopicTask> MoveDownCommand { get; }  
    public IAsyncRelayCommand<TopicTask> EditCommand { get; }  
    public IAsyncRelayCommand<TopicTask> DeleteCommand { get; }
    public IAsyncRelayCommand CloseCommand { get; }

    public bool IsEditing 
    { 
        get => _IsEditing; 
        set => SetProperty(ref _IsEditing, value);
    }

    public string TaskTextLabel 
    { 
        get => _TaskTextLabel; 
        set => SetProperty(ref _TaskTextLabel, value); 
    }

    public string SaveButtonLabel 
    { 
        get => _SaveButtonLabel;
        set => SetProperty(ref _SaveButtonLabel, value); 
    }

    public TopicTask CurrentTask
    {
        get => _CurrentTask; 
        set => SetProperty(ref _CurrentTask, value);
    }
    #endregion

    #region Constructors
    public AddEditTasksViewModel(IRoutingService routing, IVariables variables, 
                                 IDialogService dialogService) : base(routing, variables)
    {
        SaveCommand = new AsyncRelayCommand(Save);
        EditCommand = new AsyncRelayCommand<TopicTask>(Edit);
        MoveUpCommand = new AsyncRelayCommand<TopicTask>(MoveUp, CanMoveUp);
        MoveDownCommand = new AsyncRelayCommand<TopicTask>(MoveDown, CanMoveDown);
        DeleteCommand = new AsyncRelayCommand<TopicTask>(Delete);
        CloseCommand = new AsyncRelayCommand(Close);

        _DialogService = dialogService ?? Locator.Current.GetService<IDialogService>();

        // Starting in add mode gives both labels their add-mode text from the beginning.
        SetEditModeTo(false);
    }

    // this constructor is only used for unit testing
    public AddEditTasksViewModel() : this(null, null, null)
    {
        
    }
    #endregion Constructors



    #region Overrides
    protected override async Task OnPageAppearing()
    {
        IsBusy = true;
        await LoadTasks();
        IsBusy = false;
    }

    protected override async Task OnBackButton(object source)
    {
        if (IsEditing)
        {
            // This cancels the edit through the same path as the close button and keeps the page
            // open.
            CloseCommand.Execute(null);
            return;
        }

        await base.OnBackButton(source);
    }    
    #endregion Overrides

    #region  Private Method
    private async Task LoadTasks()
    {
        // Clearing first means Tasks holds only what the provider returned. A failed or empty load
        // leaves the list empty and returns before the can-execute refresh.
        Tasks.Clear();
        var tasksFromDataProvider = await TryToGetTasksFromDataProvider();

        if (tasksFromDataProvider == null || tasksFromDataProvider.Count == 0)
        {
            return;
        }

        // we only add if the item does not already exist because we notify when 
        // an individual item has changed
        foreach (var result in tasksFromDataProvider)
        {
            // If the provider result contains a duplicate TaskId, only the first row with that id
            // is kept.
            if (!Tasks.Any(x => x.TaskId == result.TaskId))
            {
                Tasks.Add(result);
            }
        }

        // The refresh runs after each load because CanMoveDown depends on the highest Number now
        // in Tasks.
        RefreshIfCommandCanExecute();
    }

    private async Task Save()
    {
        if (string.IsNullOrWhiteSpace(NewTaskText)) 
        {
            // Blank or whitespace-only text returns here, without a message and before the busy
            // flag is set.
            return;
        }

        IsBusy = true;
        
        // Both save paths return an int in which 0 means failure, and a thrown exception also
        // becomes 0.
        int result;
        if (!IsEditing)
        {
            var newTask = CreateTask();
            result = await TryToSaveTaskToDataProvider(newTask);
        }
        else
        {
            UpdateCurrentTask();
            result = await TryToSaveToDataProvider();
            
            // Edit mode ends only after a successful update, so after a failure the same
            // CurrentTask is still there to retry.
            if (result != 0) 
            {
                CurrentTask = null;
                SetEditModeTo(false);
            }
        }

        // After a failed save the error shows and the typed text stays in the box.
        if (result == 0)
        {
            await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
            IsBusy = false;
            return;
        }

        // Clearing the text and reloading happen only on success, in both add and edit mode.
        NewTaskText = string.Empty;
        await LoadTasks();

        IsBusy = false;
    }
    
    /// <summary>
    /// The tapped task's current name goes into the box. Nothing is stored until Save runs.
    /// </summary>
    private async Task Edit(TopicTask arg)
    {
        SetEditModeTo(true);
        CurrentTask = arg;
        NewTaskText = arg.Name;
    }

    private async Task Close()
    {
        // CurrentTask is left as it was. The next Edit replaces it, and add mode does not read it.
        SetEditModeTo(false);
        NewTaskText = string.Empty;
    }

    private void SetEditModeTo(bool editing)
    {
        IsEditing = editing;

        if (editing) 
        {
            TaskTextLabel = AppResources.LblEditTask;
            SaveButtonLabel = AppResources.BtnUpdate;
        }
        else
        {
            TaskTextLabel = AppResources.LblNewTask;
            SaveButtonLabel = AppResources.BtnAdd;
        }
    }

    private bool CanMoveUp(object arg)
    {
        if (arg is not TopicTask mytaskItem)
        {
            return false;
        }

        // Numbers start at 1, so the task numbered 1 cannot move up, and an argument that is not a
        // TopicTask disables the button.
        return mytaskItem.Number > 1;
    }

    private async Task MoveUp(TopicTask arg)
    {
        IsBusy = true;
        
        // On success a message is shown and the list reloads, so the new order and button states
        // appear. On false nothing is shown and nothing reloads.
        var didSave = await TryToMoveTaskUpInDataProvider(arg);
        if (didSave)
        {
            await _DialogService.DisplayAlert(AppResources.TitleMoveTask, string.Empty, AppResources.BtnOK);
            await LoadTasks();
        }

        IsBusy = false;
    }

    private bool CanMoveDown(object arg)
    {
        if (arg is not TopicTask mytaskItem)
        {
            return false;
        }

        if (Tasks.Count > 0) 
        {
            // Only a task below the highest Number can move down. With Numbers 1 to 4, task 4 is
            // disabled, and an empty list disables every task.
            return mytaskItem.Number < Tasks.Max(x => x.Number);
        }

        return false;
    }

    private async Task MoveDown(TopicTask arg)
    {
        IsBusy = true;
        
        // This works the same way as MoveUp: a reload follows only a true result.
        var didSave = await TryToMoveTaskDownInDataProvider(arg);
        if (didSave)
        {
            await _DialogService.DisplayAlert(AppResources.TitleMoveDownTask, string.Empty, AppResources.BtnOK);
            await LoadTasks();
        }

        IsBusy = false;
    }

    private async Task Delete(TopicTask arg)
    {
        var userSaysYesToDelete = await _DialogService.DisplayYesNoAlert(AppResources.TitleDeleteTask, 
                                                                         AppResources.MsgDeleteTask, 
                                                                         AppResources.BtnDelete, 
                                                                         AppResources.BtnCancel);
        if (!userSaysYesToDelete)
        {
            // If the user cancels, the task and the list are left untouched.
            return;
        }

        IsBusy = true;        
        // A false result or an exception shows no message and leaves the list as it is.
        var result = await TryToDeleteTaskFromDataProvider(arg);
        if (result)
        {
            await _DialogService.DisplayAlert(AppResources.MsgDeleteSuccessTask, string.Empty, AppResources.BtnOK);
            await LoadTasks();
        }

        IsBusy = false;        
    }

    private TopicTask CreateTask()
    {
        // A new task is sent with TaskId 0 and Number 0. After the save, LoadTasks reads the list
        // again from the provider.
        return new TopicTask 
        {
            TopicId = TopicId,
            TaskId = 0,
            Name = NewTaskText,
            Number = 0,
        };
    }

    private void UpdateCurrentTask()
    {
        // Note: the CurrentTask.Name is bound to ui but does not update live
        // so it needs to be done here.
        CurrentTask.Name = NewTaskText;
    }

    private async Task<int> TryToSaveToDataProvider()
    {
        try 
        {
            // This sends CurrentTask, which UpdateCurrentTask has just renamed.
            return await DataProvider.Save(TopicId, CurrentTask); 
        }
        catch
        {
            return 0;
        }
    }

    private async Task<List<TopicTask>> TryToGetTasksFromDataProvider()
    {
        try
        {
            return await DataProvider.GetTasks(TopicId);
        }
        catch
        {
            return null;
        }
    }

    private void RefreshIfCommandCanExecute()
    {
        // update commands that group the move chevron buttons
        MoveUpCommand.NotifyCanExecuteChanged();
        MoveDownCommand.NotifyCanExecuteChanged();
    }

    private async Task<int> TryToSaveTaskToDataProvider(TopicTask newTask)
    {
        try 
        {
            return await DataProvider.Save(TopicId, newTask);
        }
        catch (Exception)
        {
            return 0;
        }
    }

    private async Task<bool> TryToDeleteTaskFromDataProvider(TopicTask arg)
    {
        try
        {
            return await DataProvider.Delete(TopicId, arg);
        }
        catch
        {
            return false;
        }
    }

    private async Task<bool> TryToMoveTaskUpInDataProvider(TopicTask arg)
    {
        try
        {
            // The requested position is Number minus 1, so task 3 asks to become 2.
            return await DataProvider.UpdateTaskNumber(TopicId, arg.TaskId, arg.Number - 1);
        }
        catch (Exception)
        {                
            return false;
        }
    }

    private async Task<bool> TryToMoveTaskDownInDataProvider(TopicTask arg)
    {
        try
        {
            // The requested position is Number plus 1, so task 3 asks to become 4.
            return await DataProvider.UpdateTaskNumber(TopicId, arg.TaskId, arg.Number + 1);
        }
        catch (Exception)
        {                
            return false;
        }
    }
    #endregion

} // class AddEditTasksViewModel
