/*
 * Runs the topic editing screen. It takes the topic id and new flag from the navigation query,
 * loads the topic once, and hands it to five tab view models that it creates itself and starts
 * through their PageAppearingCommand. Busy state set here is copied to every tab. Preview, offered
 * only online, asks the REST service for a URL and opens it. GeneratePdf, offered only offline,
 * builds HTML from the training tab's lists and the users checked on the users tab, then converts
 * it to a local file. Saving users reruns the signatures tab's load, and tab selection swaps each
 * tab icon between its plain and "_sel" image.
 */
using Syncfusion.Maui.TabView;
using SafetyJSA.Converters;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;
using SafetyJSA.Services;
using SafetyJSA.Services.HtmlToPdf;
using SafetyJSA.ViewModels.Chemical;
using SafetyJSA.ViewModels.Photo;
using SafetyJSA.ViewModels.PPE;
using SafetyJSA.ViewModels.Tasks;
using SafetyJSA.ViewModels.Training;
using Quararel.Maui.Models;
using Quararel.Maui.Services;
using CommunityToolkit.Mvvm.Input;

namespace SafetyJSA.ViewModels
{
    /// <summary>
    /// Navigation fills TopicIdPassed from the "id" query parameter and IsNewPassed from "isnew";
    /// LoadTopic fetches by TopicIdPassed.
    /// </summary>
    [QueryProperty("TopicIdPassed", "id")]
    [QueryProperty("IsNewPassed", "isnew")]
    public class EditViewModel : BaseViewModel
    {
        private readonly IDialogService _DialogService;
        private readonly IRestService _RestService;
        private readonly IHtmlToPdfService _HtmlToPdfService;

        private int _TopicIdPassed;
        private bool _IsNewPassed;
        public Topic Topic { get; set; }
        /// <summary>
        /// Each tab view model shares this instance's routing, variables and services and receives
        /// Topic from LoadTopic.
        /// </summary>
        public EditTrainingViewModel TrainingViewModel { get; } // tab
        public EditEmailViewModel EmailViewModel { get; } // tab
        public EditUsersViewModel UsersViewModel { get; } // tab
        public EditSignaturesViewModel SignaturesViewModel { get; } // tab
        public EditPhotoViewModel PhotoViewModel { get; } // tab

        public int TopicIdPassed
        {
            get => _TopicIdPassed;
            set => SetProperty(ref _TopicIdPassed, value);
        }

        public bool IsNewPassed
        {
            get => _IsNewPassed;
            set => SetProperty(ref _IsNewPassed, value);
        }

        public IAsyncRelayCommand PreviewCommand { get; }
        public IAsyncRelayCommand GeneratePdfCommand { get; }

        Command<object> selectionChangedCommand;
        public Command<object> SelectionChangedCommand
        {
            get => this.selectionChangedCommand;
            set
            {
                this.selectionChangedCommand = value;
                OnPropertyChanged(nameof(this.SelectionChangedCommand));
            }
        }

        /// <summary>
        /// Each service falls back to the Splat locator when null, so the parameterless constructor
        /// still gets services; the tabs are then built from these resolved instances.
        /// </summary>
        public EditViewModel(IRoutingService routing, IVariables variables, IDialogService dialogService, IRestService restService, IHtmlToPdfService htmlToPdfService) : base(routing, variables)
        {
            PreviewCommand = new AsyncRelayCommand(Preview, CanPreview);
            GeneratePdfCommand = new AsyncRelayCommand(GeneratePdf, CanGeneratePdf);

            _DialogService = dialogService ?? Splat.Locator.Current.GetService<IDialogService>();
            _RestService = restService ?? Splat.Locator.Current.GetService<IRestService>();
            _HtmlToPdfService = htmlToPdfService ?? Splat.Locator.Current.GetService<IHtmlToPdfService>();

            TrainingViewModel = new EditTrainingViewModel(Routing, Variables, _DialogService, _HtmlToPdfService);
            EmailViewModel = new EditEmailViewModel(Routing, Variables, _DialogService, _RestService);
            UsersViewModel = new EditUsersViewModel(Routing, Variables, _DialogService, _RestService);
            UsersViewModel.UsersSaved += UsersViewModel_UsersSaved;
            SignaturesViewModel = new EditSignaturesViewModel(Routing, Variables, _RestService, _DialogService);
            PhotoViewModel = new EditPhotoViewModel(Routing, Variables, _RestService, _DialogService);

            SelectionChangedCommand = new Command<object>(TabViewSelectionChanged);
        }

