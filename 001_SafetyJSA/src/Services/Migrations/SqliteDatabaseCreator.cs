/*
 * Creates and resets the app's SQLite schema over a connection supplied by the caller. Create
 * builds every table one at a time. Most tables come from mapped model types through
 * CreateTableAsync. userGroupXRef, topicUsers and topicSections come from raw SQL with composite
 * primary keys, and the last two also get a topicId index. Each public Recreate method drops one
 * table and builds it again, which discards all of its rows.
 */
using SQLite;

namespace SafetyJSA.Services.Migrations;

using SafetyJSA.Models;

public class SqliteDatabaseCreator
{
    readonly SQLiteAsyncConnection _Connection;

    public SqliteDatabaseCreator(SQLiteAsyncConnection connection)
    {
        _Connection = connection;
    }

    /// <summary>
    /// Each step is awaited before the next one starts. IF NOT EXISTS and CreateTableAsync both
    /// keep existing tables, and CreateTableAsync adds any missing mapped columns, so Create can
    /// run again on a database that already exists.
    /// </summary>
    public async Task Create()
    {
        await CreateMenuItemTable();
        await CreateTopicTable();
        await CreateTopicSectionsTable();
        await CreateTopicTasksTable();
        await CreateTaskHazardsTable();
        await CreateTaskHazardControlsTable();
        await CreateTopicTrainingTable();
        await CreateTopicPPETable();
        await CreateTopicChemicalTable();
        await CreateTopicPhotosTable();
        await CreateTopicUserTable();
        await CreateHazardsTable();
        await CreateControlsTable();
        await CreatePPETable();
        await CreateTrainingTable();
        await CreateChemicalTable();
        await CreateUserGroupTable();
        await CreateUserTable();
        await CreateUserGroupCrossReferenceTable();
    }

    /// <summary>
    /// Each one-line helper below creates one table from its model's mapping, including any columns
    /// and indexes declared by attributes.
    /// </summary>
    Task CreateTrainingTable()
        => _Connection.CreateTableAsync<Training>();

    Task CreatePPETable()
        => _Connection.CreateTableAsync<PPE>();

    Task CreateControlsTable()
        => _Connection.CreateTableAsync<Control>();


    Task CreateHazardsTable()
        => _Connection.CreateTableAsync<Hazard>();

    /// <summary>
    /// The composite key stores each user-group pair once. For example, user 5 may be in groups 2
    /// and 3, but a second row for (5, 2) fails.
    /// </summary>
    async Task CreateUserGroupCrossReferenceTable()
        => await _Connection.ExecuteAsync("CREATE TABLE IF NOT EXISTS userGroupXRef (u INTEGER, g INTEGER, PRIMARY KEY (u, g))");

    async Task CreateTopicUserTable()
    {
        // Allows one row per user per topic; the index speeds up lookups of all users of a topic.
        await _Connection.ExecuteAsync("CREATE TABLE IF NOT EXISTS topicUsers (topicId INTEGER, u INTEGER, del INTEGER, s TEXT, modified INTEGER, PRIMARY KEY (topicId, u))");
        await _Connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS topicUsersTopicIdIdx ON topicUsers(topicId)");
    }

    /// <summary>
    /// The drop uses TopicUser's mapped table name, so it removes this table only if that mapping
    /// names topicUsers. The table is then rebuilt from the raw SQL.
    /// </summary>
    public async Task RecreateTopicUsersTable()
    {
        await _Connection.DropTableAsync<TopicUser>();
        await CreateTopicUserTable();
    }

    Task CreateUserTable()
        => _Connection.CreateTableAsync<JSAUser>();

    Task CreateUserGroupTable()
        => _Connection.CreateTableAsync<UserGroup>();

    Task CreateTaskHazardControlsTable()
        => _Connection.CreateTableAsync<TaskHazardControl>();

    public async Task RecreateTaskHazardControlsTable()
    {
        // Dropping and recreating leaves the table empty and matched to the current mapping.
        await _Connection.DropTableAsync<TaskHazardControl>();
        await CreateTaskHazardControlsTable();
    }

    Task CreateTaskHazardsTable()
        => _Connection.CreateTableAsync<TaskHazard>();

    public async Task RecreateTaskHazardsTable()
    {
        await _Connection.DropTableAsync<TaskHazard>();
        await CreateTaskHazardsTable();
    }

    Task CreateTopicPhotosTable()
        => _Connection.CreateTableAsync<Photo>();

    /// <summary>
    /// Recreating from the Photo mapping also restores the topicPhotosTopicIdIdx index declared on
    /// TopicId.
    /// </summary>
    public async Task RecreateTopicPhotosTable()
    {
        await _Connection.DropTableAsync<Photo>();
        await CreateTopicPhotosTable();
    }

    Task CreateTopicChemicalTable()
        => _Connection.CreateTableAsync<TopicChemical>();

    public async Task RecreateTopicChemicalTable()
    {
        await _Connection.DropTableAsync<TopicChemical>();
        await CreateTopicChemicalTable();
    }

    Task CreateChemicalTable()
        => _Connection.CreateTableAsync<Chemical>();

    Task CreateTopicTrainingTable()
        => _Connection.CreateTableAsync<TopicTraining>();

    public async Task RecreateTopicTrainingTable()
    {
        await _Connection.DropTableAsync<TopicTraining>();
        await CreateTopicTrainingTable();
    }

    Task CreateTopicPPETable()
        => _Connection.CreateTableAsync<TopicPPE>();

    public async Task RecreateTopicPPETable()
    {
        await _Connection.DropTableAsync<TopicPPE>();
        await CreateTopicPPETable();
    }

    Task CreateTopicTasksTable()
        => _Connection.CreateTableAsync<TopicTask>();

    public async Task RecreateTopicTasksTable()
    {
        await _Connection.DropTableAsync<TopicTask>();
        await CreateTopicTasksTable();
    }

    Task CreateTopicTable()
        => _Connection.CreateTableAsync<Topic>();

    public async Task RecreateTopicTable()
    {
        await _Connection.DropTableAsync<Topic>();
        await CreateTopicTable();
    }

    async Task CreateTopicSectionsTable()
    {
        // forcePageBreak is stored as TEXT, and the key lets each section appear once per topic.
        await _Connection.ExecuteAsync("CREATE TABLE IF NOT EXISTS topicSections (topicId INTEGER, sectionId INTEGER, forcePageBreak TEXT, PRIMARY KEY (topicId, sectionId))");
        await _Connection.ExecuteAsync("CREATE INDEX IF NOT EXISTS topicSectionsTopicIdIdx ON topicSections(topicId)");
    }

    public async Task RecreateTopicSectionsTable()
    {
        // As with topic users, the drop goes through TopicSection's mapping, while the rebuild
        // uses the raw SQL above.
        await _Connection.DropTableAsync<TopicSection>();
        await CreateTopicSectionsTable();
    }

    /// <summary>
    /// This is the only public Create helper, so callers can build the menu table on its own.
    /// </summary>
    public Task CreateMenuItemTable()
        => _Connection.CreateTableAsync<MenuItem>();

    public async Task RecreateMenuItemTable()
    {
        await _Connection.DropTableAsync<MenuItem>();
        await CreateMenuItemTable();
    }
}
