/*
 * Keeps the app's job safety analyses (topics with sections, tasks, hazards, controls, PPE,
 * training, chemicals, photos and signing users) in a local SQLite file, and serves them through
 * IDataProvider and IMenuItemDatabase. Every instance shares one static SQLiteAsyncConnection, and
 * the first instance to be built opens it, migrates it and creates missing tables before any query
 * runs. Rows made on the device get negative ids below the table's current minimum. Most per-item
 * Delete methods remove such rows outright but only set Delete = 1 on others, and most edits mark
 * the parent topic modified unless IsSynchronizing is set. Screen queries left-join catalogs with
 * a topic's picks, while the ForSync queries return raw rows without the Delete filter.
 */
using SafetyJSA.Services;
using SafetyJSA.Services.Migrations;
using SafetyJSA.Models;
using SQLite;
using Splat;
using Quararel.Maui.Logging;
using MenuItem = SafetyJSA.Models.MenuItem;

#pragma warning disable CS8618
#pragma warning disable CS8629

namespace SafetyJSA.Services
{
    /// <summary>
    /// Implements both interfaces over the one static connection, so menu items and JSA data share
    /// a single database file.
    /// </summary>
    public class SqliteDatabase : IDataProvider, IMenuItemDatabase
    {
        /// <summary>
        /// Static, so every SqliteDatabase instance, whatever filePath it is given, uses the
        /// connection opened by the first constructor call.
        /// </summary>
        private static SQLiteAsyncConnection _Connection;
        /// <summary>
        /// Table creation and drop-and-recreate helper built on the shared connection;
        /// DeleteAllJSAs and DeleteAllMenuItems rely on it.
        /// </summary>
        private readonly SqliteDatabaseCreator _Creator;
        /// <summary>
        /// Resolved from Splat's Locator; converts stored file paths to full paths and back, and
        /// saves, copies and deletes photo and signature files.
        /// </summary>
        private readonly IFileManager             _FileManager;
        /// <summary>
        /// Resolved from Splat's Locator; used here only to report an app version string that
        /// cannot be parsed.
        /// </summary>
        private readonly ISentryLogger            _SentryLogger;

        /// <summary>
        /// The data lives on the device, so this provider reports that it works offline.
        /// </summary>
        public bool SupportsOfflineUse => true;
        /// <summary>
        /// Set by the caller while a sync runs; most save and delete methods then skip
        /// SetTopicModifiedFlag, so rows written by the sync do not mark their topic as changed
        /// again.
        /// </summary>
        public bool IsSynchronizing { get; set; }

        /// <summary>
        /// Connects to the SQLite file and prepares it. Only the first call opens the file; later
        /// calls reuse the static connection, and their filePath is ignored.
        /// </summary>
        public SqliteDatabase(string filePath)
        {
            // When a connection already exists this creator wraps it and is the one kept, because
            // the constructor returns on the next check.
            _Creator     =  new SqliteDatabaseCreator(_Connection);
            _FileManager =  Locator.Current.GetService<IFileManager>();
            _SentryLogger = Locator.Current.GetService<ISentryLogger>();

            if (_Connection != null) return;

            // The file is created if missing and opened read-write with a shared cache; the last
            // argument makes DateTime values be stored as ticks.
            _Connection = new SQLiteAsyncConnection(filePath, SQLiteOpenFlags.Create | SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.SharedCache, true);

            // Rebuilt here because the creator made earlier in the constructor received the
            // still-null static connection.
            _Creator = new SqliteDatabaseCreator(_Connection);

            // Task.Run moves the async work onto the thread pool so that blocking with Wait does
            // not deadlock on a UI synchronization context. Migration runs before table creation,
            // and any failure, including a bad app version, surfaces from Wait wrapped in an
            // AggregateException.
            Task.Run(() => Migrate()).Wait();
            Task.Run(() => CreateTablesIfNeeded()).Wait();
        }

        /// <summary>
        /// Brings the stored schema up to the running app version. Migrators whose AppliesToVersion
        /// is at or above the stored version run in ascending order. Example: stored 1.2 and app
        /// 1.4 with migrators for 1.1, 1.2 and 1.3 runs 1.2 and then 1.3. The stored version is
        /// written only after every migrator has succeeded.
        /// </summary>
        private async Task Migrate()
        {
            // AppVersion may carry a "V " prefix; it is removed so the rest parses as a
            // System.Version, for example "V 2.3.1" becomes "2.3.1".
            string thisAppVersion = Variables.AppVersion.Replace("V ", "");

            Version thisVersion;

            try
            {
                thisVersion = new Version(thisAppVersion);
            }
            catch(Exception ex)
            {
                // The unparseable version text is appended to the message, so the logged error and
                // the exception thrown to the constructor both show which string failed.
                Exception e = new Exception(ex.ToString() + " - Version : " + thisAppVersion);
                _SentryLogger.LogError(e);
                throw new Exception(ex.ToString() + " - Version : " + thisAppVersion);
            }

            DbVersion databaseVersion = await MigratorBase.GetDatabaseVersion(_Connection);

            // The database is already at or beyond this app version, so nothing runs; this also
            // covers a database written by a newer build.
            if (databaseVersion.ParsedVersion >= thisVersion)
                return;

            // The comparison is >=, so a migrator for exactly the stored version runs again.
            var migrators = FindAllMigrators().Where(x => x.AppliesToVersion >= databaseVersion.ParsedVersion).OrderBy(x => x.AppliesToVersion);

            foreach (MigratorBase migrator in migrators)
            {
                // The first migrator that reports false stops the loop before the version row is
                // updated, so on the next launch the same migrators are selected again.
                if (await migrator.Migrate() == false)
                    return;
            }

            // The version is stored without the "V " prefix, in the form the next launch compares
            // against.
            databaseVersion.CurrentVersion = thisAppVersion;

            await _Connection.UpdateAsync(databaseVersion);

            return;
        }

        /// <summary>
        /// Uses reflection over the assembly that declares MigratorBase. Each public, concrete
        /// subclass is created through Activator with the shared connection as its only constructor
        /// argument. A subclass without a matching constructor makes Activator throw, which aborts
        /// Migrate.
        /// </summary>
        private List<MigratorBase> FindAllMigrators()
        {
            var migratorType = typeof(MigratorBase);
            return migratorType.Assembly.ExportedTypes.Where(x => migratorType.IsAssignableFrom(x) && !x.IsInterface && !x.IsAbstract)
                .Select(x => Activator.CreateInstance(x, _Connection)).Cast<MigratorBase>().ToList();
        }

        /// <summary>
        /// Runs after Migrate; the creator adds only the tables that are not there yet.
        /// </summary>
        private async Task CreateTablesIfNeeded()
        {
            await _Creator.Create();
        }

        /// <summary>
        /// Menu items are cleared by dropping and recreating their table rather than deleting row
        /// by row.
        /// </summary>
        public async Task DeleteAllMenuItems()
        {
            await _Creator.RecreateMenuItemTable();
        }

        public Task<List<MenuItem>> GetAllMenuItems()
        {
            return _Connection.Table<MenuItem>().ToListAsync();
        }

        /// <summary>
        /// Plain insert, so a menu item whose primary key already exists makes the insert fail
        /// instead of replacing the row.
        /// </summary>
        public Task<int> Save(MenuItem _menuItem)
        {
            return _Connection.InsertAsync(_menuItem);
        }

        /// <summary>
        /// type picks the kind of topic: topics saved here get type 1, and GetBanks asks for type
        /// 2. A null or whitespace search returns every topic of that type; otherwise both sides
        /// are lower-cased, so "Ladder" matches "Step ladder work".
        /// </summary>
        public async Task<List<Topic>> GetTopics(string searchTerms, int type)
        {
            var query = _Connection.Table<Topic>().Where(x => x.Type == type);

            if (!string.IsNullOrWhiteSpace(searchTerms))
                query = query.Where(x => x.Name.ToLower().Contains(searchTerms.ToLower()));

            var results = await query.ToListAsync();

            // Stored picture paths are turned into full paths before the topics leave this class,
            // so callers never see the stored form.
            results.ForEach(x=> x.PictureFile = _FileManager.ConvertToFullPath(x.PictureFile));

            return results;
        }