        // For designer
        public EditViewModel()
            : this(null, null, null, null, null)
        { }

        protected override async Task OnPageAppearing()
        {
            // The using scope disposes whatever ShowBusyWhileExecuting returns when the method
            // exits, by any path.
            using var _ = ShowBusyWhileExecuting();

            // Captured before LoadTopic sets Topic. It is false on the first appearance and after
            // a failed load, so details are expanded for existing topics and collapsed for new
            // ones only then, and later appearances keep the user's choice.
            var wasPreviouslyLoaded = Topic != null;

            await LoadTopic();

            // ICommand.Execute returns void, so this method does not wait for the tabs' appearance
            // work to finish.
            TrainingViewModel.PageAppearingCommand.Execute(null);

            if (!wasPreviouslyLoaded)
                TrainingViewModel.IsDetailsExpanded = !IsNewPassed;

            EmailViewModel.PageAppearingCommand.Execute(null);
            UsersViewModel.PageAppearingCommand.Execute(null);
            SignaturesViewModel.PageAppearingCommand.Execute(null);
            PhotoViewModel.PageAppearingCommand.Execute(null);
        }

        /// <summary>
        /// Preview needs a saved topic with a positive id and a connection.
        /// </summary>
        private bool CanPreview() =>
            Topic != null
            && Topic.TopicId > 0
            && IsOnline;

        private async Task Preview()
        {
            // An unsaved topic gets an explanation instead of a URL request.
            if (Topic.TopicId <= 0)
            {
                await _DialogService.DisplayAlert(AppResources.TitlePreviewPDF, AppResources.MsgPreviewPDF, AppResources.BtnOK);
                return;
            }

            using var _ = ShowBusyWhileExecuting();

            var previewUrl = await TryToGetPreviewUrlFromRestService();

            // A failed fetch returns null, and it shows the same generic error as a blank URL.
            if (!string.IsNullOrWhiteSpace(previewUrl))
                await _DialogService.OpenUrl(previewUrl);
            else
                await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);
        }

        /// <summary>
        /// Local PDF generation needs a loaded topic and is offered only offline and only until
        /// one has been built.
        /// </summary>
        private bool CanGeneratePdf() =>
            Topic != null
            && !IsOnline && !TrainingViewModel.IsLocalPdfVisible;

        private async Task GeneratePdf()
        {
            using var _ = ShowBusyWhileExecuting();

            // get html from the variety of viewmodels
            var converter = new TopicToHtmlConverter(Variables);
            // Only users whose row is checked in the Users tab are included, matched by UserId
            // string. UserList is null until that tab has loaded, and then no user is included.
            var html = converter.Convert(Topic,
                                        TrainingViewModel.Tasks.ToList(),
                                        TrainingViewModel.PPE.ToList(),
                                        TrainingViewModel.Trainings.ToList(),
                                        TrainingViewModel.Chemicals.ToList(),
                                        TrainingViewModel.Photos.ToList(),
                                        (UsersViewModel.UserList ?? new List<JSAUser>()).Where(x => UsersViewModel.Users.Any(z => z.IsChecked && z.Value == x.UserId.ToString())).ToList());

            var fileManager = Splat.Locator.Current.GetService<IFileManager>();
            // The file name comes from the topic id; for example, topic 42 gives "JSA-42.pdf".
            var pdfFilePath = fileManager.CreatePdfFilePath($"JSA-{Topic.TopicId}.pdf");

            var options = new HtmlToPdfOptions() { Html = html, PdfFilePath = pdfFilePath };
            var result = await _HtmlToPdfService.Convert(options);
            // Only Failed counts as an error; any other result records the file on the training
            // tab.
            if (result == HtmlToPdfResult.Failed)
            {
                await _DialogService.DisplayAlert(AppResources.TitleErrorGeneratePDF, string.Empty, AppResources.BtnOK);
                return;
            }

            // Once this is true, CanGeneratePdf returns false, so only one local PDF is offered
            // per loaded topic.
            TrainingViewModel.IsLocalPdfVisible = true;
            TrainingViewModel.LocalPdfFilePath = pdfFilePath;
        }

