/*
 * Wraps a SQLite async connection that holds the menu table, and creates that table during
 * construction.
 */
using SQLite;

namespace SafetyJSA.Models;

public class Database 
{
    readonly SQLiteAsyncConnection _database;

    public Database(string dbPath)
	{
        _database = new SQLiteAsyncConnection(dbPath, true);
        // Wait blocks the constructor until the menu table exists, so the other methods can use it
        // at once.
        _database.CreateTableAsync<MenuItem>().Wait();
	}

    /// <summary>
    /// Returns the drop task, whose result is the drop's row count. The table is recreated
    /// synchronously before the method returns.
    /// </summary>
    public Task<int> DropMenuAsync()
    {
        var result = _database.DropTableAsync<MenuItem>();
        Task.Delay(250).Wait();
        _database.CreateTableAsync<MenuItem>().Wait();

        return result;
    }

    public Task<List<MenuItem>> GetMenuAsync() => _database.Table<MenuItem>().ToListAsync();
    public Task<int> SaveMenuAsync(MenuItem _menuItem) => _database.InsertAsync(_menuItem);
}
