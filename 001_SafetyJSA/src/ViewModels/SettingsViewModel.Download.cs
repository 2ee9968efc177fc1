/*
 * Downloads reference lists (hazards, controls, PPE, trainings, chemicals, user groups, users and
 * user-group links) from _Service and saves each list into _Database. Each category passes through
 * DownloadItems, which fetches, saves and writes every step to the shared _Log and BusyMessage,
 * setting _DownloadError when a list comes back empty or cannot be saved. Service and database
 * calls are wrapped so exceptions turn into null or false, which DownloadItems treats as failures
 * instead of letting them propagate. DownloadUsers adds a second step that builds user-to-group
 * links from the users it just downloaded, and DisplayLog reports the outcome once all categories
 * finish.
 */
using SafetyJSA.LocalizationResources;
using SafetyJSA.Models;

namespace SafetyJSA.ViewModels
{
    public partial class SettingsViewModel
    {
        #region Private Methods

        /// <summary>
        /// A successful run shows only the title with an empty body; the collected log is shown
        /// only when some step flagged an error.
        /// </summary>
        private Task DisplayLog()
        {
            var title = AppResources.TitleDatabasesDownloaded;
            var body = string.Empty;
            if (_DownloadError)
            {
                title = AppResources.TitleErrorDownloading;
                body = _Log.ToString();
            }

            return _DialogService.DisplayAlert(title, body, AppResources.BtnOK);
        }

        /// <summary>
        /// Several categories write here while DownloadDatabases awaits them together, so their
        /// entries interleave in the order their steps complete; the error flag is only ever set
        /// here and is reset by DownloadDatabases.
        /// </summary>
        private void Log(string message, bool isAnError = false)
        {
            _Log.AppendLine(message);
            BusyMessage = message;
            if (isAnError)
                _DownloadError = true;
        }

        /// <summary>
        /// Returns the saved list, or null when nothing was fetched or saving failed; an empty list
        /// counts as a failure, so with 0 items the error is logged, saveItems is never called and
        /// null is returned.
        /// </summary>
        private async Task<List<T>> DownloadItems<T>(Func<Task<List<T>>> getItems, Func<List<T>, Task<bool>> saveItems, string itemName)
        {
            Log($"{AppResources.LogDownloading} {itemName}...");
            var items = await getItems();
            if (items == null || items.Count == 0)
            {
                Log($"{AppResources.LogNo} {itemName} {AppResources.LogWereDownloaded}!", true);
                return null;
            }

            Log($"{AppResources.LogSaving} {items.Count} {itemName}...");
            var saved = await saveItems(items);
            if (!saved)
            {
                Log($"{AppResources.LogCouldNotSave} {itemName} {AppResources.LogToTheDatabase}!", true);
                return null;
            }

            Log($"{itemName} {AppResources.LogSaved}.");
            return items;
        }

        /// <summary>
        /// These single-category downloads discard the returned list; only DownloadUsers uses it.
        /// </summary>
        private Task DownloadHazards() => DownloadItems(TryToGetHazardsFromService, TryToSaveHazardsToDatabase, AppResources.LogDownloadHazards);

        private Task DownloadControls() => DownloadItems(TryToGetControlsFromService, TryToSaveControlsToDatabase, AppResources.LogDownloadControls);

        private Task DownloadPPE() => DownloadItems(TryToGetPPEFromService, TryToSavePPEToDatabase, AppResources.LogDownloadPPE);

        private Task DownloadTraining() => DownloadItems(TryToGetTrainingsFromService, TryToSaveTrainingsToDatabase, AppResources.LogDownloadTrainings);

        private Task DownloadChemicals() => DownloadItems(TryToGetChemicalsFromService, TryToSaveChemicalsToDatabase, AppResources.LogDownloadChemicals);

        private Task DownloadUserGroups() => DownloadItems(TryToGetUserGroupsFromService, TryToSaveUserGroupsToDatabase, AppResources.LogDownloadUserGroups);

        private async Task DownloadUsers()
        {
            // Null here when users failed to download or save, which the next step turns into an
            // empty link list.
            var users = await DownloadItems(TryToGetUsersFromService, TryToSaveUsersToDatabase, AppResources.LogDownloadUsers);
            
            // An empty link list is logged as an error, so a failed user download also flags the
            // links, and so does a set of users with no parsable groups.
            await DownloadItems(() => TryToGetUserGroupCrossReferences(users), TryToSaveUserGroupCrossReferencesToDatabase, AppResources.LogUserGroupXReferences);
        }

