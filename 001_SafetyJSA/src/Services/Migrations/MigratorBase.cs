#nullable enable

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SQLite;
using System.Linq;

namespace SafetyJSA.Services.Migrations
{
	/// <summary>
	/// Runs a subclass's list of SQL scripts against the connection inside a single transaction.
	/// </summary>
	public abstract class MigratorBase : IMigrator
	{
		private readonly SQLiteAsyncConnection _Connection;
		public abstract Version AppliesToVersion { get; }

		protected abstract List<string> GetMigrationScripts();

		public MigratorBase(SQLiteAsyncConnection connection)
		{
			_Connection = connection;
		}

		/// <summary>
		/// All scripts run in one transaction, so a failure in any of them rolls back every change.
		/// Errors are swallowed, and the only signal is a false result.
		/// </summary>
		public async Task<bool> Migrate()
		{
			List<string> migrationScripts = GetMigrationScripts();

			try
			{
				await _Connection.RunInTransactionAsync(
					(connection) =>
					{
						foreach (var script in migrationScripts)
						{
							connection.Execute(script);
						}
					});
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		internal static async Task<DbVersion> GetDatabaseVersion(SQLiteAsyncConnection connection)
		{
			// The table is created first so that a database without the DbVersion table can be
			// read without an error.
			await connection.CreateTableAsync<DbVersion>();

			var version = await connection.Table<DbVersion>().FirstOrDefaultAsync();

			if (version is null) // no DbVersion record yet
			{
				// We have to look at the database to determine what version they were on.
				version = await FindVersionByCheckingTableStructure(connection);
			}

			return version;
		}

		private static async Task<DbVersion> FindVersionByCheckingTableStructure(SQLiteAsyncConnection connection)
		{
			System.Console.WriteLine("Checking database structure to determine version number...");

			var menuTableColumns = await connection.GetTableInfoAsync("menu");

			// If there is no menu table, the database is treated as new. The current app version
			// is written with any "V " prefix removed, so that Version can parse it.
			if (menuTableColumns is null || menuTableColumns.Count == 0) // no menu table: treat as a fresh database on the current app version
			{
				var newVersion = new DbVersion
				{
					Id = 1,
					CurrentVersion = Variables.AppVersion.Replace("V ", ""),
				};

				// The detected version is stored right away, so the structure check only happens
				// once.
				await connection.InsertOrReplaceAsync(newVersion);

				return newVersion;
			}
			else // menu table exists but DbVersion table did not, so we can assume v1.5 (appcelerator database version).
			{
				var appceleratorVersion = new DbVersion
				{
					Id = 1,
					CurrentVersion = "1.5",
				};

				await connection.InsertOrReplaceAsync(appceleratorVersion);

				return appceleratorVersion;
			}
		}
	}

	[Table("DbVersion")]
	internal class DbVersion
	{
		[Column("Id"), PrimaryKey, AutoIncrement]
		public int Id { get; set; }

		[Column("CurrentVersion")]
		public string? CurrentVersion { get; set; }

		[Ignore]
		public Version ParsedVersion
		{
			get
			{
				// A null version becomes "0", so it compares lower than every real version.
				return new Version(CurrentVersion ?? "0");
			}
		}
	}
}
