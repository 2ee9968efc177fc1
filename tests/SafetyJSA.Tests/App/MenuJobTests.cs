/*
 * Runs the logged-in app against the local server and checks what the server-sent menu leads to:
 * the flyout's titles and routes, the Manage Users page's list, search, add, rename and delete,
 * the Safety Docs list with its search and open action, and the ad banner on a JSA's Email tab.
 * Taps are made by setting view-model or control properties and executing commands directly.
 * Results are read from the view model, from the server's database through `store`, and from
 * host.Log, the host's list of recorded lines such as "alert …", "open …" and "browser …".
 */
using JsaServer;
using Microsoft.Maui.Controls;
using Quararel.Maui.Controls;
using Quararel.Maui.Models;
using Quararel.Maui.Pages;
using SafetyJSA.LocalizationResources;
using SafetyJSA.ViewModels;
using SafetyJSA.Views;
using SafetyJSA.Views.Edit;

namespace SafetyJSA.Tests.App;

/// <summary>The server-driven menu and what it leads to (Manage Users, Safety Docs), and the ads, against the server stand-in.</summary>
[Collection("App")]
public class MenuJobTests
{
    /// <summary>
    /// Returns the rest of the first log line at or after index `from` that starts with `prefix`:
    /// for prefix "open " and a line "open X" it gives "X". First throws if no such line exists, so
    /// callers wait for one with Until before calling it.
    /// </summary>
    static string Opened(Headless.HeadlessHost host, string prefix, int from) => host.Log.Skip(from).First(l => l.StartsWith(prefix))[prefix.Length..];

    [Fact]
    public Task After_login_the_flyout_holds_the_server_menu_in_order_with_settings_last() =>
        AppHost.RunLoggedIn((host, store) =>
        {
            // Only items with a title count here, which drops the untitled login item; that item
            // still appears last in the route list below.
            Assert.Equal([AppResources.MenuJSAs, AppResources.MenuManageUsers, AppResources.MenuSafetyDocs, AppResources.MenuSettings],
                Shell.Current.Items.Where(i => !string.IsNullOrEmpty(i.Title)).Select(i => i.Title));
            // Each route is read two levels down, from the item's current section to that
            // section's current content.
            Assert.Equal(["jsa", "manageusers", "docs", "settings", "login"], Shell.Current.Items.Select(i => i.CurrentItem.CurrentItem.Route));
            return Task.CompletedTask;
        });

    [Fact]
    public Task Manage_users_lists_searches_adds_with_groups_renames_and_deletes_users() =>
        AppHost.RunLoggedIn(async (host, store) =>
        {
            await Shell.Current.GoToAsync("//manageusers");
            // The property pattern waits until the view model has finished loading and holds at
            // least one user.
            await host.Until(() => Shell.Current.CurrentPage is ManageUsersPage { BindingContext: ManageUsersViewModel { IsBusy: false, Users.Count: > 0 } });
            var vm = (ManageUsersViewModel)Shell.Current.CurrentPage.BindingContext;
            // Builds "First Last" for each listed user, in list order.
            string[] Names() => vm.Users.Select(u => $"{u.FirstName} {u.LastName}").ToArray();
            Assert.Equal(["Dana Miller", "Sam Ortiz", "Lee Park"], Names());

            // The lowercase term still finds the user whose last name starts with a capital, so
            // the search ignores case.
            vm.SearchTerm = "park";
            await vm.SearchCommand.ExecuteAsync(null);
            Assert.Equal(["Lee Park"], Names());
            await vm.ClearCommand.ExecuteAsync(null);
            // Clearing refills the list with all three users; Clear is then disabled because no
            // search term is left.
            await host.Until(() => vm.Users.Count == 3);
            Assert.False(vm.ClearCommand.CanExecute(null));

            // A new user: the groups are offered with the first ticked; a missing last name is named.
            await vm.AddUserCommand.ExecuteAsync(null);
            // Adding opens the editor together with the group list.
            Assert.True(vm.IsEditing && vm.IsGroupListShown);
            Assert.Equal([AppResources.ChkAllUsers, "Field Crew", "Supervisors"], vm.UserGroups.Select(g => g.Label));
            Assert.Equal([true, false, false], vm.UserGroups.Select(g => g.IsChecked));
            vm.SelectedUserFirstName = "Kim";
            await vm.SaveCommand.ExecuteAsync(null);
            // The whole log line is compared, including its single OK button and the answer the
            // host gave.
            Assert.Equal($"alert '{AppResources.TitleMissingInformation}': {AppResources.RequiredLastName}\n [|{AppResources.BtnOK}] -> {AppResources.BtnOK}", host.Log.Last());
            vm.SelectedUserLastName = "Novak";
            vm.UserGroups[1].IsChecked = true;
            await vm.SaveCommand.ExecuteAsync(null);
            Assert.StartsWith($"alert '{AppResources.TitleSavedUser}'", host.Log.Last());
            var kim = store.Db.Users.Single(u => u.First == "Kim");
            // The new user is saved to account 1, and the editor closes after the save.
            Assert.Equal(("Novak", 1, false), (kim.Last, kim.AccountId, vm.IsEditing));
            // Ticking the second box adds to the first: the user's groups equal the first two
            // groups of account 1, in store order.
            Assert.Equal(store.Db.Groups.Where(g => g.AccountId == 1).Take(2).Select(g => g.Id), kim.Groups);

            // Tapping a user opens the name form.
            vm.SelectedUser = vm.Users.Single(u => u.FirstName == "Sam");
            // Selecting an existing user opens the editor without the group list, so only the name
            // can be changed.
            Assert.True(vm.IsEditing && !vm.IsGroupListShown);
            vm.SelectedUserFirstName = "Samuel";
            await vm.SaveCommand.ExecuteAsync(null);
            Assert.Equal("Samuel", store.Db.Users.Single(u => u.Email == "sam@acme.test").First);
            Assert.Contains("Samuel Ortiz", Names());

            // A worker on a JSA is kept, with a warning; a user on none is deleted.
            lock (store) store.Db.Attendees.Add(new Attendee { TopicId = 1, UserId = store.Db.Users.Single(u => u.First == "Lee").Id });
            vm.SelectedUser = vm.Users.Single(u => u.FirstName == "Lee");
            // Queues the answer the host gives to the next prompt, so the delete confirmation is
            // passed with Delete.
            host.Alerts.Answers.Enqueue(AppResources.BtnDelete);
            await vm.DeleteCommand.ExecuteAsync(null);
            Assert.StartsWith($"alert '{AppResources.TitleWarning}': {AppResources.MsgUnableDeleteUser}", host.Log.Last());
            Assert.Contains("Lee Park", Names());

            vm.SelectedUser = vm.Users.Single(u => u.FirstName == "Kim");
            host.Alerts.Answers.Enqueue(AppResources.BtnDelete);
            await vm.DeleteCommand.ExecuteAsync(null);
            Assert.StartsWith($"alert '{AppResources.TitleDeletedUser}'", host.Log.Last());
            // Deleting sets the Deleted flag on the server row; the `kim` reference taken earlier
            // still points to that row.
            Assert.True(kim.Deleted);
            Assert.DoesNotContain("Kim Novak", Names());
        });

