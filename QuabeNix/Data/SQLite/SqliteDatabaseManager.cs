/*
 * Prepares a SQLite database file and installs a SqliteDatabaseManager as the current
 * DatabaseManager. Connections then open the configured file with the date format the manager
 * chooses.
 */
using System;
using System.IO;

namespace QuabeNix.Data.SQLite
{
	public sealed class SqliteDatabaseManager : DatabaseManager
	{
		SqliteDatabaseManager(IDatabaseSchema schema, DatabaseConfig config)
			: base(schema, config)
		{
		}

		public static bool IsInitialized => Current is SqliteDatabaseManager;

		/// <summary>
		/// Makes the file, with its DatabaseInfo and Settings tables, where it is missing, and makes it the current database.
		/// </summary>
		internal static new void Initialize(IDatabaseSchema schema, DatabaseConfig config)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(config.FileName));
			using(var connection = SqliteConnection.OpenFile(config.FileName))
			{
				connection.Execute("create table if not exists Settings (Name text primary key collate nocase, Value)");
				if(!connection.Schema.TableExists("DatabaseInfo"))
				{
					connection.Execute("create table DatabaseInfo (Version, RequiredVersion)");
					// A new file starts at 0.0 in both columns, which is below any program
					// version, so DatabaseConfig.ApplicationRequiresUpgrade is false for it.
					connection.Insert("DatabaseInfo", "Version, RequiredVersion", "0.0", "0.0");
				}
			}
			Current = new SqliteDatabaseManager(schema, config);
		}

		public override SqliteConnection Connect() => SqliteConnection.OpenFile(this.Config.FileName, useNewDates: this.UsesNewDates);
	}
}