        public Task<List<Topic>> GetTopicsForSync()
        {
            // Picks local type 1 topics that were edited (Modified = 1) or never given a server id
            // (negative TopicId), including topics with no edits since creation.
            return _Connection.Table<Topic>().Where(x => x.Type == 1 && (x.Modified == 1 || x.TopicId < 0)).ToListAsync();
        }

        /// <summary>
        /// Returns null when no topic has the id. Otherwise it fills in the full picture path and
        /// attaches all of the topic's section rows.
        /// </summary>
        public async Task<Topic> GetTopic(int topicId)
        {
            var result = await _Connection.Table<Topic>().Where(x => x.TopicId == topicId).FirstOrDefaultAsync();

            if (result == null)
                return null;

            result.PictureFile = _FileManager.ConvertToFullPath(result.PictureFile);

            result.Sections = await _Connection.Table<TopicSection>().Where(x => x.TopicId == topicId).ToListAsync();

            return result;
        }

        public async Task<List<TopicTask>> GetTasks(int topicId)
        {
            // The left joins return one row per task, hazard and control combination. The "del=0"
            // of the joined tables sits in their ON clauses, so tasks that have no hazards left, and
            // hazards that have no controls left, still give a row whose joined columns are NULL.
            const string sqlJoin = @"SELECT topicTasks.taskId, topicTasks.taskName, topicTasks.taskNumber,
                            topicTaskHazards.hazards, topicTaskHazards.taskHazardId, topicTaskHazards.hazardId, topicTaskHazards.hazardRiskLevel, topicTaskHazards.hazardSort, topicTaskHazards.hazardNotes,
                            topicTaskControls.controls, topicTaskControls.taskHazardControlId, topicTaskControls.controlId, topicTaskControls.controlNotes, topicTaskControls.controlSort
                        FROM topicTasks LEFT JOIN topicTaskHazards ON (topicTasks.topicId=topicTaskHazards.topicId AND topicTasks.taskId=topicTaskHazards.taskId AND topicTaskHazards.del=0)
                            LEFT JOIN topicTaskControls ON (topicTaskHazards.topicId=topicTaskControls.topicId AND topicTaskHazards.taskId=topicTaskControls.taskId AND topicTaskHazards.taskHazardId=topicTaskControls.taskHazardId AND topicTaskControls.del=0)
                        WHERE topicTasks.topicId=? AND topicTasks.del = 0
                        ORDER BY topicTasks.taskNumber";

            // The single ? parameter is bound to topicId.
            var results = await _Connection.QueryAsync<TopicTaskQueryResult>(sqlJoin, topicId);

            // Each joined row goes through the explicit conversion defined on
            // TopicTaskQueryResult, so the list has one entry per task, hazard and control row,
            // not one per task.
            var tasks   = results.Select(x=> (TopicTask)x).ToList() ;

            return tasks;
        }

        /// <summary>
        /// Includes tasks flagged as deleted, ordered by their Number.
        /// </summary>
        public async Task<List<TopicTask>> GetTasksForSync(int topicId)
        {
            return await _Connection.Table<TopicTask>().Where(x => x.TopicId == topicId).OrderBy(x => x.Number).ToListAsync();
        }

        /// <summary>
        /// Left outer join of the full PPE catalog with this topic's non-deleted picks. Every
        /// catalog item appears; a picked one carries its notes and TopicReqPPEId, an unpicked one
        /// has IsSelected false and TopicReqPPEId 0, which Save(int, TopicPPE) treats as new. A
        /// catalog item picked by two live rows appears twice.
        /// </summary>
        public async Task<List<TopicPPE>> GetPPE(int topicId)
        {
            var ppes = await _Connection.Table<PPE>().ToListAsync();

            var selected = await _Connection.Table<TopicPPE>().Where(x => x.TopicId == topicId && x.Delete == 0).ToListAsync();

            var grpJoin = ppes.GroupJoin(selected,
                                                                       ppe      => ppe.ReqPPEId,
                                                                       tppe     => tppe.ReqPPEId,
                                                                       (ppe, grp) => new {ppe, grp});

            // DefaultIfEmpty yields one null for a catalog item with no pick, which is what sets
            // IsSelected false and makes the ?? defaults apply.
            var topicPPEs = grpJoin.SelectMany(b => b.grp.DefaultIfEmpty(),
                                       (b, selectable) => new TopicPPE()
                                       {
                                           Description  = b.ppe.Description,
                                           IsSelected   = selectable != null,
                                           ReqPPEId     = b.ppe.ReqPPEId,
                                           Notes        = selectable?.Notes ?? string.Empty,
                                           Sort         = b.ppe.Sort,
                                           TopicId      = topicId,
                                           TopicReqPPEId= selectable?.TopicReqPPEId ?? 0
                                       }).ToList();

            return topicPPEs;
        }

        /// <summary>
        /// Includes rows with Delete = 1 so the sync can send removals.
        /// </summary>
        public Task<List<TopicPPE>> GetPPEForSync(int topicId)
        {
            return _Connection.Table<TopicPPE>().Where(x => x.TopicId == topicId).ToListAsync();
        }

        public Task<List<PPE>> GetPPE()
        {
            return _Connection.Table<PPE>().OrderBy(x => x.Sort).ToListAsync();
        }

        /// <summary>
        /// Same left-join shape as GetPPE(int), over the training catalog. Training.ReqTrainingId
        /// is stored as a string and parsed with int.Parse, so a non-numeric catalog id throws
        /// FormatException and the whole call fails.
        /// </summary>
        public async Task<List<TopicTraining>> GetTrainings(int topicId)
        {
            var trainings = await _Connection.Table<Training>().ToListAsync();

            var selected = await _Connection.Table<TopicTraining>().Where(x => x.TopicId == topicId && x.Delete == 0).ToListAsync();

            var grpJoin = trainings.GroupJoin(selected,
                                                                       train  => int.Parse(train.ReqTrainingId),
                                                                       ttrain => ttrain.ReqTrainingId,
                                                                       (train, grp) => new {train, grp});

            var topicTrains = grpJoin.SelectMany(b => b.grp.DefaultIfEmpty(),
                                       (b, selectable) => new TopicTraining()
                                       {
                                           Description      = b.train.Description,
                                           IsSelected       = selectable != null,
                                           ReqTrainingId    = int.Parse(b.train.ReqTrainingId),
                                           Notes            = selectable?.Notes ?? string.Empty,
                                           Sort             = b.train.Sort,
                                           TopicId          = topicId,
                                           TopicReqTrainingId = selectable?.TopicReqTrainingId ?? 0
                                       }).ToList();

            return topicTrains;
        }

        public async Task<List<TopicTraining>> GetTrainingsForSync(int topicId)
        {
            return await _Connection.Table<TopicTraining>().Where(x => x.TopicId == topicId).ToListAsync();
        }

        public Task<List<Training>> GetTrainings()
        {
            return _Connection.Table<Training>().OrderBy(x => x.Sort).ToListAsync();
        }

        /// <summary>
        /// Only this topic's chemicals that are not flagged deleted.
        /// </summary>
        public Task<List<TopicChemical>> GetChemicals(int topicId)
        {
            return _Connection.Table<TopicChemical>().Where(x => x.TopicId == topicId && x.Delete == 0).ToListAsync();
        }

        public Task<List<TopicChemical>> GetChemicalsForSync(int topicId)
        {
            return _Connection.Table<TopicChemical>().Where(x => x.TopicId == topicId).ToListAsync();
        }


