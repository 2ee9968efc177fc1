/*
 * Builds and controls the app's Shell flyout menu. The constructor resolves services from Splat's
 * locator, shows a built-in JSAs and Settings menu, registers the detail page routes and applies
 * any saved language. GetMenuHttp fetches the menu from the web API, replaces the stored menu
 * items with it, rebuilds the flyout from that store and goes to the JSA list. OnNavigating
 * redirects "//exit" to the injected exit command and cancels navigation for unauthenticated
 * users. Login and exit entries are appended after every menu build.
 */
using System.Globalization;
using System.Windows.Input;
using SafetyJSA.Helpers;
using SafetyJSA.LocalizationResources;
using SafetyJSA.Services;
using SafetyJSA.Views;
using Splat;
using Quararel.Maui.Models;
using Quararel.Maui.Pages;

using MenuItem = SafetyJSA.Models.MenuItem;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;

namespace SafetyJSA;

public partial class AppShell : IObserver<IDataProvider>
{
    readonly IVariables _Variables;
    readonly IRestService _RestService;
    readonly IMenuItemDatabase _MenuItemDatabase;

    readonly ICommand _ExitCommand;

    private int _StartUpAuthChecked = 0;

    private bool _IsOnline = true;

    public AppShell(ICommand? exitCommand)
    {
        InitializeComponent();

        // Exit command binding for safe application exit...
        _ExitCommand = exitCommand;

        // These services are resolved before GetDefaultMenu because the exit entry's title reads
        // _Variables.
        _Variables = Locator.Current.GetService<IVariables>();
        _RestService = Locator.Current.GetService<IRestService>();
        _MenuItemDatabase = Locator.Current.GetService<IMenuItemDatabase>();

        GetDefaultMenu();

        //not using route above since route would be dynamic through web api
        Routing.RegisterRoute("edit", typeof(EditPage));
        Routing.RegisterRoute("addeditppe", typeof(AddEditPPEPage));
        Routing.RegisterRoute("addedittraining", typeof(AddEditTrainingPage));
        Routing.RegisterRoute("addeditchemical", typeof(AddEditChemicalPage));
        Routing.RegisterRoute("addeditphoto", typeof(AddEditPhotoPage));
        Routing.RegisterRoute("addedittasks", typeof(AddEditTasksPage));
        Routing.RegisterRoute("addedithazards", typeof(AddEditHazardsPage));
        Routing.RegisterRoute("addeditcontrols", typeof(AddEditControlsPage));
        Routing.RegisterRoute("createnew", typeof(CreateNewPage));

        Routing.RegisterRoute("///registration", typeof(RegistrationPage));
        Routing.RegisterRoute("///loginassistance", typeof(LoginAssistance));
        Routing.RegisterRoute("///login", typeof(LoginPage));

        Locator.Current.GetService<IDataProviderObservable>().Subscribe(this);
        LoadMultilingual();
    }

    /// <summary>
    /// With a null exit command there is no exit menu entry, and "//exit" is never intercepted in
    /// OnNavigating.
    /// </summary>
    public AppShell() : this(null)
    {
    }

    public async Task GetMenuHttp()
    {
        List<MenuItem> menuObj = await _RestService.GetMenuAsync();
        // A failed request gives null (a 401 has already logged out and gone to login): keep the stored menu.
        if (menuObj == null)
            return;
        //get menu items from db if exist
        List<MenuItem> tmpMenuObj = await _MenuItemDatabase.GetAllMenuItems();
        // The old rows are deleted before the new ones are saved, so a refresh replaces the menu
        // instead of adding duplicate rows.
        if (tmpMenuObj.Count > 0)
        {
            await _MenuItemDatabase.DeleteAllMenuItems();
        }

        //then insert the newly retrieved menuobj
        foreach (MenuItem item in menuObj)
        {
            await _MenuItemDatabase.Save(item);
        }

        // The flyout is rebuilt only after every item is saved, because ReLoadMenuFromDB reads the
        // menu back from the database.
        await ReLoadMenuFromDB();
        await GoToAsync("///jsa");
    }

