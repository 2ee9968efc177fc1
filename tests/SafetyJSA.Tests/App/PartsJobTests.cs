/*
 * Drives the JSA edit page's sub-pages for PPE, training, chemicals, photos, workers and
 * signatures through their view models, then checks both what the UI shows and what was saved: the
 * store for server JSAs, or the local database and files for offline ones. Each test runs inside
 * AppHost.RunLoggedIn, makes a JSA with Jsa or OfflineJsa, opens it with OpenJsa, and reaches each
 * sub-page's view model through Open with the command that navigates there. Saves and navigation
 * finish asynchronously, so most steps poll with host.Until for the expected page, counts or busy
 * flag before asserting. Confirm dialogs are answered by queueing a button label on
 * host.Alerts.Answers before the command that shows them, and the tests take lock(store) around
 * their reads and writes of store.Db.
 */
using JsaServer;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Quararel.Maui.Controls;
using Quararel.Maui.Pages;
using SkiaSharp;
using SafetyJSA.LocalizationResources;
using SafetyJSA.ViewModels;
using SafetyJSA.ViewModels.Chemical;
using SafetyJSA.ViewModels.Photo;
using SafetyJSA.ViewModels.PPE;
using SafetyJSA.ViewModels.Training;
using SafetyJSA.Views;
using static SafetyJSA.Tests.App.TaskJobTests;
using static SafetyJSA.Tests.App.AppHost;

namespace SafetyJSA.Tests.App;

/// <summary>Jobs 26-33: a JSA's PPE, training, chemicals, photos, workers and signatures, from the edit page against the server stand-in.</summary>
[Collection("App")]
public class PartsJobTests
{
    /// <summary>
    /// Returns the description and notes of each catalogue item linked to topicId, sorted by
    /// description so asserts don't depend on link order. For example, links to Hard hat with no
    /// notes and to Safety glasses with "Tinted outdoors" give [("Hard hat", ""), ("Safety
    /// glasses", "Tinted outdoors")]. First throws if a link names an item missing from the
    /// catalogue.
    /// </summary>
    static List<(string, string)> Chosen(Store store, List<Item> catalogue, List<Link> links, int topicId)
    {
        // ToList builds the result inside the lock; a lazy query would read the store's lists
        // after the lock is released.
        lock (store) return links.Where(l => l.ParentId == topicId).Select(l => (catalogue.First(i => i.Id == l.ItemId).Desc, l.Notes)).OrderBy(x => x.Desc).ToList();
    }

    [Fact]
    public Task Required_PPE_and_training_are_ticked_with_notes_and_unticked() => AppHost.RunLoggedIn(async (host, store) =>
    {
        // Id of the JSA that every later lookup and Chosen call filters on.
        var id = Jsa(store);
        // The training tab's view model carries the commands that open the PPE, training, chemical
        // and photo pages.
        var tab = (await OpenJsa(host, id)).TrainingViewModel;

        // Open runs the command and yields the view model of the page it navigates to.
        var ppe = await Open<AddEditPPEViewModel>(host, () => tab.AddEditPPECommand.ExecuteAsync(null));
        var glasses = ppe.PPE.Single(p => p.Description == "Safety glasses");
        (glasses.IsSelected, glasses.Notes) = (true, "Tinted outdoors");
        // Only ticked, so its notes stay empty and the store row is expected to hold "".
        ppe.PPE.Single(p => p.Description == "Hard hat").IsSelected = true;
        await ppe.UpdateCommand.ExecuteAsync(null);
        // Waiting only for EditPage could assert before the tab reloads its PPE list; the count of
        // 2 confirms the reload.
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.PPE.Count == 2);
        Assert.Equal([("Hard hat", ""), ("Safety glasses", "Tinted outdoors")], Chosen(store, store.Db.Ppe, store.Db.TopicPpe, id));
        // Reopening shows the saved choice; unticking Hard hat must drop its link while Safety
        // glasses keeps its notes.
        ppe = await Open<AddEditPPEViewModel>(host, () => tab.AddEditPPECommand.ExecuteAsync(null));
        ppe.PPE.Single(p => p.Description == "Hard hat").IsSelected = false;
        await ppe.UpdateCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.PPE.Count == 1);
        Assert.Equal([("Safety glasses", "Tinted outdoors")], Chosen(store, store.Db.Ppe, store.Db.TopicPpe, id));