        /// <summary>
        /// Each photo gets its full file path and the name of the task it belongs to. That task is
        /// looked up with one query per photo, and Name is empty when no task of the topic has that
        /// TaskId.
        /// </summary>
        public async Task<List<Photo>> GetPhotos(int topicId)
        {
            var results = await _Connection.Table<Photo>().Where(x => x.TopicId == topicId && x.Delete == 0).ToListAsync();

            foreach (Photo photo in results)
            {
                photo.File = _FileManager.ConvertToFullPath(photo.File);

                var topicTask = await _Connection.Table<TopicTask>().Where(x => x.TopicId == topicId && x.TaskId == photo.TaskId).FirstOrDefaultAsync();

                photo.Name = topicTask?.Name ?? string.Empty;
            }

            return results;
        }

        /// <summary>
        /// Includes photos flagged deleted; only the file path is expanded, and Name is not filled.
        /// </summary>
        public async Task<List<Photo>> GetPhotosForSync(int topicId)
        {
            var results = await _Connection.Table<Photo>().Where(x => x.TopicId == topicId).ToListAsync();

            results.ForEach(x=> x.File = _FileManager.ConvertToFullPath(x.File));

            return results;
        }

        /// <summary>
        /// Returns null when nothing exists at the path; otherwise the whole file is read
        /// synchronously into memory.
        /// </summary>
        public async Task<byte[]> GetPhotoBytes(string filePath)
        {
            if(!File.Exists(filePath))
                return null;

            return File.ReadAllBytes(filePath);
        }

        /// <summary>
        /// Stores a photo taken for a task and returns its new negative PictureId.
        /// </summary>
        public async Task<int> Save(int topicId, int taskId, string description, byte[] photo)
        {
            int newId = 0;
            // The id comes from the connection passed into the transaction, so reading the table
            // minimum and inserting the row happen in the same transaction.
            await _Connection.RunInTransactionAsync(conn =>
            {
                Photo photoModel = new Photo()
                {
                    PictureId   = this.GetNewId<Photo>(conn),
                    TopicId     = topicId,
                    TaskId      = taskId,
                    Description = description
                };

                // The byte overload of ConvertToSavedPath is used without await and its result is
                // stored as the row's file path.
                photoModel.File = _FileManager.ConvertToSavedPath(photo, FileType.Photo);
                conn.InsertOrReplace(photoModel);
                newId = photoModel.PictureId;
            });

            // Runs after the transaction and without the IsSynchronizing check, so saving a photo
            // this way always marks the topic modified.
            await SetTopicModifiedFlag(topicId, 1);

            return newId;
        }

        /// <summary>
        /// Inserts or replaces a topic and its sections. A topic with TopicId 0 is treated as new:
        /// it gets a negative id and fixed defaults (active "A", approved "Y", type 1, all layouts
        /// 0). topic.Sections must not be null. A non-zero bankTopicId then copies that bank
        /// topic's child rows into the new topic. Returns the topic's id.
        /// </summary>
        public async Task<int> Save(Topic topic, int bankTopicId = 0)
        {
            if(topic.TopicId == 0)
            {
                topic.TopicId = await this.GetNewId<Topic>();
                topic.ReportLayout       = 0;
                topic.HeaderLayout       = 0;
                topic.TaskLayout         = 0;
                topic.FooterLayout       = 0;
                topic.Status             = "A";
                topic.Approved           = "Y";
                topic.RequireApprovals   = string.Empty;
                topic.ApprovalLevel      = string.Empty;
                topic.Type               = 1;
            }

            await _Connection.InsertOrReplaceAsync(topic);

            // Sections are saved after the topic row because SaveSections reads topic.TopicId,
            // which may have just been assigned.
            await SaveSections(topic);

            if (bankTopicId != 0)
                await CopyFromBank(bankTopicId, topic.TopicId);

            return topic.TopicId;
        }

        /// <summary>
        /// Makes the stored sections match topic.Sections. Example: stored sections 1, 2 and 3 with
        /// topic.Sections holding 2 and 4 deletes 1 and 3, updates 2 and inserts 4.
        /// </summary>
        private async Task SaveSections(Topic topic)
        {
            var sections = await _Connection.Table<TopicSection>().Where(x => x.TopicId == topic.TopicId).ToListAsync();

            var deleteSections = sections.Where(x => !topic.Sections.Any(y => y.SectionId == x.SectionId)).ToList();

            foreach (var section in deleteSections)
            {
                await _Connection.ExecuteAsync("DELETE FROM topicSections WHERE topicId=? AND sectionId=?", section.TopicId, section.SectionId);
            }

            foreach (var section in topic.Sections)
            {
                // Sections arriving from a new topic still carry the old TopicId of 0, so it is
                // overwritten before the upsert.
                section.TopicId = topic.TopicId;
                await InsertOrUpdate(section);
            }
        }

        /// <summary>
        /// The list overloads below stamp the parent ids on each row and give new rows (id 0) a
        /// fresh negative id before insert-or-replace. GetNewId re-reads the table minimum on each
        /// call, so on an empty table two new rows get -1 and then -2. These overloads do not mark
        /// the topic modified.
        /// </summary>
        public async Task<bool> Save(int topicId, List<TopicTask> tasks)
        {
            foreach (var task in tasks)
            {
                task.TopicId = topicId;

                if(task.TaskId == 0)
                    task.TaskId = await this.GetNewId<TopicTask>();

                await _Connection.InsertOrReplaceAsync(task);
            }

            return true;
        }

        public async Task<bool> Save(int topicId, int taskId, List<TaskHazard> hazards)
        {
            foreach (var hazard in hazards)
            {
                hazard.TopicId = topicId;
                hazard.TaskId  = taskId;

                if(hazard.TaskHazardId == 0)
                    hazard.TaskHazardId = await this.GetNewId<TaskHazard>();

                await _Connection.InsertOrReplaceAsync(hazard);
            }

            return true;
        }

        public async Task<bool> Save(int topicId, int taskId, int taskHazardId, List<TaskHazardControl> controls)
        {
            foreach (var control in controls)
            {
                control.TopicId        = topicId;
                control.TaskId         = taskId;
                control.TaskHazardId   = taskHazardId;

                if(control.TaskHazardControlId == 0)
                    control.TaskHazardControlId = await this.GetNewId<TaskHazardControl>();

                await _Connection.InsertOrReplaceAsync(control);
            }

            return true;
        }

        public async Task<bool> Save(int topicId, List<TopicTraining> trainings)
        {
            foreach (var training in trainings)
            {
                training.TopicId = topicId;

                if(training.TopicReqTrainingId == 0)
                    training.TopicReqTrainingId = await this.GetNewId<TopicTraining>();

                await _Connection.InsertOrReplaceAsync(training);
            }

            return true;
        }

        public async Task<bool> Save(int topicId, List<TopicPPE> ppes)
        {
            foreach (var ppe in ppes)
            {
                ppe.TopicId = topicId;

                if(ppe.TopicReqPPEId == 0)
                    ppe.TopicReqPPEId = await this.GetNewId<TopicPPE>();

                await _Connection.InsertOrReplaceAsync(ppe);
            }

            return true;
        }

        public async Task<bool> Save(int topicId, List<TopicChemical> chemicals)
        {
            foreach (var chemical in chemicals)
            {
                chemical.TopicId = topicId;

                if(chemical.TopicChemicalId == 0)
                    chemical.TopicChemicalId = await this.GetNewId<TopicChemical>();

                await _Connection.InsertOrReplaceAsync(chemical);
            }

            return true;
        }

        public async Task<bool> Save(int topicId, List<TopicUser> users)
        {
            foreach (var tu in users)
            {
                tu.TopicId = topicId;
                // The string overload of ConvertToSavedPath is awaited, unlike the byte overloads
                // used elsewhere.
                tu.SignatureFile = await _FileManager.ConvertToSavedPath(tu.SignatureFile, FileType.Signature);

                await _Connection.InsertOrReplaceAsync(tu);
            }

            return true;
        }