        /// <summary>
        /// Users with a blank UserGroups or a non-numeric UserId are skipped; UserId "12" with
        /// UserGroups "3,x, 7" yields links (12,3) and (12,7), since "x" fails to parse and
        /// int.TryParse accepts the surrounding whitespace in " 7".
        /// </summary>
        private async Task<List<UserGroupCrossReference>> TryToGetUserGroupCrossReferences(List<JSAUser> users)
        {
            var crossReferences = new List<UserGroupCrossReference>();
            if (users == null)
                return crossReferences;

            foreach (var u in users)
            {
                if (!string.IsNullOrWhiteSpace(u.UserGroups) && int.TryParse(u.UserId, out var userId))
                {
                    var groups = u.UserGroups.Split(',');
                    foreach (var g in groups)
                    {
                        if (int.TryParse(g, out var groupId))
                        {
                            crossReferences.Add(new UserGroupCrossReference { UserId = userId, GroupId = groupId });
                        }
                    }
                }
            }

            return crossReferences;
        }

        #endregion

        #region Service Methods

        /// <summary>
        /// Each service getter turns any exception into null, which DownloadItems logs as nothing
        /// downloaded.
        /// </summary>
        private async Task<List<Hazard>> TryToGetHazardsFromService()
        {
            try
            {
                return await _Service.GetHazards();
            } catch
            {
                return null;
            }
        }

        private async Task<List<Control>> TryToGetControlsFromService()
        {
            try
            {
                return await _Service.GetControls();
            } catch
            {
                return null;
            }
        }

        private async Task<List<Models.PPE>> TryToGetPPEFromService()
        {
            try
            {
                return await _Service.GetPPE();
            } catch
            {
                return null;
            }
        }

        private async Task<List<Models.Training>> TryToGetTrainingsFromService()
        {
            try
            {
                return await _Service.GetTrainings();
            } catch
            {
                return null;
            }
        }

        private async Task<List<Models.Chemical>> TryToGetChemicalsFromService()
        {
            try
            {
                return await _Service.GetChemicals(0, string.Empty);
            } catch
            {
                return null;
            }
        }

        private async Task<List<UserGroup>> TryToGetUserGroupsFromService()
        {
            try
            {
                return await _Service.GetUserGroups();
            } catch
            {
                return null;
            }
        }

        private async Task<List<JSAUser>> TryToGetUsersFromService()
        {
            try
            {
                return await _Service.GetUsers(0, new int[0]);
            } catch
            {
                return null;
            }
        }
        #endregion

        #region DB Methods

        /// <summary>
        /// Each save turns any exception into false, which DownloadItems logs as a failed save; the
        /// provider's own false result is passed through unchanged.
        /// </summary>
        private async Task<bool> TryToSaveHazardsToDatabase(List<Hazard> hazards)
        {
            try
            {
                return await _Database.Save(hazards);
            } catch
            {
                return false;
            }
        }

        private async Task<bool> TryToSaveControlsToDatabase(List<Control> controls)
        {
            try
            {
                return await _Database.Save(controls);
            } catch
            {
                return false;
            }
        }

        private async Task<bool> TryToSavePPEToDatabase(List<Models.PPE> ppe)
        {
            try
            {
                return await _Database.Save(ppe);
            } catch
            {
                return false;
            }
        }


        private async Task<bool> TryToSaveTrainingsToDatabase(List<Models.Training> training)
        {
            try
            {
                return await _Database.Save(training);
            } catch
            {
                return false;
            }
        }

        private async Task<bool> TryToSaveChemicalsToDatabase(List<Models.Chemical> chemicals)
        {
            try
            {
                return await _Database.Save(chemicals);
            } catch
            {
                return false;
            }
        }

        private async Task<bool> TryToSaveUserGroupsToDatabase(List<UserGroup> userGroups)
        {
            try
            {
                return await _Database.Save(userGroups);
            } catch
            {
                return false;
            }
        }

        private async Task<bool> TryToSaveUsersToDatabase(List<JSAUser> users)
        {
            try
            {
                return await _Database.Save(users);
            } catch
            {
                return false;
            }
        }

        private async Task<bool> TryToSaveUserGroupCrossReferencesToDatabase(List<UserGroupCrossReference> crossReferences)
        {
            try
            {
                return await _Database.Save(crossReferences);
            } catch
            {
                return false;
            }
        }

        /// <summary>
        /// Used by DeleteTopics; an exception becomes false, so only the success alert is skipped.
        /// </summary>
        private async Task<bool> TryToDeleteAllJSAsFromDatabase()
        {
            try
            {
                return await _Database.DeleteAllJSAs();
            } catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Supplies the topics listed on the settings page; null on failure, which LoadJSAs treats
        /// as an empty list.
        /// </summary>
        private async Task<List<Topic>> TryToGetAllModifiedJSAsFromDatabase()
        {

            try
            {
                return await _Database.GetTopicsForSync();
            } catch
            {
                return null;
            }
        }
        #endregion
    }
}