    [Fact]
    public Task Safety_docs_lists_the_accounts_documents_narrows_them_by_the_search_and_opens_the_one_tapped() =>
        AppHost.RunLoggedIn(async (host, store) =>
        {
            await Shell.Current.GoToAsync("//docs");
            await host.Until(() => Shell.Current.CurrentPage is SafetyDocsPage);
            var page = (SafetyDocsPage)Shell.Current.CurrentPage;
            // The search bar and the list are found as direct children of the page's Grid; Single
            // fails if either is missing or repeated.
            var search = ((Grid)page.Content).Children.OfType<SearchBar>().Single();
            var docs = ((Grid)page.Content).Children.OfType<CollectionView>().Single();
            // ItemsSource stays null until the list has loaded, which the Until below waits for.
            List<SafetyDocItem> Shown() => docs.ItemsSource as List<SafetyDocItem>;
            await host.Until(() => Shown() != null);
            Assert.Equal(AppResources.PholderSearchSafetyDocs, page.PlaceholderText);
            Assert.Equal(["Heat illness prevention", "Ladder safety", "Hazard communication"], Shown().Select(d => d.Title));

            // The search matches words in any order and any case: "SAFETY ladder" leaves only the
            // ladder document.
            search.Text = "SAFETY ladder";
            var ladder = Assert.Single(Shown());
            // The log count taken before the tap limits the search to lines written after it.
            var from = host.Log.Count;
            docs.SelectedItem = ladder;
            await host.Until(() => host.Log.Skip(from).Any(l => l.StartsWith("open ")));
            using var http = new HttpClient();
            // The opened address is fetched over HTTP, and the body must contain the document's
            // text.
            Assert.Contains("Three points of contact.", await http.GetStringAsync(Opened(host, "open ", from)));
        });

    /// <summary>
    /// The test is given 60 seconds, enough for the banner's first 10-second turn.
    /// </summary>
    [Fact]
    public Task The_ads_fetched_when_a_JSA_opens_show_on_its_Email_tab_and_a_tap_opens_the_offer() =>
        AppHost.RunLoggedIn(async (host, store) =>
        {
            // The list is static, as one per app process: empty it, as at a new start after an earlier test in this process.
            ((BaseViewModel)Shell.Current.CurrentPage.BindingContext).Advertisements.Clear();
            // Adds a JSA on the server and opens it with the helpers from ReportJobTests; only the
            // page is kept.
            var (page, _) = await ReportJobTests.OpenJsa(host, ReportJobTests.AddJsa(store, "Roof repair", "Y"));
            var tab = ReportJobTests.Tab<EmailContent>(page, "tabEmail");

            // The banner turns at the control's own interval (10 s), the first time as well.
            var ad = tab.GetVisualTreeDescendants().OfType<Advertisement>().Single();
            var image = ad.FindByName<ImageButton>("AdImageButton");
            // The image gets a URI source only when the banner first turns, so the test waits for
            // that.
            await host.Until(() => image.Source is UriImageSource);
            // A 1080-pixel phone at density 2.625 is 411 units wide: the 360 banner, 56 high.
            Assert.Equal($"{Environment.GetEnvironmentVariable("JSA_API_HOST")}/files/ads/banner_360.png", ((UriImageSource)image.Source).Uri.ToString());
            Assert.Equal(56, ad.HeightRequest);
            var from = host.Log.Count;
            ((IButtonController)image).SendClicked();
            // The tap is sent through IButtonController as a real press would be, and the test
            // waits for a "browser " log line written after it.
            await host.Until(() => host.Log.Skip(from).Any(l => l.StartsWith("browser ")));
            Assert.EndsWith("/files/ads/offer.html", Opened(host, "browser ", from));
        }, TimeSpan.FromSeconds(60));
}