        public async Task<bool> Save(int topicId, List<Photo> photos)
        {
            foreach (var photo in photos)
            {
                photo.TopicId = topicId;

                var filePath = await _FileManager.ConvertToSavedPath(photo.File, FileType.Photo);

                // A photo whose saved path comes back empty is skipped and not written.
                if (filePath == string.Empty)
                    continue;

                photo.File = filePath;

                await _Connection.InsertOrReplaceAsync(photo);
            }

            return true;
        }

        public Task<List<UserGroup>> GetUserGroups()
        {
            return _Connection.Table<UserGroup>().ToListAsync();
        }

        /// <summary>
        /// Lists users for the signing screen, optionally limited to groupIds, with Selected "1"
        /// for users linked to the topic by a non-deleted row and "0" otherwise, sorted by last
        /// then first name.
        /// </summary>
        public async Task<List<JSAUser>> GetUsers(int topicId, int[] groupIds)
        {
            var users     = await _Connection.Table<JSAUser>().ToListAsync();

            // A null or empty groupIds array means no group filter.
            if (groupIds is { Length: > 0 })
            {
                var userGroups = await _Connection.Table<UserGroupCrossReference>().Where(x => Enumerable.Contains(groupIds, x.GroupId)).ToListAsync();

                // Inner join on the cross-reference rows, so a user who is in two of the requested
                // groups comes out twice. UserId is a string on JSAUser and is parsed with
                // int.Parse.
                users = users.Join(userGroups, user => int.Parse(user.UserId), xref => xref.UserId, (user, xref) => user).ToList();
            }

            var topicUsers = await _Connection.Table<TopicUser>().Where(x => x.TopicId == topicId && x.Delete == 0).ToListAsync();

            var topicUserModels = users.GroupJoin(topicUsers, user => int.Parse(user.UserId), tu => tu.UserId, (user, grp) => new { user, grp });

            // SelectMany with DefaultIfEmpty keeps users with no topic link, and selectableUser is
            // null for them.
            var jsaUsers = topicUserModels.SelectMany(b => b.grp.DefaultIfEmpty(),
                                       (b, selectableUser) => new {b, selectableUser}).
                                       OrderBy(b => b.b.user.LastName).ThenBy(b => b.b.user.FirstName).
                                       Select(b => new JSAUser()
                                       {
                                           UserId     = b.b.user.UserId,
                                           Selected   = b.selectableUser == null ? "0" : "1",
                                           FirstName  = b.b.user.FirstName,
                                           LastName   = b.b.user.LastName,
                                           SignatureFile = _FileManager.ConvertToFullPath(b.selectableUser?.SignatureFile)
                                       }).ToList();

            return jsaUsers;
        }

        /// <summary>
        /// Includes removed users (Delete = 1); signature paths are expanded to full paths.
        /// </summary>
        public async Task<List<TopicUser>> GetUsersForSync(int topicId)
        {
            var topicUsers = await _Connection.Table<TopicUser>().Where(x => x.TopicId == topicId).ToListAsync();
            topicUsers.ForEach(x=> x.SignatureFile = _FileManager.ConvertToFullPath(x.SignatureFile));
            return topicUsers;
        }