        private async Task LoadTopic()
        {
            // The topic is loaded once per view model; later appearances reuse it and the tabs
            // keep their reference.
            if (Topic != null)
                return;

            // A failed fetch shows an error and leaves Topic null; every tab then gets null and
            // the next appearance tries again.
            Topic = await TryToGetTopicFromDataProvider();
            if (Topic == null)
                await _DialogService.DisplayAlert(AppResources.TitleError, AppResources.ErrorOccurredMsg, AppResources.BtnOK);

            EmailViewModel.Topic = Topic;
            TrainingViewModel.Topic = Topic;
            UsersViewModel.Topic = Topic;
            SignaturesViewModel.Topic = Topic;
            PhotoViewModel.Topic = Topic;

            // Preview, GeneratePdf and Email all depend on Topic, so they are re-evaluated once it
            // changes.
            CheckIfCommandsCanExecute();
        }

        /// <summary>
        /// Passes every busy change on to all five tabs, so the whole screen shows one busy state.
        /// </summary>
        protected override void SetIsBusy(bool newValue)
        {
            base.SetIsBusy(newValue);

            EmailViewModel.IsBusy = newValue;
            TrainingViewModel.IsBusy = newValue;
            UsersViewModel.IsBusy = newValue;
            SignaturesViewModel.IsBusy = newValue;
            PhotoViewModel.IsBusy = newValue;
        }

        private void UsersViewModel_UsersSaved(object sender, EventArgs e)
        {
            // Saving users reruns the signatures tab's load.
            SignaturesViewModel.PageAppearingCommand.Execute(null);
        }

        private async Task<Topic> TryToGetTopicFromDataProvider()
        {
            try
            {
                return await DataProvider.GetTopic(TopicIdPassed);
            }
            catch
            {
                return null;
            }
        }

        private async Task<string> TryToGetPreviewUrlFromRestService()
        {
            try
            {
                // The preview is requested with the topic id and the training tab's Name.
                return await _RestService.GetPreviewUrl(Topic.TopicId, TrainingViewModel.Name);
            }
            catch
            {
                return null;
            }
        }

        private void CheckIfCommandsCanExecute()
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                PreviewCommand.NotifyCanExecuteChanged();
                GeneratePdfCommand.NotifyCanExecuteChanged();
                EmailViewModel.EmailCommand.NotifyCanExecuteChanged();
            });
        }

        /// <summary>
        /// Does nothing unless the parameter is the tab view itself. Each tab's icon is rebuilt
        /// from the text of its current image source.
        /// </summary>
        public void TabViewSelectionChanged(object obj)
        {
            if(obj is SfTabView sfTabViewsender)
            {
                foreach(SfTabItem sfTabItem in sfTabViewsender.Items)
                {
                    if (sfTabItem != null)
                    {
                        if (sfTabItem.IsSelected == true)
                        {
                            // The text after the first colon is taken as the file name. For
                            // example, "File: home.png" gives "home.png", which becomes
                            // "home_sel.png" when the tab is selected.
                            var imgsrc = ((ImageSource)sfTabItem.ImageSource).ToString();
                            var resImgsr = imgsrc.Split(":", StringSplitOptions.RemoveEmptyEntries)[1];
                            sfTabItem.ImageSource = (ImageSource)resImgsr.Trim().Replace(".png", "_sel.png");
                        }
                        else
                        {
                            var imgsrc = ((ImageSource)sfTabItem.ImageSource).ToString();
                            var resImgsr = imgsrc.Split(":", StringSplitOptions.RemoveEmptyEntries)[1];
                            // An unselected tab drops "_sel", so "home_sel.png" goes back to
                            // "home.png".
                            sfTabItem.ImageSource = (ImageSource)resImgsr.Trim().Replace("_sel", "");
                        }
                    }
                }
            }
        }
    }
}