        // The same tick, notes and untick round trip as for PPE, checked against the training
        // catalogue and its links.
        var training = await Open<AddEditTrainingViewModel>(host, () => tab.AddEditTrainingCommand.ExecuteAsync(null));
        var fall = training.Trainings.Single(t => t.Description == "Fall protection");
        (fall.IsSelected, fall.Notes) = (true, "Refresher this year");
        training.Trainings.Single(t => t.Description == "First aid").IsSelected = true;
        await training.UpdateCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Trainings.Count == 2);
        Assert.Equal([("Fall protection", "Refresher this year"), ("First aid", "")], Chosen(store, store.Db.Training, store.Db.TopicTraining, id));
        training = await Open<AddEditTrainingViewModel>(host, () => tab.AddEditTrainingCommand.ExecuteAsync(null));
        training.Trainings.Single(t => t.Description == "First aid").IsSelected = false;
        await training.UpdateCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Trainings.Count == 1);
        Assert.Equal([("Fall protection", "Refresher this year")], Chosen(store, store.Db.Training, store.Db.TopicTraining, id));
    });

    [Fact]
    public Task PPE_training_and_workers_that_fail_to_save_show_an_error_and_stay_on_the_page() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var id = Jsa(store);
        // Seeds one Hard hat link so the page opens with it ticked and the failed save can be
        // shown to leave it in place.
        lock (store) store.Db.TopicPpe.Add(new Link { Id = store.Db.Next(), ParentId = id, ItemId = store.Db.Ppe.First(p => p.Desc == "Hard hat").Id });
        var edit = await OpenJsa(host, id);
        var tab = edit.TrainingViewModel;

        var ppe = await Open<AddEditPPEViewModel>(host, () => tab.AddEditPPECommand.ExecuteAsync(null));
        ppe.PPE.Single(p => p.Description == "Hard hat").IsSelected = false;
        ppe.PPE.Single(p => p.Description == "Safety glasses").IsSelected = true;
        // WithoutServer runs the save and returns the alert text it raised, which must be the
        // generic error alert.
        Assert.StartsWith(AppHost.ErrorAlert, await host.WithoutServer(() => ppe.UpdateCommand.ExecuteAsync(null)));
        // After the failure the page stays open and IsBusy is back to false.
        Assert.Equal((typeof(AddEditPPEPage), false), (Shell.Current.CurrentPage.GetType(), ppe.IsBusy));
        // The store is unchanged: Hard hat is still linked and Safety glasses was not added.
        Assert.Equal([("Hard hat", "")], Chosen(store, store.Db.Ppe, store.Db.TopicPpe, id));
        // Leaves the page through the back command as shell navigation would, without saving.
        ppe.BackButtonCommand.Execute(BackNavigationSource.ShellNavigation);

        var training = await Open<AddEditTrainingViewModel>(host, () => tab.AddEditTrainingCommand.ExecuteAsync(null));
        training.Trainings.Single(t => t.Description == "First aid").IsSelected = true;
        Assert.StartsWith(AppHost.ErrorAlert, await host.WithoutServer(() => training.UpdateCommand.ExecuteAsync(null)));
        Assert.Equal((typeof(AddEditTrainingPage), false), (Shell.Current.CurrentPage.GetType(), training.IsBusy));
        training.BackButtonCommand.Execute(BackNavigationSource.ShellNavigation);
        // The users tab is used only after the edit page is showing again.
        await host.Until(() => Shell.Current.CurrentPage is EditPage);

        var users = edit.UsersViewModel;
        // The workers list loads asynchronously; all three users must be present and loading
        // finished before ticking one.
        await host.Until(() => users.Users.Count == 3 && !users.IsBusy);
        users.Users[0].IsChecked = true;
        // A failed worker save raises its own error title rather than the generic error alert.
        Assert.StartsWith($"alert '{AppResources.TitleErrorSaveUser}'", await host.WithoutServer(() => users.SaveUsersCommand.ExecuteAsync(null)));
        // No attendee row was written for this JSA.
        lock (store) Assert.DoesNotContain(store.Db.Attendees, a => a.TopicId == id);
    });

    [Fact]
    public Task Chemicals_are_searched_added_and_deleted_after_a_confirm() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var id = Jsa(store);
        var tab = (await OpenJsa(host, id)).TrainingViewModel;
        var vm = await Open<AddEditChemicalViewModel>(host, () => tab.AddEditChemicalCommand.ExecuteAsync(null));
        // Unfiltered, the list holds three chemicals, and Add stays disabled while none is
        // selected.
        Assert.Equal(3, vm.Chemicals.Count);
        Assert.False(vm.AddCommand.CanExecute(null));

        // Searching for "acid" narrows the list to a single chemical; the wait lets the search
        // finish.
        vm.SearchTerms = "acid";
        vm.SearchChemicalsCommand.Execute(null);
        await host.Until(() => !vm.IsBusy);
        vm.SelectedChemical = vm.Chemicals.Single();
        // Add becomes enabled only after the selection is processed, so the test polls CanExecute.
        await host.Until(() => vm.AddCommand.CanExecute(null));
        await vm.AddCommand.ExecuteAsync(null);
        // A successful add clears the selection, and the chemical's name and hazard appear in the
        // JSA's list.
        Assert.Null(vm.SelectedChemical);
        Assert.Equal(("Muriatic acid", "Corrosive"), (vm.TopicChemicals.Single().Name, vm.TopicChemicals.Single().Hazard));
        lock (store) Assert.Equal(["Muriatic acid"], store.Db.TopicChemicals.Where(l => l.ParentId == id).Select(l => l.Name));

        // Cancel on the confirm keeps the chemical in the list.
        host.Alerts.Answers.Enqueue(AppResources.BtnCancel);
        await vm.DeleteCommand.ExecuteAsync(vm.TopicChemicals[0]);
        Assert.Single(vm.TopicChemicals);
        // Delete on the confirm removes it from the list and from the store.
        host.Alerts.Answers.Enqueue(AppResources.BtnDelete);
        await vm.DeleteCommand.ExecuteAsync(vm.TopicChemicals[0]);
        Assert.Empty(vm.TopicChemicals);
        lock (store) Assert.DoesNotContain(store.Db.TopicChemicals, l => l.ParentId == id);
    });

    /// <summary>
    /// Fires the Clicked of the one Button on the page whose text matches; Single throws if none or
    /// several match.
    /// </summary>
    static void Click(Page page, string text) =>
        ((IButtonController)page.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == text)).SendClicked();

    /// <summary>Draws a line on the signature pad of the current page and accepts it, as a finger and the Accept button do.</summary>
    static void Sign(params PointF[] line)
    {
        // The current page must hold exactly one signature pad.
        var pad = Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<SignaturePad>().Single();
        // The pad's drawing surface, used through IGraphicsView so touches can be sent to it
        // directly.
        var canvas = (IGraphicsView)pad.GetVisualTreeDescendants().OfType<GraphicsView>().Single();
        // Touch starts at the first point, drags through each later point and lifts at the last;
        // an empty line throws on line[0].
        canvas.StartInteraction([line[0]]);
        foreach (var p in line.Skip(1)) canvas.DragInteraction([p]);
        canvas.EndInteraction([line[^1]], true);
        // Accept hands the drawing to the page.
        Click(Shell.Current.CurrentPage, "Accept");
    }

    [Fact]
    public Task Workers_are_chosen_by_group_search_and_select_all_and_their_signatures_captured_replaced_and_deleted() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var id = Jsa(store);
        var edit = await OpenJsa(host, id);
        var users = edit.UsersViewModel;
        await host.Until(() => users.Users.Count == 3 && !users.IsBusy);
        // Ticking the Field Crew group filters the workers list to that group's members.
        var crew = users.UserGroups.Single(g => g.Label == "Field Crew");
        crew.IsChecked = true;                                          // its box in the group list adds it to SelectedUserGroups
        Assert.Equal([crew], users.SelectedUserGroups);
        // The group filter leaves two of the three users.
        await host.Until(() => users.Users.Count == 2 && !users.IsBusy);
        // Searching "lee" narrows the list to one user, shown as "Park, Lee".
        users.SearchTerm = "lee";
        await users.SearchCommand.ExecuteAsync(null);
        Assert.Equal(["Park, Lee"], users.Users.Select(u => u.Label));
        users.Users[0].IsChecked = true;
        // Saving the ticked users writes attendee rows; LastAlert reads the most recent alert
        // text.
        await users.SaveUsersCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleSaveUser}'", LastAlert(host));
        // First names of this JSA's attendees, sorted, read under the store lock.
        List<string> Attendees() { lock (store) return store.Db.Attendees.Where(a => a.TopicId == id).Select(a => store.Db.Users.First(u => u.Id == a.UserId).First).Order().ToList(); }
        Assert.Equal(["Lee"], Attendees());
        users.SearchTerm = "";                                          // clearing the search reloads
        await host.Until(() => users.Users.Count == 2 && !users.IsBusy);
        // Select all ticks both listed users; saving keeps Lee and adds Sam.
        users.SelectAllCommand.Execute(null);
        Assert.All(users.Users, u => Assert.True(u.IsChecked));
        await users.SaveUsersCommand.ExecuteAsync(null);
        Assert.Equal(["Lee", "Sam"], Attendees());

        var sigs = edit.SignaturesViewModel;
        // One signature row per attendee, loaded asynchronously.
        await host.Until(() => sigs.Signatures.Count == 2);
        // Lee's stored signature key, read with store.Read, and "" once it is deleted.
        string Signature() { lock (store) return store.Db.Attendees.Single(a => a.TopicId == id && store.Db.Users.First(u => u.Id == a.UserId).First == "Lee").Sig; }
        // Waits for IsLoaded so the signature pad is in the visual tree before Sign looks for it.
        async Task SelectLee()
        {
            await sigs.SelectSignatureCommand.ExecuteAsync(sigs.Signatures.Single(s => s.FirstName == "Lee"));
            await host.Until(() => Shell.Current.CurrentPage is EditSingleSignaturePage && Shell.Current.CurrentPage.IsLoaded);
        }
        // Snapshots the rows and waits until the first row is a new object, which shows the list
        // was reloaded; the count alone is already 2 before the reload.
        async Task Save()
        {
            var shown = sigs.Signatures.ToList();
            await host.Until(() => sigs.SaveSignatureCommand.CanExecute(null));
            await sigs.SaveSignatureCommand.ExecuteAsync(null);
            await host.Until(() => Shell.Current.CurrentPage is EditPage && sigs.Signatures.Count == 2 && !shown.Contains(sigs.Signatures[0]));
        }
        // File name of the icon bound to Lee's row on the current page, which marks whether he has
        // signed.
        string Icon() => ((FileImageSource)Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<Image>()
            .Single(i => i.BindingContext is Models.JSAUser { FirstName: "Lee" }).Source).File;
        Assert.Equal("redsignature.png", Icon());                      // the Signatures tab: not signed yet
        await SelectLee();
        Assert.False(sigs.SaveSignatureCommand.CanExecute(null));      // nothing drawn yet
        Sign(new(10, 10), new(60, 30));
        await Save();
        Assert.StartsWith($"alert '{AppResources.TitleSaveSignature}'", LastAlert(host));
        // After saving, Lee's icon switches to the signed image.
        Assert.Equal("signature.png", Icon());
        // The stored signature bytes match what the view model holds.
        var first = store.Read(Signature());
        Assert.Equal(first, sigs.SelectedSignatureBytes);

        await SelectLee();                                              // the saved signature is shown, then replaced
        Assert.Equal(first, sigs.SelectedSignatureBytes);
        Sign(new(5, 40), new(90, 5), new(120, 40));
        await Save();
        // A different drawing saves different bytes over the first.
        Assert.NotEqual(first, store.Read(Signature()));

        await SelectLee();
        // Delete becomes enabled only once the existing signature has loaded.
        await host.Until(() => sigs.DeleteSignatureCommand.CanExecute(null));
        await sigs.DeleteSignatureCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleSuccessDeleteSignature}'", LastAlert(host));
        // Deleting clears Lee's signature key to "".
        Assert.Equal("", Signature());
    });

    /// <summary>Points the host's camera and gallery at a 64x48 picture.</summary>
    static string Picture(string dir)
    {
        // 64 wide by 48 high, so a 90 degree turn is visible as height greater than width (48 by
        // 64).
        using var bitmap = new SKBitmap(64, 48);
        bitmap.Erase(SKColors.SteelBlue);
        var path = Path.Combine(dir, "roof.png");
        File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        // The photo the camera and gallery return; each test clears this variable again in its
        // finally block.
        Environment.SetEnvironmentVariable("HEADLESS_PHOTO", path);
        return path;
    }

    [Fact]
    public Task A_photo_from_the_gallery_is_saved_at_once_then_turned_described_linked_to_a_task_and_deleted() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var id = Jsa(store);
        // Task number 1 shows in the photo page's task list as "1. Replace shingles".
        lock (store) store.Db.Tasks.Add(new JsaTask { Id = store.Db.Next(), TopicId = id, Number = 1, Name = "Replace shingles" });
        // Auto-crop and editing the description afterwards are both switched on through the shared
        // variables service.
        var variables = Splat.Locator.Current.GetService<IVariables>();
        (variables.AutoCropPhotos, variables.EditDescriptionAfterAutoCrop) = (true, true);  // job 9's switches
        Picture(host.DataDir);
        try
        {
            var tab = (await OpenJsa(host, id)).TrainingViewModel;
            // The picker that takes several photos is the tab's photo list, not the single header
            // photo picker.
            var picker = Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<PhotoPicker>().Single(p => p.UseMultiplePhotos);
            // 29: saved as it is added; 2 s later the one new photo opens for its description (30)
            var vm = await Open<AddEditPhotoViewModel>(host, () => picker.UseGalleryCommand.ExecuteAsync(null));
            // The JSA's one photo row in the store; Single throws if there are none or several.
            Photo Server() { lock (store) return store.Db.Photos.Single(p => p.TopicId == id); }
            // Adding from the gallery already saved the photo, and the page shows the same bytes.
            Assert.Equal(store.Read(Server().File), vm.PhotoBytes);
            Assert.Equal("1. Replace shingles", vm.TaskList.Single().Text);

            var page = (AddEditPhotoPage)Shell.Current.CurrentPage;
            // The page shows the picture through a stream source, which must produce the same
            // bytes on each read.
            var shown = page.GetVisualTreeDescendants().OfType<Image>().Select(i => i.Source).OfType<StreamImageSource>().Single();
            // Copies the stream into a byte array; each call opens a new stream.
            async Task<byte[]> Load() { using var s = await shown.Stream(default); using var m = new MemoryStream(); await s.CopyToAsync(m); return m.ToArray(); }
            Assert.Equal(vm.PhotoBytes, await Load());
            Assert.Equal(vm.PhotoBytes, await Load());                  // drawn again, as when the page shows again
            await page.StartEditingPhotoCommand.ExecuteAsync(null);    // a tap on the picture
            await host.Until(() => Shell.Current.CurrentPage is ImageEditorPage);
            // Rotate and then Save in the image editor send the turned picture back to the photo
            // page.
            Click(Shell.Current.CurrentPage, "Rotate");
            Click(Shell.Current.CurrentPage, "Save");
            await host.Until(() => Shell.Current.CurrentPage is AddEditPhotoPage);
            // The 64 by 48 picture is now taller than wide.
            using (var turned = SKBitmap.Decode(vm.PhotoBytes)) Assert.True(turned.Height > turned.Width);
            vm.Description = "North slope";
            vm.SelectedTask = vm.TaskList[0];
            var passed = AddEditPhotoViewModel.PassedPhoto;            // the tab's row, updated in place: wait for the reload
            await vm.UpdateCommand.ExecuteAsync(null);
            // Waits for a row that differs from the passed object and carries the new description,
            // which shows a real reload.
            await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Photos.Count == 1 && tab.Photos[0] != passed && tab.Photos[0].Description == "North slope");
            // The photo is linked to the JSA's task.
            lock (store) Assert.Equal(store.Db.Tasks.Single(t => t.TopicId == id).Id, Server().TaskId);
            // The turned picture is what was uploaded.
            using (var saved = SKBitmap.Decode(store.Read(Server().File))) Assert.True(saved.Height > saved.Width);
            // The row's task label joins LblTask, the task number and the task name.
            Assert.Equal($"{AppResources.LblTask} (1): Replace shingles", tab.Photos[0].Task);

            vm = await Open<AddEditPhotoViewModel>(host, () => tab.EditPhotoCommand.ExecuteAsync(tab.Photos[0]));
            // The photo page's confirm uses its own delete button label.
            host.Alerts.Answers.Enqueue(AppResources.BtnDeletePhoto);
            await vm.DeleteCommand.ExecuteAsync(null);
            await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Photos.Count == 0);
            // The photo row is gone from the store.
            lock (store) Assert.DoesNotContain(store.Db.Photos, p => p.TopicId == id);
        }
        finally { Environment.SetEnvironmentVariable("HEADLESS_PHOTO", null); }
    });

    [Fact]
    public Task The_header_photo_is_taken_uploaded_shown_again_and_deleted_after_a_confirm() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var id = Jsa(store);
        // With auto-crop on, taking the header photo goes straight to the view model without an
        // extra step.
        Splat.Locator.Current.GetService<IVariables>().AutoCropPhotos = true;
        Picture(host.DataDir);
        try
        {
            var camera = (await OpenJsa(host, id)).PhotoViewModel;
            // Upload is disabled until a photo is taken.
            Assert.False(camera.UploadCommand.CanExecute(null));
            // The header picker is the one without a gallery button.
            var picker = Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<PhotoPicker>().Single(p => !p.IsGalleryButtonShown);
            await picker.UseCameraCommand.ExecuteAsync(null);
            await host.Until(() => camera.UploadCommand.CanExecute(null));
            await camera.UploadCommand.ExecuteAsync(null);
            Assert.StartsWith($"alert '{AppResources.TitleUploadPhoto}'", LastAlert(host));
            // The JSA's header picture key, "" when no picture is set.
            string Picture() { lock (store) return store.Db.Topics.Single(t => t.Id == id).Picture; }
            Assert.Equal(camera.Photo, store.Read(Picture()));

            // Going back and reopening the JSA makes the page load the photo from the server.
            await Shell.Current.GoToAsync("..");                       // open the JSA again: the photo loads from the server
            camera = (await OpenJsa(host, id)).PhotoViewModel;
            // Delete is enabled once the saved photo has loaded.
            await host.Until(() => camera.DeleteCommand.CanExecute(null));
            Assert.Equal(store.Read(Picture()), camera.Photo);
            host.Alerts.Answers.Enqueue(AppResources.BtnCancel);
            await camera.DeleteCommand.ExecuteAsync(null);
            // Cancel leaves the stored picture in place.
            Assert.NotEqual("", Picture());
            host.Alerts.Answers.Enqueue(AppResources.BtnDelete);
            await camera.DeleteCommand.ExecuteAsync(null);
            Assert.StartsWith($"alert '{AppResources.TitleDeletedPhoto}'", LastAlert(host));
            // Confirmed deletion clears the key on the server and the photo in the view model.
            Assert.Equal("", Picture());
            Assert.Null(camera.Photo);
        }
        finally { Environment.SetEnvironmentVariable("HEADLESS_PHOTO", null); }
    });

    [Fact]
    public Task Offline_PPE_training_chemicals_workers_and_signatures_are_kept_in_SQLite() => AppHost.RunLoggedIn(async (host, store) =>
    {
        // An offline JSA whose parts are saved in the local database db, not the store.
        var (db, id) = await OfflineJsa(host);
        var edit = await OpenJsa(host, id);
        var tab = edit.TrainingViewModel;

        var ppe = await Open<AddEditPPEViewModel>(host, () => tab.AddEditPPECommand.ExecuteAsync(null));
        var glasses = ppe.PPE.Single(p => p.Description == "Safety glasses");
        (glasses.IsSelected, glasses.Notes) = (true, "Tinted outdoors");
        await ppe.UpdateCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.PPE.Count == 1);
        // One PPE row with the typed notes and a Delete value of 0.
        Assert.Equal(("Tinted outdoors", 0), (await db.GetPPEForSync(id)).Select(p => (p.Notes, p.Delete)).Single());

        var training = await Open<AddEditTrainingViewModel>(host, () => tab.AddEditTrainingCommand.ExecuteAsync(null));
        training.Trainings.Single(t => t.Description == "First aid").IsSelected = true;
        await training.UpdateCommand.ExecuteAsync(null);
        await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Trainings.Count == 1);
        Assert.Equal("First aid", tab.Trainings[0].Name);
        // The ticked training is saved as one local row.
        Assert.Single(await db.GetTrainingsForSync(id));

        var chemicals = await Open<AddEditChemicalViewModel>(host, () => tab.AddEditChemicalCommand.ExecuteAsync(null));
        chemicals.SelectedChemical = chemicals.Chemicals.Single(c => c.Text == "Diesel fuel");
        await host.Until(() => chemicals.AddCommand.CanExecute(null));
        await chemicals.AddCommand.ExecuteAsync(null);
        // Adding saves the chemical's name locally; the confirmed delete leaves no chemical rows
        // for sync.
        Assert.Equal(["Diesel fuel"], (await db.GetChemicals(id)).Select(c => c.Name));
        host.Alerts.Answers.Enqueue(AppResources.BtnDelete);
        await chemicals.DeleteCommand.ExecuteAsync(chemicals.TopicChemicals[0]);
        Assert.Empty(await db.GetChemicalsForSync(id));
        // Returns to the edit page before the workers tab is used.
        chemicals.BackButtonCommand.Execute(BackNavigationSource.ShellNavigation);
        await host.Until(() => Shell.Current.CurrentPage is EditPage);

        // 32: the people still come from the server; the choice is kept in SQLite
        var users = edit.UsersViewModel;
        await host.Until(() => users.Users.Count == 3 && !users.IsBusy);
        users.Users.Single(u => u.Label == "Ortiz, Sam").IsChecked = true;
        await users.SaveUsersCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleSaveUser}'", LastAlert(host));
        // The chosen worker is saved locally with his first name.
        Assert.Equal("Sam", (await db.GetTopicUsers(id)).Single().FirstName);

        // 33: the signature is a file beside the app's data
        var sigs = edit.SignaturesViewModel;
        // Only Sam was chosen, so one signature row.
        await host.Until(() => sigs.Signatures.Count == 1);
        // Opens the single signature page, waits until it has loaded, and returns the bytes it
        // shows.
        async Task<byte[]> Select()
        {
            await sigs.SelectSignatureCommand.ExecuteAsync(sigs.Signatures.Single());
            await host.Until(() => Shell.Current.CurrentPage is EditSingleSignaturePage && Shell.Current.CurrentPage.IsLoaded);
            return sigs.SelectedSignatureBytes;
        }
        await Select();
        Sign(new(10, 10), new(60, 30));
        // Bytes of the accepted drawing, compared with the saved file later.
        var drawn = sigs.SelectedSignatureBytes;
        await host.Until(() => sigs.SaveSignatureCommand.CanExecute(null));
        await sigs.SaveSignatureCommand.ExecuteAsync(null);
        // Waits until the row carries a file path, which shows the save finished.
        await host.Until(() => Shell.Current.CurrentPage is EditPage && sigs.Signatures.Count == 1 && sigs.Signatures[0].SignatureFile != "");
        // The saved file holds exactly the drawn bytes, and reopening the signature shows them
        // again.
        Assert.Equal(drawn, File.ReadAllBytes(sigs.Signatures[0].SignatureFile));
        Assert.Equal(drawn, await Select());
        await host.Until(() => sigs.DeleteSignatureCommand.CanExecute(null));
        await sigs.DeleteSignatureCommand.ExecuteAsync(null);
        Assert.StartsWith($"alert '{AppResources.TitleSuccessDeleteSignature}'", LastAlert(host));
        // Deleting clears the worker's signature file path to "".
        Assert.Equal("", (await db.GetTopicUsers(id)).Single().SignatureFile);
    });

    [Fact]
    public Task Offline_a_photo_from_the_gallery_is_a_file_in_the_app_folder_then_described_linked_to_a_task_and_deleted() => AppHost.RunLoggedIn(async (host, store) =>
    {
        var (db, id) = await OfflineJsa(host);
        // Save returns the local task's id, used to check the photo's link.
        var taskId = await db.Save(id, new Models.TopicTask { Name = "Replace shingles" });
        var variables = Splat.Locator.Current.GetService<IVariables>();
        (variables.AutoCropPhotos, variables.EditDescriptionAfterAutoCrop) = (true, true);
        Picture(host.DataDir);
        try
        {
            var tab = (await OpenJsa(host, id)).TrainingViewModel;
            var picker = Shell.Current.CurrentPage.GetVisualTreeDescendants().OfType<PhotoPicker>().Single(p => p.UseMultiplePhotos);
            var vm = await Open<AddEditPhotoViewModel>(host, () => picker.UseGalleryCommand.ExecuteAsync(null));
            var photo = (await db.GetPhotosForSync(id)).Single();
            // The local photo row has a negative PictureId.
            Assert.True(photo.PictureId < 0);
            // The photo is saved to a file at once, holding the bytes the page shows.
            Assert.Equal(File.ReadAllBytes(photo.File), vm.PhotoBytes);

            vm.Description = "North slope";
            vm.SelectedTask = vm.TaskList.Single();
            // The tab's row is updated in place, so the wait below checks for a new row object.
            var passed = AddEditPhotoViewModel.PassedPhoto;            // the tab's row, updated in place: wait for the reload
            await vm.UpdateCommand.ExecuteAsync(null);
            await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Photos.Count == 1 && tab.Photos[0] != passed && tab.Photos[0].Description == "North slope");
            photo = (await db.GetPhotosForSync(id)).Single();
            // Description and task link are saved locally, and the file holds the page's bytes.
            Assert.Equal(("North slope", taskId), (photo.Description, photo.TaskId));
            Assert.Equal(vm.PhotoBytes, File.ReadAllBytes(photo.File));

            vm = await Open<AddEditPhotoViewModel>(host, () => tab.EditPhotoCommand.ExecuteAsync(tab.Photos[0]));
            host.Alerts.Answers.Enqueue(AppResources.BtnDeletePhoto);
            await vm.DeleteCommand.ExecuteAsync(null);
            await host.Until(() => Shell.Current.CurrentPage is EditPage && tab.Photos.Count == 0);
            Assert.Empty(await db.GetPhotosForSync(id));
            // Deleting removes both the local row and its file.
            Assert.False(File.Exists(photo.File));
        }
        finally { Environment.SetEnvironmentVariable("HEADLESS_PHOTO", null); }
    });
}