        /// <summary>
        /// Applies the Selected flags from the signing screen. Unticking a linked user sets Delete
        /// = 1, ticking an unknown user inserts a new link with Modified = 1 and no signature, and
        /// ticking a removed user sets Delete back to 0. Any other combination leaves the row
        /// alone. The topic is marked modified even while synchronizing.
        /// </summary>
        public async Task<bool> Save(List<JSAUser> topicUsers, int topicId)
        {
            foreach (var tu in topicUsers)
            {
                int userIdInt = int.Parse(tu.UserId);
                var topicUser = await _Connection.Table<TopicUser>().Where(x => x.UserId == userIdInt && x.TopicId == topicId).FirstOrDefaultAsync();

                if (tu.Selected == "0" && topicUser != null && topicUser.Delete == 0)
                {
                    topicUser.Delete = 1;
                    await InsertOrUpdate(topicUser);
                }
                else if (tu.Selected == "1" && topicUser == null)
                {
                    topicUser = new TopicUser()
                    {
                        UserId        = int.Parse(tu.UserId),
                        TopicId       = topicId,
                        Delete        = 0,
                        Modified      = 1,
                        SignatureFile = string.Empty
                    };

                    await InsertOrUpdate(topicUser);
                }
                else if (tu.Selected == "1" && topicUser.Delete == 1)
                {
                    topicUser.Delete = 0;
                    await InsertOrUpdate(topicUser);
                }
            }

            await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// Inner join, so only users with a non-deleted link to the topic come back. All user
        /// fields are copied, and SignatureFile comes from the link row as a full path.
        /// </summary>
        public async Task<List<JSAUser>> GetTopicUsers(int topicId)
        {
            var users     = await _Connection.Table<JSAUser>().ToListAsync();
            var topicUsers = await _Connection.Table<TopicUser>().Where(x => x.TopicId == topicId && x.Delete == 0).ToListAsync();

            return users.Join(topicUsers, user => int.Parse(user.UserId), tu => tu.UserId, (user, tu) => new JSAUser()
            {
                DocumentTitle    = user.DocumentTitle,
                AllowUserDelete  = user.AllowUserDelete,
                AccountId        = user.AccountId,
                AllowAddControls = user.AllowAddControls,
                AllowAddHazards  = user.AllowAddHazards,
                ApprovalLevel    = user.ApprovalLevel,
                JSAUserId        = user.JSAUserId,
                RequireApprovals = user.RequireApprovals,
                Email            = user.Email,
                FirstName        = user.FirstName,
                SignatureFile    = _FileManager.ConvertToFullPath(tu.SignatureFile),
                Selected         = user.Selected,
                LastName         = user.LastName,
                Password         = user.Password,
                TabletUUID       = user.TabletUUID,
                UserGroups       = user.UserGroups,
                UserId           = user.UserId,
                Username         = user.Username,
                UUID             = user.UUID,
            }).ToList();
        }

        /// <summary>
        /// Returns false when the user is not linked to the topic. The signature bytes are saved as
        /// a file and its path is stored on the link row with Modified = 1.
        /// </summary>
        public async Task<bool> SaveSignature(int topicId, string userId, byte[] signature)
        {
            int userIdInt = int.Parse(userId);
            var topicUser = await _Connection.Table<TopicUser>().Where(x => x.TopicId == topicId && x.UserId == userIdInt).FirstOrDefaultAsync();

            if (topicUser == null)
                return false;

            topicUser.SignatureFile = _FileManager.ConvertToSavedPath(signature, FileType.Signature);
            topicUser.Modified = 1;

            await InsertOrUpdate(topicUser);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// Removes the signature file if it exists, then clears the path and sets Modified = 1.
        /// Returns false when there is no link row or when the row update throws.
        /// </summary>
        public async Task<bool> DeleteSignature(int topicId, string userId)
        {
            int userIdInt = int.Parse(userId);
            var topicUser = await _Connection.Table<TopicUser>().Where(x => x.TopicId == topicId && x.UserId == userIdInt).FirstOrDefaultAsync();

            if (topicUser == null)
                return false;

            if (!string.IsNullOrWhiteSpace(topicUser.SignatureFile) && File.Exists(topicUser.SignatureFile))
                File.Delete(topicUser.SignatureFile);

            topicUser.SignatureFile = string.Empty;
            topicUser.Modified      = 1;

            try
            {
                await InsertOrUpdate(topicUser);
            }
            catch (Exception)
            {
                return false;
            }

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// A non-zero TopicReqPPEId updates that row. A zero id inserts a new row with an id one
        /// below the table-wide minimum, never above -2. Example: smallest id -7 gives -8, while an
        /// empty table or one with only positive ids gives -2.
        /// </summary>
        public async Task<bool> Save(int topicId, TopicPPE ppe)
        {
            if (ppe.TopicReqPPEId != 0)
            {
                await _Connection.UpdateAsync(ppe);

                if (!IsSynchronizing)
                    await SetTopicModifiedFlag(topicId, 1);

                return true;
            }

            var minId = (await _Connection.Table<TopicPPE>().OrderBy(x => x.TopicReqPPEId).FirstOrDefaultAsync())?.TopicReqPPEId;

            if (!minId.HasValue || minId.Value >= 0)
                minId = -1;

            ppe.TopicReqPPEId = (int)minId - 1;

            await _Connection.InsertAsync(ppe);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// A negative id is a row made on the device and is deleted outright without touching the
        /// topic's modified flag. Other rows are kept with Delete = 1 so the ForSync queries still
        /// return them.
        /// </summary>
        public async Task<bool> Delete(int topicId, TopicPPE ppe)
        {
            if (ppe.TopicReqPPEId < 0)
            {
                await _Connection.DeleteAsync(ppe);
            }
            else
            {
                ppe.Delete = 1;

                await _Connection.UpdateAsync(ppe);

                if (!IsSynchronizing)
                    await SetTopicModifiedFlag(topicId, 1);
            }

            return true;
        }

        /// <summary>
        /// Same update-or-insert rule and negative id scheme as Save(int, TopicPPE).
        /// </summary>
        public async Task<bool> Save(int topicId, TopicTraining training)
        {
            if (training.TopicReqTrainingId != 0)
            {
                await _Connection.UpdateAsync(training);

                if (!IsSynchronizing)
                    await SetTopicModifiedFlag(topicId, 1);

                return true;
            }

            var minId = (await _Connection.Table<TopicTraining>().OrderBy(x => x.TopicReqTrainingId).FirstOrDefaultAsync())?.TopicReqTrainingId;

            if (!minId.HasValue || minId.Value >= 0)
                minId = -1;

            training.TopicReqTrainingId = (int)minId - 1;

            await _Connection.InsertAsync(training);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// Training links are always soft-deleted, even when their id is negative.
        /// </summary>
        public async Task<bool> Delete(int topicId, TopicTraining training)
        {
            training.Delete = 1;

            await _Connection.UpdateAsync(training);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// Returns every Chemical catalog row; neither argument narrows the query.
        /// </summary>
        public Task<List<Chemical>> GetChemicals(int topicId, string searchTerm)
        {
            return _Connection.Table<Chemical>().ToListAsync();
        }

        /// <summary>
        /// Same update-or-insert rule and negative id scheme as Save(int, TopicPPE), keyed on
        /// TopicChemicalId.
        /// </summary>
        public async Task<bool> Save(int topicId, TopicChemical chemical)
        {
            if (chemical.TopicChemicalId != 0)
            {
                await _Connection.UpdateAsync(chemical);

                if (!IsSynchronizing)
                    await SetTopicModifiedFlag(topicId, 1);

                return true;
            }

            var minId = (await _Connection.Table<TopicChemical>().OrderBy(x => x.TopicChemicalId).FirstOrDefaultAsync())?.TopicChemicalId;

            if (!minId.HasValue || minId.Value >= 0)
                minId = -1;

            chemical.TopicChemicalId = (int)minId - 1;

            await _Connection.InsertAsync(chemical);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// A negative id is removed outright and returns early, so the topic's modified flag is not
        /// set. Other rows are flagged with Delete = 1.
        /// </summary>
        public async Task<bool> Delete(int topicId, TopicChemical chemical)
        {
            if (chemical.TopicChemicalId < 0)
            {
                await _Connection.DeleteAsync(chemical);

                return true;
            }

            chemical.Delete = 1;

            await _Connection.UpdateAsync(chemical);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// The bytes are written to a new file first and photo.File is replaced with its path, so
        /// both the update and the insert store the new file. New rows get the minimum-minus-one id
        /// described for Save(int, TopicPPE).
        /// </summary>
        public async Task<bool> Save(int topicId, Photo photo, byte[] photoBytes)
        {
            photo.File = _FileManager.ConvertToSavedPath(photoBytes, FileType.Photo);

            if (photo.PictureId != 0)
            {
                await _Connection.UpdateAsync(photo);

                if (!IsSynchronizing)
                    await SetTopicModifiedFlag(topicId, 1);

                return true;
            }

            var minId = (await _Connection.Table<Photo>().OrderBy(x => x.PictureId).FirstOrDefaultAsync())?.PictureId;

            if (!minId.HasValue || minId.Value >= 0)
                minId = -1;

            photo.PictureId = (int)minId - 1;

            await _Connection.InsertAsync(photo);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// The stored file path is resolved and the file is removed before the row is handled, for
        /// both device-made and synced photos.
        /// </summary>
        public async Task<bool> Delete(int topicId, Photo photo)
        {
            photo.File = await _FileManager.ConvertToSavedPath(photo.File, FileType.Photo);
            _FileManager.Delete(photo.File);

            if (photo.PictureId < 0)
            {
                await _Connection.DeleteAsync(photo);
            }
            else
            {
                photo.Delete = 1;

                await _Connection.UpdateAsync(photo);

                if (!IsSynchronizing)
                    await SetTopicModifiedFlag(topicId, 1);
            }


            return true;
        }

        /// <summary>
        /// Upserts a task and returns its TaskId. A zero TaskId gets a fresh negative id, and a
        /// zero Number is placed after the highest Number in the topic, counting deleted tasks.
        /// Example: Numbers 1, 2 and 5 give 6; a topic with no tasks gives 1.
        /// </summary>
        public async Task<int> Save(int topicId, TopicTask task)
        {
            if (task.TaskId == 0)
                task.TaskId = await this.GetNewId<TopicTask>();

            if (task.Number == 0)
            {
                var maxNumber = (await _Connection.Table<TopicTask>()
                    .Where(x => x.TopicId == topicId)
                    .OrderByDescending(x => x.Number)
                    .FirstOrDefaultAsync())?.Number ?? 0;
                    
                task.Number = maxNumber + 1;
            }

            task.TopicId = topicId;

            await _Connection.InsertOrReplaceAsync(task);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return task.TaskId;
        }

        /// <summary>
        /// A negative TaskId is deleted by primary key and returns early without marking the topic.
        /// Otherwise the task is flagged with Delete = 1 and kept for sync.
        /// </summary>
        public async Task<bool> Delete(int topicId, TopicTask task)
        {
            if (task.TaskId < 0)
            {
                await _Connection.DeleteAsync<TopicTask>(task.TaskId);

                return true;
            }

            task.Delete = 1;

            await _Connection.UpdateAsync(task);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// Moves a task to newNumber by swapping Numbers with the task that holds it. Example:
        /// moving task A from 2 to 4 while task B holds 4 gives B 2 and A 4. If no task holds
        /// newNumber only A changes. Returns false when the task is not in the topic.
        /// </summary>
        public async Task<bool> UpdateTaskNumber(int topicId, int taskId, int newNumber)
        {
            var taskToMove = await _Connection.Table<TopicTask>()
                .Where(x => x.TopicId == topicId && x.TaskId == taskId)
                .FirstOrDefaultAsync();
                
            var taskToSwap = await _Connection.Table<TopicTask>()
                .Where(x => x.TopicId == topicId && x.Number == newNumber)
                .FirstOrDefaultAsync();
                
            if (taskToMove == null)
                return false;

            int oldNumber = taskToMove.Number;
            
            if (taskToSwap != null)
            {
                // The other task is written first, so both rows have their new Numbers before the
                // topic is marked modified.
                taskToSwap.Number = oldNumber;
                await _Connection.UpdateAsync(taskToSwap);
            }
            
            taskToMove.Number = newNumber;
            await _Connection.UpdateAsync(taskToMove);
            
            await SetTopicModifiedFlag(topicId, 1);
            
            return true;
        }

        /// <summary>
        /// Left join of the whole hazard catalog with this task's non-deleted hazards. Every
        /// catalog hazard appears; unpicked ones have IsSelected false and TaskHazardId 0, so
        /// Save(int, TaskHazard) gives them a new id when they are ticked.
        /// </summary>
        public async Task<List<TaskHazard>> GetTaskHazards(int topicId, int taskId)
        {
            var hazards = await GetHazards();

            var thHazards = await _Connection.Table<TaskHazard>().Where(x => x.TopicId == topicId && x.TaskId == taskId && x.Delete == 0).ToListAsync();

            // TaskHazard.HazardId is a string and is parsed with int.Parse to match the catalog's
            // integer HazardId; a non-numeric value throws.
            var hazardJoin = hazards.GroupJoin(thHazards,
                                                                       hazard      => hazard.HazardId,
                                                                       taskHazard  => int.Parse(taskHazard.HazardId),
                                                                       (hazard, hthJoin) => new {hazard, hthJoin});

            var taskHazards = hazardJoin.SelectMany(b => b.hthJoin.DefaultIfEmpty(),
                                       (b, subHazard) => new TaskHazard()
                                       {
                                           TopicId      = topicId,
                                           TaskId       = taskId,
                                           TaskHazardId = subHazard?.TaskHazardId ?? 0,
                                           HazardId     = b.hazard.HazardId.ToString(),
                                           Name         = b.hazard.Name,
                                           RiskLevel    = subHazard?.RiskLevel ?? 0,
                                           Sort         = subHazard?.Sort ?? 0,
                                           Notes        = subHazard?.Notes ?? string.Empty,
                                           IsSelected   = subHazard != null,
                                           Description  = b.hazard.Description,
                                           Delete       = 0,
                                       }).ToList();

            return taskHazards;
        }

        /// <summary>
        /// Includes hazards with Delete = 1.
        /// </summary>
        public Task<List<TaskHazard>> GetTaskHazardsForSync(int topicId, int taskId)
        {
            return _Connection.Table<TaskHazard>().Where(x => x.TopicId == topicId && x.TaskId == taskId).ToListAsync();
        }

        public Task<List<Hazard>> GetHazards()
        {
            return _Connection.Table<Hazard>().ToListAsync();
        }

        public Task<int> SaveNewHazard(string hazard)
        {
            return Task.FromResult(1);
        }

        /// <summary>
        /// Upserts one task hazard and returns its id, assigning a negative id when it is 0.
        /// </summary>
        public async Task<int> Save(int topicId, TaskHazard hazard)
        {
            if (hazard.TaskHazardId == 0)
                hazard.TaskHazardId = await this.GetNewId<TaskHazard>();

            await _Connection.InsertOrReplaceAsync(hazard);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return hazard.TaskHazardId;
        }

        /// <summary>
        /// A negative id is deleted by primary key. Other hazards are written back with Delete = 1
        /// through insert-or-replace, so the rest of the passed object's fields are stored as well.
        /// </summary>
        public async Task<bool> Delete(int topicId, TaskHazard hazard)
        {
            if (hazard.TaskHazardId < 0)
            {
                await _Connection.DeleteAsync<TaskHazard>(hazard.TaskHazardId);
                return true;
            }

            hazard.Delete = 1;

            await _Connection.InsertOrReplaceAsync(hazard);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// Left join of the control catalog with the non-deleted controls of one task hazard,
        /// matched on topic, task and taskHazardId. Unpicked controls have TaskHazardControlId 0
        /// and IsSelected false.
        /// </summary>
        public async Task<List<TaskHazardControl>> GetTaskHazardControls(int topicId, int taskId, int hazardId, int taskHazardId)
        {
            var controls = await GetControls();

            var thControls = await _Connection.Table<TaskHazardControl>().Where(x => x.TopicId == topicId && x.TaskId == taskId && x.TaskHazardId == taskHazardId && x.Delete == 0).ToListAsync();

            var controlJoin = controls.GroupJoin(thControls,
                                                                          control      => control.ControlId,
                                                                          hazardControl => hazardControl.ControlId,
                                                                          (control, chcJoin) => new {control, chcJoin});

            var taskHazardControls = controlJoin.SelectMany(b => b.chcJoin.DefaultIfEmpty(),
                                       (b, subControl) => new TaskHazardControl()
                                       {
                                           TopicId            = topicId,
                                           TaskId             = taskId,
                                           TaskHazardId       = taskHazardId,
                                           TaskHazardControlId= subControl?.TaskHazardControlId ?? 0,
                                           Name               = b.control.Name,
                                           ControlId          = b.control.ControlId,
                                           Sort               = subControl?.Sort ?? 0,
                                           IsSelected         = subControl != null,
                                           Delete             = subControl?.Delete ?? 0,
                                           Notes              = subControl?.Notes ?? string.Empty
                                       }).ToList();

            return taskHazardControls;
        }

        /// <summary>
        /// Includes controls with Delete = 1.
        /// </summary>
        public Task<List<TaskHazardControl>> GetTaskHazardControlsForSync(int topicId, int taskId, int taskHazardId)
        {
            return _Connection.Table<TaskHazardControl>().Where(x => x.TopicId == topicId && x.TaskId == taskId && x.TaskHazardId == taskHazardId).ToListAsync();
        }

        public Task<List<Control>> GetControls()
        {
            return _Connection.Table<Control>().ToListAsync();
        }

        public Task<int> SaveNewControl(string control)
        {
            return Task.FromResult(1);
        }

        /// <summary>
        /// A zero TaskHazardControlId gets a fresh negative id before insert-or-replace.
        /// </summary>
        public async Task<bool> Save(int topicId, TaskHazardControl control)
        {
            if (control.TaskHazardControlId == 0)
                control.TaskHazardControlId = await this.GetNewId<TaskHazardControl>();

            await _Connection.InsertOrReplaceAsync(control);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        /// <summary>
        /// Same delete rule as Delete(int, TaskHazard): negative ids are removed, others are stored
        /// with Delete = 1.
        /// </summary>
        public async Task<bool> Delete(int topicId, TaskHazardControl control)
        {
            if (control.TaskHazardControlId < 0)
            {
                await _Connection.DeleteAsync<TaskHazardControl>(control.TaskHazardControlId);
                return true;
            }

            control.Delete = 1;

            await _Connection.InsertOrReplaceAsync(control);

            if (!IsSynchronizing)
                await SetTopicModifiedFlag(topicId, 1);

            return true;
        }

        public Task<List<BankGroup>> GetBankGroups()
        {
            // Returns a new empty list on every call.
            return Task.FromResult(new List<BankGroup>());
        }

        /// <summary>
        /// Banks are topics of type 2, searched the same way as ordinary topics.
        /// </summary>
        public Task<List<Topic>> GetBanks(string searchTerms, string groupId)
        {
            return GetTopics(searchTerms, 2);
        }

        /// <summary>
        /// Removes a topic and all of its child rows, plus its picture, photo and signature files.
        /// </summary>
        public async Task<bool> Delete(int topicId)
        {
            var topic = await _Connection.Table<Topic>().FirstOrDefaultAsync(x => x.TopicId == topicId);

            // The picture file is deleted only when the topic row exists; the row deletes below
            // run either way.
            if(topic != null)
                _FileManager.Delete(topic.PictureFile);

            await _Connection.ExecuteAsync("DELETE FROM topics WHERE topicId = ?", topicId);
            await _Connection.ExecuteAsync("DELETE FROM topicSections WHERE topicId = ?", topicId);
            await _Connection.ExecuteAsync("DELETE FROM topicTasks WHERE topicId = ?", topicId);
            await _Connection.ExecuteAsync("DELETE FROM topicTaskHazards WHERE topicId = ?", topicId);
            await _Connection.ExecuteAsync("DELETE FROM topicTaskControls WHERE topicId = ?", topicId);
            await _Connection.ExecuteAsync("DELETE FROM topicTraining WHERE topicId = ?", topicId);
            await _Connection.ExecuteAsync("DELETE FROM topicPPE WHERE topicId = ?", topicId);
            await _Connection.ExecuteAsync("DELETE FROM topicChemical WHERE topicId = ?", topicId);

            // Photo paths are read before the topicPhotos rows are deleted, since the paths are
            // gone once those rows are.
            var photos =  await _Connection.Table<Photo>().Where(x => x.TopicId == topicId).ToListAsync();
            foreach (var photo in photos)
            {
                _FileManager.Delete(photo.File);
            }

            await _Connection.ExecuteAsync("DELETE FROM topicPhotos WHERE topicId = ?", topicId);

            // Signature paths are read before the topicUsers rows are deleted, for the same
            // reason.
            var topicUsers =  await _Connection.Table<TopicUser>().Where(x => x.TopicId == topicId).ToListAsync();

            foreach (var topicUser in topicUsers)
            {
                _FileManager.Delete(topicUser.SignatureFile);
            }

            await _Connection.ExecuteAsync("DELETE FROM topicUsers WHERE topicId = ?", topicId);

            return true;
        }

        public Task<bool> Clone(int topicId)
        {
            return Task.FromResult(false);
        }

        /// <summary>
        /// The catalog and user list overloads below store each item with insert-or-replace on its
        /// primary key, so items are added or overwritten but never removed.
        /// </summary>
        public async Task<bool> Save(List<Hazard> hazards)
        {
            foreach (var hazard in hazards)
            {
                await _Connection.InsertOrReplaceAsync(hazard);
            }

            return true;
        }

        public async Task<bool> Save(List<Control> controls)
        {
            foreach (var control in controls)
            {
                await _Connection.InsertOrReplaceAsync(control);
            }

            return true;
        }

        public async Task<bool> Save(List<PPE> ppe)
        {
            foreach (var item in ppe)
            {
                await _Connection.InsertOrReplaceAsync(item);
            }

            return true;
        }

        public async Task<bool> Save(List<Training> trainings)
        {
            foreach (var training in trainings)
            {
                await _Connection.InsertOrReplaceAsync(training);
            }

            return true;
        }

        public async Task<bool> Save(List<Chemical> chemicals)
        {
            foreach (var chemical in chemicals)
            {
                await _Connection.InsertOrReplaceAsync(chemical);
            }

            return true;
        }

        public async Task<bool> Save(List<UserGroup> userGroups)
        {
            foreach (var userGroup in userGroups)
            {
                await _Connection.InsertOrReplaceAsync(userGroup);
            }

            return true;
        }

        public async Task<bool> Save(List<JSAUser> users)
        {
            foreach (var user in users)
            {
                await _Connection.InsertOrReplaceAsync(user);
            }

            return true;
        }

        public async Task<bool> Save(List<UserGroupCrossReference> crossReferences)
        {
            foreach (var xref in crossReferences)
            {
                await _Connection.InsertOrReplaceAsync(xref);
            }

            return true;
        }

        /// <summary>
        /// Drops and recreates every topic table, then lets the file manager delete all stored
        /// files. Hazard, control, PPE, training, chemical and user catalogs are not touched.
        /// </summary>
        public async Task<bool> DeleteAllJSAs()
        {
            await _Creator.RecreateTopicTable();
            await _Creator.RecreateTopicSectionsTable();
            await _Creator.RecreateTaskHazardControlsTable();
            await _Creator.RecreateTaskHazardsTable();
            await _Creator.RecreateTopicTasksTable();
            await _Creator.RecreateTopicTrainingTable();
            await _Creator.RecreateTopicPPETable();
            await _Creator.RecreateTopicChemicalTable();
            await _Creator.RecreateTopicPhotosTable();
            await _Creator.RecreateTopicUsersTable();

            _FileManager.DeleteAll();

            return true;
        }

        /// <summary>
        /// Moves a topic and every child row from oldId to newId. The updates share one
        /// transaction, so either all tables switch or none do.
        /// </summary>
        public async Task<bool> UpdateTopicId(int oldId, int newId)
        {
            await _Connection.RunInTransactionAsync(conn =>
            {
                conn.Execute("UPDATE topics SET topicId = ? WHERE topicId = ?", newId, oldId);
                conn.Execute("UPDATE topicSections SET topicId = ? WHERE topicId = ?", newId, oldId);
                conn.Execute("UPDATE topicTasks SET topicId = ? WHERE topicId = ?", newId, oldId);
                conn.Execute("UPDATE topicTaskHazards SET topicId = ? WHERE topicId = ?", newId, oldId);
                conn.Execute("UPDATE topicTaskControls SET topicId = ? WHERE topicId = ?", newId, oldId);
                conn.Execute("UPDATE topicTraining SET topicId = ? WHERE topicId = ?", newId, oldId);
                conn.Execute("UPDATE topicPPE SET topicId = ? WHERE topicId = ?", newId, oldId);
                conn.Execute("UPDATE topicChemical SET topicId = ? WHERE topicId = ?", newId, oldId);
                conn.Execute("UPDATE topicPhotos SET topicId = ? WHERE topicId = ?", newId, oldId);
                conn.Execute("UPDATE topicUsers SET topicId = ? WHERE topicId = ?", newId, oldId);
            });

            return true;
        }

        /// <summary>
        /// A raw update, so a topicId with no row changes nothing and raises no error.
        /// </summary>
        private Task SetTopicModifiedFlag(int topicId, int modified)
        {
            return _Connection.ExecuteAsync("UPDATE topics SET modified=? WHERE topicId=?", modified, topicId);
        }

        /// <summary>
        /// Sections are matched on the pair topicId and sectionId, and only forcePageBreak is
        /// changed on an existing row.
        /// </summary>
        private async Task InsertOrUpdate(TopicSection section)
        {
            var topicSection = await _Connection.Table<TopicSection>().Where(x => x.TopicId == section.TopicId && x.SectionId == section.SectionId).FirstOrDefaultAsync();

            if (topicSection != null)
                await _Connection.ExecuteAsync("UPDATE topicSections SET forcePageBreak=? WHERE topicId=? AND sectionId=?", section.ForcePageBreak, section.TopicId, section.SectionId);
            else
                await _Connection.ExecuteAsync("INSERT INTO topicSections (topicId, sectionId, forcePageBreak) VALUES (?, ?, ?)", section.TopicId, section.SectionId, section.ForcePageBreak);
        }

        /// <summary>
        /// Links are matched on topicId and user id (column u). An existing row gets del, the
        /// signature path (column s) and modified from the passed object.
        /// </summary>
        private async Task InsertOrUpdate(TopicUser user)
        {
            var topicUser = await _Connection.Table<TopicUser>().Where(x => x.TopicId == user.TopicId && x.UserId == user.UserId).FirstOrDefaultAsync();

            if (topicUser != null)
                await _Connection.ExecuteAsync("UPDATE topicUsers SET del=?, s=?, modified=? WHERE topicId=? AND u=?", user.Delete, user.SignatureFile, user.Modified, user.TopicId, user.UserId);
            else
                await _Connection.ExecuteAsync("INSERT INTO topicUsers (topicId, u, del, s, modified) VALUES (?, ?, ?, ?, ?)", user.TopicId, user.UserId, user.Delete, user.SignatureFile, user.Modified);
        }

        /// <summary>
        /// New local id as one less than the table's smallest primary key, read from the table
        /// mapping. A result of 0 or more, which includes an empty table, becomes -1. Example: ids
        /// 5, -3 and 12 give -4, and ids 1 and 7 give -1.
        /// </summary>
        private async Task<int> GetNewId<T>() where T : new()
        {
            var mapping   = await _Connection.GetMappingAsync<T>();
            var sql       = "SELECT MIN(" + mapping.PK.Name + ") - 1 FROM " +mapping.TableName;
            var minId     = await _Connection.ExecuteScalarAsync<int>(sql);

            if (minId >= 0)
                minId = -1;

            return minId;
        }

        /// <summary>
        /// Same rule as GetNewId&lt;T&gt;(), run on a synchronous connection so it can be used
        /// inside RunInTransactionAsync.
        /// </summary>
        private int GetNewId<T>(SQLiteConnection transaction) where T : new()
        {
            var mapping   = transaction.GetMapping<T>();
            var sql       = "SELECT MIN(" + mapping.PK.Name + ") - 1 FROM " +mapping.TableName;
            var minId     = transaction.ExecuteScalar<int>(sql);

            if (minId >= 0)
                minId = -1;

            return minId;
        }

        /// <summary>
        /// Tasks are copied first, with their hazards and controls nested under each new task, then
        /// PPE, training, chemicals and photos. Every bank row is copied whatever its Delete flag,
        /// and each copy gets Delete = 0 and a new negative id. The bank's own rows are only read,
        /// never changed.
        /// </summary>
        private async Task CopyFromBank(int bankTopicId, int topicId)
        {
            await CopyTasks(bankTopicId, topicId);
            await CopyPPE(bankTopicId, topicId);
            await CopyTraining(bankTopicId, topicId);
            await CopyChemicals(bankTopicId, topicId);
            await CopyPhotos(bankTopicId, topicId);
        }

        /// <summary>
        /// The minimum is read once and decremented before each insert, so the first copy on a
        /// table whose ids are all positive gets -2. Each photo's file is copied through the file
        /// manager, and the copy's path is stored.
        /// </summary>
        private async Task CopyPhotos(int bankTopicId, int topicId)
        {
            var minId =(await _Connection.Table<Photo>().OrderBy(x => x.PictureId).FirstOrDefaultAsync())?.PictureId;

            if (!minId.HasValue || minId.Value >= 0)
                minId = -1;

            var photos =  await _Connection.Table<Photo>().Where(x => x.TopicId == bankTopicId).ToListAsync();

            foreach (var photo in photos)
            {
                // minId is decremented before use, so copies go below the existing minimum and
                // never reuse an id.
                minId--;

                photo.TopicId   = topicId;
                photo.PictureId = minId.Value;
                photo.Delete    = 0;
                photo.File      = _FileManager.Copy(photo.File);

                await _Connection.InsertAsync(photo);
            }
        }

        /// <summary>
        /// Same id scheme as CopyPhotos, for the bank topic's chemical rows.
        /// </summary>
        private async Task CopyChemicals(int bankTopicId, int topicId)
        {
            var minId =(await _Connection.Table<TopicChemical>().OrderBy(x => x.TopicChemicalId).FirstOrDefaultAsync())?.TopicChemicalId;

            if (!minId.HasValue || minId.Value >= 0)
                minId = -1;

            var chemicals =  await _Connection.Table<TopicChemical>().Where(x => x.TopicId == bankTopicId).ToListAsync();

            foreach (var chemical in chemicals)
            {
                minId--;

                chemical.TopicId = topicId;
                chemical.TopicChemicalId = minId.Value;
                chemical.Delete = 0;

                await _Connection.InsertAsync(chemical);
            }
        }

        /// <summary>
        /// Same id scheme as CopyPhotos, for the bank topic's training rows.
        /// </summary>
        private async Task CopyTraining(int bankTopicId, int topicId)
        {
            var minId =(await _Connection.Table<TopicTraining>().OrderBy(x => x.TopicReqTrainingId).FirstOrDefaultAsync())?.TopicReqTrainingId;

            if (!minId.HasValue || minId.Value >= 0)
                minId = -1;

            var trainings =  await _Connection.Table<TopicTraining>().Where(x => x.TopicId == bankTopicId).ToListAsync();

            foreach (var training in trainings)
            {
                minId--;

                training.TopicId = topicId;
                training.TopicReqTrainingId = minId.Value;
                training.Delete = 0;

                await _Connection.InsertAsync(training);
            }
        }

        /// <summary>
        /// Copies the bank tasks one by one, inserting each under a new negative id before copying
        /// its hazards into it.
        /// </summary>
        private async Task CopyTasks(int bankTopicId, int topicId)
        {
            var minId =(await _Connection.Table<TopicTask>().OrderBy(x => x.TaskId).FirstOrDefaultAsync())?.TaskId;

            if (!minId.HasValue || minId.Value >= 0)
                minId = -1;

            var topicTasks =  await _Connection.Table<TopicTask>().Where(x => x.TopicId == bankTopicId).ToListAsync();

            foreach (var task in topicTasks)
            {
                // The bank's TaskId is kept before it is overwritten, because the task's hazards
                // are looked up under the bank ids.
                var bankTaskId = task.TaskId;

                minId--;

                task.TopicId = topicId;
                task.TaskId  = minId.Value;
                task.Delete  = 0;

                await _Connection.InsertAsync(task);

                await CopyTaskHazards(bankTopicId, bankTaskId, topicId, task.TaskId);
            }
        }

        /// <summary>
        /// Called once per copied task. The minimum is read again on each call, so ids used by
        /// hazards copied for earlier tasks are already below it and are not reused.
        /// </summary>
        private async Task CopyTaskHazards(int bankTopicId, int bankTaskId, int topicId, int taskId)
        {
            var minId =(await _Connection.Table<TaskHazard>().OrderBy(x => x.TaskHazardId).FirstOrDefaultAsync())?.TaskHazardId;

            if (!minId.HasValue || minId.Value >= 0)
                minId = -1;

            var taskHazards = await _Connection.Table<TaskHazard>().Where(x => x.TopicId == bankTopicId && x.TaskId == bankTaskId).ToListAsync();

            foreach (var hazard in taskHazards)
            {
                // The bank's TaskHazardId is kept so the hazard's controls can be found before the
                // id is replaced.
                var bankTaskHazardId = hazard.TaskHazardId;

                minId--;

                hazard.TopicId      = topicId;
                hazard.TaskId       = taskId;
                hazard.TaskHazardId = minId.Value;
                hazard.Delete       = 0;

                await _Connection.InsertAsync(hazard);

                await CopyTaskHazardControls(bankTopicId, bankTaskId, bankTaskHazardId, topicId, taskId, hazard.TaskHazardId);
            }
        }

        /// <summary>
        /// Copies the controls of one bank task hazard onto the new hazard, re-reading the table
        /// minimum on each call like CopyTaskHazards.
        /// </summary>
        private async Task CopyTaskHazardControls(int bankTopicId, int bankTaskId, int bankTaskHazardId, int topicId, int taskId, int taskHazardId)
        {
            var minId =(await _Connection.Table<TaskHazardControl>().OrderBy(x => x.TaskHazardControlId).FirstOrDefaultAsync())?.TaskHazardControlId;

            if (!minId.HasValue || minId.Value >= 0)
                minId = -1;

            var taskControls = await _Connection.Table<TaskHazardControl>().Where(x => x.TopicId == bankTopicId && x.TaskId == bankTaskId && x.TaskHazardId == bankTaskHazardId).ToListAsync();

            foreach (var control in taskControls)
            {
                minId--;

                control.TopicId            = topicId;
                control.TaskId             = taskId;
                control.TaskHazardId       = taskHazardId;
                control.TaskHazardControlId= minId.Value;
                control.Delete             = 0;

                await _Connection.InsertAsync(control);
            }
        }

        /// <summary>
        /// Same id scheme as CopyPhotos, for the bank topic's PPE rows.
        /// </summary>
        private async Task CopyPPE(int bankTopicId, int topicId)
        {
            var minId =(await _Connection.Table<TopicPPE>().OrderBy(x => x.TopicReqPPEId).FirstOrDefaultAsync())?.TopicReqPPEId;

            if (!minId.HasValue || minId.Value >= 0)
                minId = -1;

            var topicPPEs = await _Connection.Table<TopicPPE>().Where(x => x.TopicId == bankTopicId).ToListAsync();

            foreach (var ppe in topicPPEs)
            {
                minId--;

                ppe.TopicId      = topicId;
                ppe.TopicReqPPEId = minId.Value;
                ppe.Delete       = 0;

                await _Connection.InsertAsync(ppe);
            }
        }
    }
}