    void GetDefaultMenu()
    {
        Page page = null;
        string title = "";
        string action = "";
        string icon = "";

        //Adding the setting menu
        for (int x = 1; x < 3; x++)
        {
            switch (x)
            {
                case 1:
                    page = new SettingsPage();
                    title = AppResources.MenuSettings;
                    action = "settings";
                    icon = "icon_about.png";
                    break;
                case 2:
                    page = GetMainPageInstance();
                    title = AppResources.MenuJSAs;
                    action = "jsa";
                    icon = "icon_feed.png";
                    break;
            }

            FlyoutItem flyoutItem = new() { Title = title, Icon = icon };
            flyoutItem.Items.Add(new ShellContent { Route = action, Content = page });
            Items.Insert(0, flyoutItem);
        }

        SetupLoginShellItem();
        SetupExitShellItem();
    }

    //adding back to mainpage shell items
    void SetupExitShellItem()
    {
        // Without an exit command there is nothing to run, so no exit entry is shown.
        if (_ExitCommand == null)
            return;

        ShellSection newShellSection1 = new ShellSection
        {
            Title = _Variables.IsValvoToEHS ? AppResources.MenuBackEHSMain : AppResources.MenuBackSafetyMain,
            Icon = "btnSubg.png",
            Route = "exit",
            Style = GenFunctions.GetStyleFromLocalResource(Resources, "BaseStyle"),
            IsEnabled = true
        };
        newShellSection1.Items.Add(new ShellContent { Content = GetMainPageInstance() });

        // The entry is matched by title so that repeated menu rebuilds don't add a second exit
        // entry.
        bool titleFound = false;
        foreach (ShellItem item in MainShell.Items)
        {
            if (item.Title == newShellSection1.Title)
            {
                titleFound = true;
                break;
            }
        }

        if (!titleFound)
        {
            int index = 0;
            MainShell.Items.Insert(index, newShellSection1);
        }
    }

    void SetupLoginShellItem()
    {
        FlyoutItem flyoutItem = new FlyoutItem();
        flyoutItem.Items.Add(new ShellContent { Route = "login", Content = new LoginPage() });
        bool titleFound = false;
        // The login item goes at the end of the current items, after the menu entries.
        int index = MainShell.Items.Count();
        foreach (ShellItem item in MainShell.Items)
        {
            if (item.Route == flyoutItem.Route)
            {
                titleFound = true;
                break;
            }
        }

        if (!titleFound)
        {
            MainShell.Items.Insert(index, flyoutItem);
        }
    }

    Page GetMainPageInstance()
    {
        return new ListPage();
    }

