/*
 * Backs the page that edits one topic record and its tasks, hazards, controls, PPE, trainings,
 * chemicals and photos. When the page appears, it fetches each related list from DataProvider by
 * Topic.TopicId and maps the rows into display view models. It then raises optional
 * section-updated commands so the view can redraw, and copies the topic's fields and section
 * settings into bindable properties. Save writes the edited fields and the checked sections, with
 * their page-break flags, back into Topic and hands it to DataProvider; Delete and Clone ask for
 * confirmation first, and the add/edit actions navigate by route strings carrying the ids. Byte
 * arrays added to NewImages are uploaded at once, and the photo list reloads after a two-second
 * pause.
 */
using CommunityToolkit.Mvvm.Input;
using SafetyJSA.Models;
using Quararel.Maui.Models.Enums;
using Quararel.Maui.Services;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Reactive;
using System.Reactive.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace SafetyJSA.ViewModels
{
    /// <summary>
    /// Routing, DataProvider, IsBusy and IsOnline are not declared here and come from the base
    /// class chain, which receives the routing service and variables.
    /// </summary>
    public class EditTrainingViewModel : BaseViewModel
    {
        #region Private Properties
        private readonly IDialogService _DialogService;
        private readonly Services.HtmlToPdf.IHtmlToPdfService _HtmlToPdfService;
        private readonly IVariables _Variables;
        private string _DocumentTitle;
        private string _Name;
        private string _Number;
        private string _Division;
        private string _Project;
        private string _Location;
        private string _Author;
        private string _ChangeDate;
        private string _Company;
        private bool _PPEForcePageBreak;
        private bool _ChemicalForcePageBreak;
        private bool _PhotosForcePageBreak;
        private int _TabJSAFooterHeight;
        private int _TabJSAPhotosHeight;
        private bool _FooterForcePageBreak;
        private bool _IsDetailsExpanded;
        private bool _IsLocalPdfVisible;
        private string _LocalPdfFilePath;
        private bool _AutoCropEnabled;
        /// <summary>
        /// Raw stream of NewImages collection changes; each subscription attaches its own
        /// CollectionChanged handler and detaches it when the subscription is disposed.
        /// </summary>
        private IObservable<EventPattern<NotifyCollectionChangedEventArgs>> _PhotoAddedObservable;
        /// <summary>
        /// The same stream passed through Throttle, so it emits only the last change once 2000 ms
        /// pass without another. Changes of every kind count here, not only additions.
        /// </summary>
        private IObservable<EventPattern<NotifyCollectionChangedEventArgs>> _PhotoAddedObservableThrottled;
        #endregion

        #region Public Properties
        /// <summary>
        /// Must be assigned before OnPageAppearing runs, since loads, saves and routes read its
        /// TopicId and fields.
        /// </summary>
        public Models.Topic Topic { get; set; }
        /// <summary>
        /// These five section-updated commands are optional hooks set from outside. Each is
        /// executed with a null parameter after its list reloads with rows, and is skipped while
        /// null.
        /// </summary>
        public ICommand PhotoSectionUpdatedCommand { get; set; }
        public ICommand TaskSectionUpdatedCommand { get; set; }
        public ICommand PPESectionUpdatedCommand { get; set; }
        public ICommand TrainingSectionUpdatedCommand { get; set; }
        public ICommand ChemicalSectionUpdatedCommand { get; set; }
        public string DocumentTitle
        {
            get => _DocumentTitle;
            set => SetProperty(ref _DocumentTitle, value);
        }
        public string Name
        {
            get => _Name;
            set => SetProperty(ref _Name, value);
        }
        public string Number
        {
            get => _Number;
            set => SetProperty(ref _Number, value);
        }
        public string Division
        {
            get => _Division;
            set => SetProperty(ref _Division, value);
        }
        public string Project
        {
            get => _Project;
            set => SetProperty(ref _Project, value);
        }
        public string Location
        {
            get => _Location;
            set => SetProperty(ref _Location, value);
        }
        public string Author
        {
            get => _Author;
            set => SetProperty(ref _Author, value);
        }
        public string ChangeDate
        {
            get => _ChangeDate;
            set => SetProperty(ref _ChangeDate, value);
        }
        public string Company
        {
            get => _Company;
            set => SetProperty(ref _Company, value);
        }
        /// <summary>
        /// Six checkbox items, one per printable section, whose Value holds the section number as
        /// text; their checked state decides which sections Save stores.
        /// </summary>
        public ObservableCollection<Quararel.Maui.Models.CheckboxListItem> SectionOptions { get; }
        public bool PPEForcePageBreak
        {
            get => _PPEForcePageBreak;
            set => SetProperty(ref _PPEForcePageBreak, value);
        }
        public bool ChemicalForcePageBreak
        {
            get => _ChemicalForcePageBreak;
            set => SetProperty(ref _ChemicalForcePageBreak, value);
        }
        public bool PhotosForcePageBreak
        {
            get => _PhotosForcePageBreak;
            set => SetProperty(ref _PhotosForcePageBreak, value);
        }
        /// <summary>
        /// Both heights stay at zero unless OnPageAppearing raises them to 55 for Spanish on a
        /// non-tablet device.
        /// </summary>
        public int TabJSAFooterHeight
        {
            get => _TabJSAFooterHeight;
            set => SetProperty(ref _TabJSAFooterHeight, value);
        }
        public int TabJSAPhotosHeight
        {
            get => _TabJSAPhotosHeight;
            set => SetProperty(ref _TabJSAPhotosHeight, value);
        }
        public bool FooterForcePageBreak
        {
            get => _FooterForcePageBreak;
            set => SetProperty(ref _FooterForcePageBreak, value);
        }
        public bool IsDetailsExpanded
        {
            get => _IsDetailsExpanded;
            set => SetProperty(ref _IsDetailsExpanded, value);
        }
        public bool IsLocalPdfVisible
        {
            get => _IsLocalPdfVisible;
            set => SetProperty(ref _IsLocalPdfVisible, value);
        }
        /// <summary>
        /// Together with IsLocalPdfVisible, this path gates SharePdfFileCommand, which
        /// OnPropertyChanged re-queries whenever either value changes.
        /// </summary>
        public string LocalPdfFilePath
        {
            get => _LocalPdfFilePath;
            set => SetProperty(ref _LocalPdfFilePath, value);
        }
        public bool AutoCropEnabled
        {
            get => _AutoCropEnabled;
            set => SetProperty(ref _AutoCropEnabled, value);
        }
        public ObservableCollection<Tasks.DisplayTaskViewModel> Tasks { get; }
        public ObservableCollection<PPE.DisplayPPEViewModel> PPE { get; }
        public ObservableCollection<Training.DisplayTrainingViewModel> Trainings { get; }
        public ObservableCollection<Chemical.DisplayChemicalViewModel> Chemicals { get; }
        public ObservableCollection<Photo.DisplayPhotoViewModel> Photos { get; }
        /// <summary>
        /// Raw image bytes handed in by the view; adding items here uploads each one immediately
        /// and, after a pause, reloads Photos.
        /// </summary>
        public ObservableCollection<byte[]> NewImages { get; }
        public IAsyncRelayCommand SaveCommand { get; }
        public IAsyncRelayCommand DeleteCommand { get; }
        public IAsyncRelayCommand CloneCommand { get; }
        public IAsyncRelayCommand AddEditPPECommand { get; }
        public IAsyncRelayCommand AddEditTrainingCommand { get; }
        public IAsyncRelayCommand AddEditChemicalCommand { get; }
        public IAsyncRelayCommand<Photo.DisplayPhotoViewModel> EditPhotoCommand { get; }
        public IAsyncRelayCommand AddEditTasksCommand { get; }
        public IAsyncRelayCommand<Tasks.DisplayHazardViewModel> AddEditHazardsCommand { get; }
        public IAsyncRelayCommand<Tasks.DisplayControlViewModel> AddEditControlsCommand { get; }
        public IAsyncRelayCommand SharePdfFileCommand { get; }
        #endregion

        #region Constructor
        /// <summary>
        /// The collections must exist before SetupNewPhotoObservable subscribes, because its event
        /// hooks attach to NewImages at that moment. LoadSectionOptions runs last so it can read
        /// _Variables for the checkbox color.
        /// </summary>
        public EditTrainingViewModel(Services.IRoutingService routing, IVariables variables, IDialogService dialogService, Services.HtmlToPdf.IHtmlToPdfService htmlToPdfService) : base(routing, variables)
        {
            _Variables = Splat.Locator.Current.GetService<IVariables>();
            SectionOptions = new ObservableCollection<Quararel.Maui.Models.CheckboxListItem>();
            Tasks = new ObservableCollection<Tasks.DisplayTaskViewModel>();
            PPE = new ObservableCollection<PPE.DisplayPPEViewModel>();
            Trainings = new ObservableCollection<Training.DisplayTrainingViewModel>();
            Chemicals = new ObservableCollection<Chemical.DisplayChemicalViewModel>();
            Photos = new ObservableCollection<Photo.DisplayPhotoViewModel>();
            NewImages = new ObservableCollection<byte[]>();
            SetupNewPhotoObservable();
            SaveCommand = new AsyncRelayCommand(Save);
            DeleteCommand = new AsyncRelayCommand(Delete);
            // Clone is allowed only while online, and sharing a PDF only in the offline case
            // checked by CanSharePdfFile.
            CloneCommand = new AsyncRelayCommand(Clone, CanClone);
            AddEditPPECommand = new AsyncRelayCommand(AddEditPPE);
            AddEditTrainingCommand = new AsyncRelayCommand(AddEditTraining);
            AddEditChemicalCommand = new AsyncRelayCommand(AddEditChemical);
            EditPhotoCommand = new AsyncRelayCommand<Photo.DisplayPhotoViewModel>(EditPhoto);
            AddEditTasksCommand = new AsyncRelayCommand(AddEditTasks);
            AddEditHazardsCommand = new AsyncRelayCommand<Tasks.DisplayHazardViewModel>(AddEditHazards);
            AddEditControlsCommand = new AsyncRelayCommand<Tasks.DisplayControlViewModel>(AddEditControls);
            SharePdfFileCommand = new AsyncRelayCommand(SharePdfFile, CanSharePdfFile);
            // DocumentTitle and AutoCropEnabled start from global settings; setting
            // AutoCropEnabled later changes only this page's value, not Variables.AutoCropPhotos.
            DocumentTitle = Variables.DocTitle;
            _DialogService = dialogService;
            _HtmlToPdfService = htmlToPdfService;
            AutoCropEnabled = Variables.AutoCropPhotos;
            LoadSectionOptions();
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Builds two subscriptions on NewImages changes that share the IsBusy flag: the first sets
        /// it and uploads each added item right away, and the second reloads photos after a quiet
        /// spell and clears it. For example, three images added 0.5 s apart cause three uploads as
        /// they arrive and one LoadPhotos call about 2 s after the third.
        /// </summary>
        private void SetupNewPhotoObservable()
        {
            _PhotoAddedObservable = Observable.FromEventPattern<NotifyCollectionChangedEventHandler, NotifyCollectionChangedEventArgs>(
                handler => NewImages.CollectionChanged += handler,
                handler => NewImages.CollectionChanged -= handler);
            _PhotoAddedObservableThrottled = _PhotoAddedObservable
                .Throttle(TimeSpan.FromMilliseconds(2000));
            // Both handlers hop to the main thread because they set bindable properties and show
            // dialogs.
            _PhotoAddedObservable
                .Subscribe(async query => 
                {
                    // Immediately save new photos
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        IsBusy = true;
                        // Only Add actions upload; a removal or reset does nothing here but still
                        // feeds the throttled reload below.
                        if (query.EventArgs.Action == NotifyCollectionChangedAction.Add)
                        {
                            // Each array in NewItems is uploaded in turn, waiting for one upload
                            // before starting the next.
                            foreach (byte[] photo in query.EventArgs.NewItems)
                            {
                                await SaveNewPhoto(photo);
                            }
                        }
                    });
                });
            _PhotoAddedObservableThrottled
                .Subscribe(async query => 
                {
                    // Throttled loading of photos with check for adding description to newly added single photo
                    await MainThread.InvokeOnMainThreadAsync(async () =>
                    {
                        // The count is taken before the reload so that a net gain of exactly one
                        // photo can be spotted: with 4 photos before and 5 after, the difference
                        // is 1 and the description editor may open.
                        int countBeforeLoad = Photos.Count;
                        await LoadPhotos();
                        // Both this page's auto-crop setting and the global edit-description
                        // option must be on.
                        if (Photos.Count - countBeforeLoad == 1 && AutoCropEnabled && Variables.EditDescriptionAfterAutoCrop)
                        {
                            // Online, the last photo of the reloaded list is opened for editing,
                            // otherwise the first; which one is the new photo depends on the order
                            // DataProvider returns.
                            if (_Variables.OnlineStatus == "online")
                            {
                                await EditPhotoCommand.ExecuteAsync(Photos.Last());
                            }
                            else
                            {
                                await EditPhotoCommand.ExecuteAsync(Photos.FirstOrDefault());
                            }
                        }

                        // IsBusy is cleared only here, so after an upload the busy state lasts
                        // until the throttled reload finishes.
                        IsBusy = false;
                    });
                });
        }
        /// <summary>
        /// Everything reloads each time the page appears, so changes made on the add/edit pages
        /// show when the page comes back into view.
        /// </summary>
        protected override async Task OnPageAppearing()
        {
            IsBusy = true;

            // Adjust Spanish titles width if in use
            if (_Variables.IsSpanish() && !_Variables.IsTablet())
            {
                TabJSAFooterHeight = 55;
                TabJSAPhotosHeight = 55;
            }
            
            // Load all parts of the topic
            await Task.WhenAll(LoadTasks(), LoadPPE(), LoadTrainings(), LoadChemicals());
            // Photos load only after the other lists finish, because each photo looks up its task
            // name in the Tasks collection that LoadTasks fills.
            await LoadPhotos();
            // LoadValuesFromTopic sets the fields and page-break flags, then LoadPageBreakValues
            // ticks the matching section checkboxes; neither touches the lists loaded above.
            LoadValuesFromTopic();
            LoadPageBreakValues();
            IsBusy = false;
        }
        /// <summary>
        /// Runs for every property set through SetProperty. Only the two inputs named here make
        /// SharePdfFileCommand re-query CanSharePdfFile, so the share button enables or disables.
        /// </summary>
        protected override void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            base.OnPropertyChanged(propertyName);
            
            if (propertyName == nameof(IsLocalPdfVisible) || propertyName == nameof(LocalPdfFilePath))
            {
                SharePdfFileCommand.NotifyCanExecuteChanged();
            }
        }
        /// <summary>
        /// Copies the edited fields into Topic before saving, so the provider receives the current
        /// form state; the busy flag covers both the save and the alert for either outcome.
        /// </summary>
        private async Task Save()
        {
            IsBusy = true;
            SetValuesBackToTopic();
            // The provider returns a topic id, and 0 means failure. An exception is turned into 0
            // as well, so a failed save shows the error alert.
            int topicId = await TryToSaveTopicToDataProvider();
            if (topicId != 0)
            {
                await _DialogService.DisplayAlert(LocalizationResources.AppResources.TitleSaveJSA, LocalizationResources.AppResources.MsgSaveJSA, LocalizationResources.AppResources.BtnOK);
            }
            else
            {
                await _DialogService.DisplayAlert(LocalizationResources.AppResources.TitleError, LocalizationResources.AppResources.ErrorOccurredMsg, LocalizationResources.AppResources.BtnOK);
            }
            
            IsBusy = false;
        }
        /// <summary>
        /// Nothing is deleted unless the user confirms. On success the page navigates back; on
        /// failure it stays and shows an error alert. Provider exceptions count as failure through
        /// TryToDeleteTopicFromDataProvider.
        /// </summary>
        private async Task Delete()
        {
            bool response = await _DialogService.DisplayYesNoAlert(LocalizationResources.AppResources.TtileDeleteJSA, LocalizationResources.AppResources.MsgDeleteJSA, LocalizationResources.AppResources.BtnDelete, LocalizationResources.AppResources.BtnCancel);

            if (!response)
            {
                return;
            }

            bool success = await TryToDeleteTopicFromDataProvider();
            
            if (success)
            {
                await _DialogService.DisplayAlert(LocalizationResources.AppResources.TitleDeleteSuccessJSA, string.Empty, LocalizationResources.AppResources.BtnOK);
                await Routing.GoBack();
            }
            else
            {
                await _DialogService.DisplayAlert(LocalizationResources.AppResources.TitleProblemDeletingJSA, LocalizationResources.AppResources.MsgProblemDeletingJSA, LocalizationResources.AppResources.BtnOK);
            }
        }
        private bool CanClone()
        {
            return IsOnline;
        }
        /// <summary>
        /// Follows the same confirm, act, report and go-back pattern as Delete, using the clone
        /// call instead.
        /// </summary>
        private async Task Clone()
        {
            bool response = await _DialogService.DisplayYesNoAlert(LocalizationResources.AppResources.TitleCloneJSA, LocalizationResources.AppResources.MsgCloneJSA, LocalizationResources.AppResources.BtnClone, LocalizationResources.AppResources.BtnCancel);
            
            if (!response)
            {
                return;
            }

            bool success = await TryToCloneTopicInDataProvider();
            
            if (success)
            {
                await _DialogService.DisplayAlert(LocalizationResources.AppResources.TitleCloneSuccessJSA, string.Empty, LocalizationResources.AppResources.BtnOK);
                await Routing.GoBack();
            }
            else
            {
                await _DialogService.DisplayAlert(LocalizationResources.AppResources.TitleProblemCloningJSA, LocalizationResources.AppResources.MsgProblemCloningJSA, LocalizationResources.AppResources.BtnOK);
            }
        }
        /// <summary>
        /// True only when offline, with a non-blank path and the local PDF shown; for example,
        /// being online with a valid path still gives false.
        /// </summary>
        private bool CanSharePdfFile()
        {
            return !IsOnline && !string.IsNullOrWhiteSpace(LocalPdfFilePath) && IsLocalPdfVisible;
        }
        /// <summary>
        /// Opens the platform share sheet for the local file, titled with the topic name.
        /// </summary>
        private Task SharePdfFile()
        {
            return Share.RequestAsync(new ShareFileRequest
            {
                Title = Topic.Name, 
                File = new ShareFile(LocalPdfFilePath)
            });
        }
        /// <summary>
        /// Writes back only Name, Number, Division, Project, Location and the section list, and
        /// sets Modified to 1; Author, ChangeDate and Company are shown but not copied back.
        /// </summary>
        private void SetValuesBackToTopic()
        {
            Topic.Name = Name;
            Topic.Number = Number;
            Topic.Division = Division;
            Topic.Project = Project;
            Topic.Location = Location;
            Topic.Sections = GetSectionList();
            Topic.Modified = 1;
        }
        /// <summary>
        /// The count check keeps repeated calls from adding the six items twice. Each Value is the
        /// section's integer as a string, which LoadPageBreakValues compares with
        /// SectionId.ToString() and GetSectionList parses back with int.Parse.
        /// </summary>
        private void LoadSectionOptions()
        {
            if (SectionOptions.Count > 0)
            {
                return;
            }
            // The checkbox color depends only on the IsValvoToEHS flag and is the same for all six
            // items.
            SectionOptions.Add(new Quararel.Maui.Models.CheckboxListItem { Color = _Variables.IsValvoToEHS ? CheckboxColor.Purple : CheckboxColor.Blue, Value = Models.Sections.Header.GetIntString(), Label = LocalizationResources.AppResources.LblIncludeHeader });
            SectionOptions.Add(new Quararel.Maui.Models.CheckboxListItem { Color = _Variables.IsValvoToEHS ? CheckboxColor.Purple : CheckboxColor.Blue, Value = Models.Sections.TrainingPPE.GetIntString(), Label = LocalizationResources.AppResources.LblIncludeTrainingPPE });
            SectionOptions.Add(new Quararel.Maui.Models.CheckboxListItem { Color = _Variables.IsValvoToEHS ? CheckboxColor.Purple : CheckboxColor.Blue, Value = Models.Sections.Chemical.GetIntString(), Label = LocalizationResources.AppResources.LblIncludeChemical });
            SectionOptions.Add(new Quararel.Maui.Models.CheckboxListItem { Color = _Variables.IsValvoToEHS ? CheckboxColor.Purple : CheckboxColor.Blue, Value = Models.Sections.Photos.GetIntString(), Label = LocalizationResources.AppResources.LblIncludePhotos });
            SectionOptions.Add(new Quararel.Maui.Models.CheckboxListItem { Color = _Variables.IsValvoToEHS ? CheckboxColor.Purple : CheckboxColor.Blue, Value = Models.Sections.Attendees.GetIntString(), Label = LocalizationResources.AppResources.LblIncludeAttendees });
            SectionOptions.Add(new Quararel.Maui.Models.CheckboxListItem { Color = _Variables.IsValvoToEHS ? CheckboxColor.Purple : CheckboxColor.Blue, Value = Models.Sections.Footer.GetIntString(), Label = LocalizationResources.AppResources.LblIncludeFooter });
        }
        /// <summary>
        /// The list is cleared first, so a failed or empty fetch leaves no tasks and does not raise
        /// TaskSectionUpdatedCommand.
        /// </summary>
        private async Task LoadTasks()
        {
            this.Tasks.Clear();
            List<Models.TopicTask> topicTasks = await TryToGetTasksFromDataProvider();
            if (topicTasks == null || topicTasks.Count == 0)
            {
                return;
            }
            
            // Each row is matched to an existing display task by TaskId, and a row with no match
            // creates a new display task. Every row is handed to its task through AddHazard, so
            // rows sharing a TaskId can collect under one entry.
            foreach (Models.TopicTask t in topicTasks)
            {
                Tasks.DisplayTaskViewModel task = this.Tasks.FirstOrDefault(x => x.TaskId == t.TaskId);
                if (task == null)
                {
                    task = new Tasks.DisplayTaskViewModel();
                    this.Tasks.Add(task);
                }
                task.AddHazard(t);
            }

            TaskSectionUpdatedCommand?.Execute(null);
        }
        /// <summary>
        /// Rows with TopicReqPPEId 0 are skipped, and SequenceNumber counts only the kept rows: ids
        /// 5, 0, 7 give two entries numbered 1 and 2.
        /// </summary>
        private async Task LoadPPE()
        {
            this.PPE.Clear();
            List<Models.TopicPPE> ppE = await TryToGetPPEFromDataProvider();
            if (ppE == null || ppE.Count == 0)
            {
                return;
            }

            int count = 1;
            foreach (Models.TopicPPE p in ppE)
            {
                if (p.TopicReqPPEId != 0)
                {
                    PPE.DisplayPPEViewModel topicPPE = new PPE.DisplayPPEViewModel
                    {
                        SequenceNumber = count,
                        Name = p.Description
                    };
                    this.PPE.Add(topicPPE);
                    count++;
                }
            }

            PPESectionUpdatedCommand?.Execute(null);
        }
        /// <summary>
        /// Uses the same filtering and numbering as LoadPPE, keyed on TopicReqTrainingId. A
        /// non-empty list whose ids are all 0 yields no entries but still raises
        /// TrainingSectionUpdatedCommand.
        /// </summary>
        private async Task LoadTrainings()
        {
            Trainings.Clear();
            List<Models.TopicTraining> trainings = await TryToGetTrainingsFromDataProvider();
            if (trainings == null || trainings.Count == 0)
            {
                return;
            }
            
            int count = 1;
            foreach (Models.TopicTraining t in trainings)
            {
                if (t.TopicReqTrainingId != 0)
                {
                    Training.DisplayTrainingViewModel topicPPE = new Training.DisplayTrainingViewModel
                    {
                        SequenceNumber = count, 
                        Name = t.Description
                    };
                    Trainings.Add(topicPPE);
                    count++;
                }
            }

            TrainingSectionUpdatedCommand?.Execute(null);
        }
        /// <summary>
        /// Unlike PPE and trainings, every row is kept and no sequence number is set; the
        /// chemical's Hazard text becomes the display Description.
        /// </summary>
        private async Task LoadChemicals()
        {
            Chemicals.Clear();
            List<Models.TopicChemical> chemicals = await TryToGetChemicalsFromDataProvider();
            if (chemicals == null || chemicals.Count == 0)
            {
                return;
            }
            
            foreach (Models.TopicChemical c in chemicals)
            {
                Chemical.DisplayChemicalViewModel topicPPE = new Chemical.DisplayChemicalViewModel
                {
                    Name = c.Name, 
                    Description = c.Hazard
                };
                Chemicals.Add(topicPPE);
            }
            
            ChemicalSectionUpdatedCommand?.Execute(null);
        }
        /// <summary>
        /// Each display photo keeps the source record in PhotoRecord alongside the copied fields;
        /// Topic.TopicId is read here only when at least one photo was returned.
        /// </summary>
        private async Task LoadPhotos()
        {
            Photos.Clear();
            List<Models.Photo> photos = await TryToGetPhotosFromDataProvider();
            if (photos == null || photos.Count == 0)
            {
                return;
            }
            
            foreach (Models.Photo photo in photos)
            {
                Photo.DisplayPhotoViewModel topicPhoto = new Photo.DisplayPhotoViewModel
                {
                    TopicId = Topic.TopicId,
                    PictureId = photo.PictureId,
                    TaskId = photo.TaskId,
                    File = photo.File,
                    Description = photo.Description,
                    PhotoRecord = photo
                };
                
                // A TaskId of 0 skips the lookup, and a TaskId with no matching loaded task also
                // leaves the Task label unset.
                if (photo.TaskId != 0)
                {
                    Tasks.DisplayTaskViewModel task = this.Tasks.FirstOrDefault(x => x.TaskId == photo.TaskId);
                    if (task != null)
                    {
                        topicPhoto.Task = task.Name;
                    }
                }
                
                Photos.Add(topicPhoto);
            }
            
            PhotoSectionUpdatedCommand?.Execute(null);
            PhotoSectionUpdatedCommand?.Execute(null);
        }
        /// <summary>
        /// A result of 0 means failure, whether the provider returned it or a caught exception
        /// produced it. Success shows nothing here because the throttled reload displays the new
        /// photo.
        /// </summary>
        private async Task SaveNewPhoto(byte[] photo)
        {
            int success = await TryToUploadPhotoToDataProvider(photo);
            
            if (success == 0)
            {
                await _DialogService.DisplayAlert(LocalizationResources.AppResources.TitleErrorSavingPhoto, string.Empty, LocalizationResources.AppResources.BtnOK);
            }
        }
        /// <summary>
        /// Author falls back to Variables.UsersFullName, and ChangeDate to today's date as
        /// two-digit month, two-digit day and four-digit year, but only when the topic value is
        /// null; an empty string is kept as it is.
        /// </summary>
        private void LoadValuesFromTopic()
        {
            if (Topic == null)
            {
                return;
            }
            Name = Topic.Name;
            Number = Topic.Number;
            Division = Topic.Division;
            Project = Topic.Project;
            Location = Topic.Location;
            Author = Topic.Author ?? Variables.UsersFullName;
            ChangeDate = Topic.ChangeDate ?? DateTime.Now.ToString("MM-dd-yyyy");
            Company = Topic.Company;
            // Each page-break flag is true only if Sections holds that section with ForcePageBreak
            // exactly "Y"; a null Sections list or a missing section gives false.
            Models.TopicSection ppeSection = Topic.Sections?.FirstOrDefault(x => x.SectionId == Models.Sections.TrainingPPE.GetInt());
            PPEForcePageBreak = ppeSection?.ForcePageBreak == "Y";
            Models.TopicSection chemicalSection = Topic.Sections?.FirstOrDefault(x => x.SectionId == Models.Sections.Chemical.GetInt());
            ChemicalForcePageBreak = chemicalSection?.ForcePageBreak == "Y";
            Models.TopicSection photoSection = Topic.Sections?.FirstOrDefault(x => x.SectionId == Models.Sections.Photos.GetInt());
            PhotosForcePageBreak = photoSection?.ForcePageBreak == "Y";
            Models.TopicSection footerSection = Topic.Sections?.FirstOrDefault(x => x.SectionId == Models.Sections.Footer.GetInt());
            FooterForcePageBreak = footerSection?.ForcePageBreak == "Y";
        }
        /// <summary>
        /// Ticks each checkbox whose Value equals a stored SectionId as text. It never unticks, and
        /// stored sections with no matching option are ignored.
        /// </summary>
        private void LoadPageBreakValues()
        {
            if (Topic == null || Topic.Sections == null || Topic.Sections.Count == 0)
            {
                return;
            }           
            
            foreach (Models.TopicSection section in Topic.Sections)
            {
                Quararel.Maui.Models.CheckboxListItem sectionOption = SectionOptions.FirstOrDefault(x => x.Value == section.SectionId.ToString());
                if (sectionOption != null)
                {
                    sectionOption.IsChecked = true;
                }
            }
        }
        /// <summary>
        /// Each add/edit route passes the topic id as the id query parameter.
        /// </summary>
        private async Task AddEditTasks()
        {
            var route = $"addedittasks?id={Topic.TopicId}";
            await Routing.NavigateTo(route);
        }
        /// <summary>
        /// Hazard editing adds the hazard's TaskId to the route.
        /// </summary>
        private Task AddEditHazards(Tasks.DisplayHazardViewModel hazard)
        {
            var route = $"addedithazards?id={Topic.TopicId}&taskid={hazard.TaskId}";
            return Routing.NavigateTo(route);
        }
        /// <summary>
        /// A TaskHazardId of 0 returns a completed task without navigating; otherwise all four ids
        /// go into the route.
        /// </summary>
        private Task AddEditControls(Tasks.DisplayControlViewModel control)
        {
            if (control.TaskHazardId == 0)
            {
                return Task.CompletedTask;
            }
            
            var route = $"addeditcontrols?id={Topic.TopicId}&taskid={control.TaskId}&hazardid={control.HazardId}&taskhazardid={control.TaskHazardId}";
            return Routing.NavigateTo(route);
        }
        private async Task AddEditPPE()
        {
            var route = $"addeditppe?id={Topic.TopicId}";
            await Routing.NavigateTo(route);
        }
        private async Task AddEditTraining()
        {
            var route = $"addedittraining?id={Topic.TopicId}";
            await Routing.NavigateTo(route);
        }
        private async Task AddEditChemical() 
        {
            var route = $"addeditchemical?id={Topic.TopicId}";
            await Routing.NavigateTo(route);
        }
        /// <summary>
        /// Photo editing goes through a dedicated routing call that takes the display photo itself
        /// rather than a route string.
        /// </summary>
        private async Task EditPhoto(Photo.DisplayPhotoViewModel photo)
        {
            await Routing.EditPhoto(photo);
        }
        /// <summary>
        /// Each TryTo wrapper swallows any exception, including one raised by a null Topic, and
        /// returns null, 0 or false, which the callers treat as no data or as failure.
        /// </summary>
        private async Task<List<Models.TopicTask>> TryToGetTasksFromDataProvider()
        {
            try
            {
                return await DataProvider.GetTasks(Topic.TopicId);
            }
            catch 
            {
                return null;
            }
        }
        private async Task<List<Models.TopicPPE>> TryToGetPPEFromDataProvider()
        {
            try
            {
                return await DataProvider.GetPPE(Topic.TopicId);
            }
            catch 
            {
                return null;
            }
        }
        private async Task<List<Models.TopicTraining>> TryToGetTrainingsFromDataProvider()
        {
            try
            {
                return await DataProvider.GetTrainings(Topic.TopicId);
            }
            catch 
            {
                return null;
            }
        }
        private async Task<List<Models.TopicChemical>> TryToGetChemicalsFromDataProvider()
        {
            try
            {
                return await DataProvider.GetChemicals(Topic.TopicId);
            }
            catch 
            {
                return null;
            }
        }
        private async Task<List<Models.Photo>> TryToGetPhotosFromDataProvider()
        {
            try
            {
                return await DataProvider.GetPhotos(Topic.TopicId);
            }
            catch 
            {
                return null;
            }
        }
        private async Task<int> TryToSaveTopicToDataProvider()
        {
            try
            {
                return await DataProvider.Save(Topic, 0);
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Builds the section list stored on Topic. A fixed entry with SectionId 2 and no page
        /// break always comes first, followed by one entry per checked option in SectionOptions
        /// order. Example: with Header and Photos checked and PhotosForcePageBreak on, the result
        /// is 2/N, Header/N, Photos/Y.
        /// </summary>
        private List<Models.TopicSection> GetSectionList()
        {
            List<Models.TopicSection> sections = new List<Models.TopicSection>
            {
                new() { SectionId = 2, ForcePageBreak = "N" },
            };
            IEnumerable<Quararel.Maui.Models.CheckboxListItem> selectedSections = SectionOptions.Where(x => x.IsChecked);

            foreach (Quararel.Maui.Models.CheckboxListItem checkboxListItem in selectedSections)
            {
                // Value holds the section number as text, as set in LoadSectionOptions, so it
                // parses back to the same integer.
                int section = int.Parse(checkboxListItem.Value);
                bool pageBreak = false;
                
                // Only TrainingPPE, Chemical, Photos and Footer have page-break flags. Header,
                // Attendees and any other section keep pageBreak false and are stored as "N".
                switch ((Models.Sections)section)
                {
                    case Models.Sections.TrainingPPE:
                        pageBreak = PPEForcePageBreak;
                        break;
                    case Models.Sections.Chemical:
                        pageBreak = ChemicalForcePageBreak;
                        break;
                    case Models.Sections.Photos:
                        pageBreak = PhotosForcePageBreak;
                        break;
                    case Models.Sections.Footer:
                        pageBreak = FooterForcePageBreak;
                        break;
                }
                
                sections.Add(new Models.TopicSection { SectionId = section, ForcePageBreak = pageBreak ? "Y" : "N" });
            }

            return sections;
        }
        /// <summary>
        /// Uploads the bytes against the current topic id; SaveNewPhoto treats a result of 0 as
        /// failure.
        /// </summary>
        private async Task<int> TryToUploadPhotoToDataProvider(byte[] photo)
        {
            try
            {
                return await DataProvider.Save(Topic.TopicId, 0, string.Empty, photo);
            }
            catch 
            {
                return 0;
            }
        }
        /// <summary>
        /// Returns the provider's result, or false on any exception, so Delete shows the problem
        /// alert and stays on the page.
        /// </summary>
        private async Task<bool> TryToDeleteTopicFromDataProvider()
        {
            try
            {
                return await DataProvider.Delete(Topic.TopicId);
            }
            catch 
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the provider's success flag, or false on any exception; Clone uses it to decide
        /// between going back and showing the problem alert.
        /// </summary>
        private async Task<bool> TryToCloneTopicInDataProvider()
        {
            try
            {
                bool success = await DataProvider.Clone(Topic.TopicId);
                return success;
            }
            catch 
            {
                return false;
            }
        }
        #endregion
    }
}