    public async Task ReLoadMenuFromDB()
    {
        List<MenuItem> menus = await _MenuItemDatabase.GetAllMenuItems();
        // An empty store leaves the current flyout as it is, including the default menu, rather
        // than clearing it.
        if (menus.Count > 0)
        {
            // Settings is moved to the end first, so it is added as the last menu entry.
            menus = CustomMenuReorder(menus);

            MainShell.Items.Clear();

            //add new items from db
            Page page = null;
            string title = "";
            string action = "";
            string icon = "";
            foreach (MenuItem item in menus)
            {
                // Entries flagged OnlineOnly are left out while offline.
                if (item.OnlineOnly > 0 && !_IsOnline)
                    continue;

                // Title is reset on each pass so an unknown Action leaves it empty, and the check
                // below then adds no flyout item for it.
                title = "";
                action = "";
                icon = "";

                switch (item.Action)
                {
                    case "settings":
                        page = new SettingsPage();
                        // Only the server's default English title is swapped for the localized
                        // text. A custom title is shown as sent.
                        title = item.Title == "Settings" ? AppResources.MenuSettings : item.Title;
                        action = "settings";
                        icon = "icon_about.png";
                        break;
                    case "jsa":
                        page = GetMainPageInstance();
                        title = item.Title == "JSAs" ? AppResources.MenuJSAs : item.Title;
                        action = "jsa";
                        icon = "icon_feed.png";
                        break;
                    case "manageusers":
                        page = new ManageUsersPage();
                        title = item.Title == "Manage Users" ? AppResources.MenuManageUsers : item.Title;
                        action = "manageusers";
                        icon = "icon_feed.png";
                        break;
                    // The docs entry's title and search placeholder are chosen by the IsValvoToEHS
                    // flag, not taken from the server's title.
                    case "docs":
                        string placeHolderText = _Variables.IsValvoToEHS
                            ? AppResources.PholderSearchDocumentCentral
                            : AppResources.PholderSearchSafetyDocs;

                        string menuTitle = _Variables.IsValvoToEHS
                            ? AppResources.MenuDocumentCentral
                            : AppResources.MenuSafetyDocs;

                        var apiParameters = new Dictionary<string, string>
                        {
                            { "accountId", _Variables.AccountID.ToString() },
                            { "productId", "4" },
                            { "syskey", "YOUR_SYSKEY" },
                        };

                        // The provider queries the safety docs URL with the account, product and
                        // syskey parameters above.
                        var itemProvider = new WebServiceSafetyDocItemProvider(RestService.SafetyDocsUrl, apiParameters);

                        page = new SafetyDocsPage
                        {
                            SafetyDocProvider = itemProvider,
                            ShellTitleView = Application.Current.Resources["HeaderTitleGrid"] as Grid,
                            PlaceholderText = placeHolderText
                        };

                        title = menuTitle;
                        action = "docs";
                        icon = "icon_feed.png";
                        break;
                }

                if (!string.IsNullOrEmpty(title))
                {
                    FlyoutItem flyoutItem = new() { Title = title, Icon = icon };
                    flyoutItem.Items.Add(new ShellContent { Route = action, Content = page });
                    Items.Add(flyoutItem);
                }
            }

            SetupLoginShellItem();
            SetupExitShellItem();
        }
    }

    //setting shell start page
    protected override void OnNavigating(ShellNavigatingEventArgs args)
    {
        // Navigating to "//exit" runs the exit command and returns without calling
        // base.OnNavigating, so normal navigation handling is skipped.
        if (_ExitCommand != null && String.Compare(args.Target.Location.OriginalString, "//exit", StringComparison.InvariantCultureIgnoreCase) == 0)
        {
            _ExitCommand.Execute(null);
            return;
        }

        base.OnNavigating(args);

        string startPageName = args.Target.Location.OriginalString.Trim().ToLower();

        if (args.CanCancel)
        {
            // A cancelable navigation is blocked when the user isn't authenticated (Auth 0) and
            // the target isn't login, registration or login assistance. It is also blocked when
            // the target is "//loading" after the startup check has been recorded.
            if ((_Variables.Auth == 0 && (startPageName != "///login" && startPageName != "///registration" && startPageName != "///loginassistance")) ||
                (_StartUpAuthChecked == 1 && startPageName == "//loading"))
            {
                args.Cancel();
                return;
            }
        }
        else if (startPageName == "//loading")
        {
            _StartUpAuthChecked = 1;
        }
    }

    List<MenuItem> CustomMenuReorder(List<MenuItem> menus)
    {
        //always put settings at the end
        var s = menus.Where(x => x.Action.ToLower() == "settings")?.FirstOrDefault();
        if (s != null)
        {
            menus.Remove(s);
            menus.Add(s);
        }

        return menus;
    }

    public void OnCompleted()
    {
    }

    public void OnError(Exception error)
    {
    }

    public void OnNext(IDataProvider value)
    {
    }

    private void LoadMultilingual()
    {
        // A stored language name is applied to the localization manager. Without one, the current
        // culture stays. CultureInfo.GetCultureInfo throws CultureNotFoundException for a name it
        // doesn't recognise.
        if (Preferences.Get("UserPreferedLanguage", null) != null)
        {
            var userLanguage = Preferences.Get("UserPreferedLanguage", null);
            LocalizationResourceManager.Instance.SetCulture(CultureInfo.GetCultureInfo(userLanguage));
        }
    }
}
