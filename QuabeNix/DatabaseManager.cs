using System;
using System.IO;
using QuabeNix.Data;
using QuabeNix.Data.SQLite;

namespace QuabeNix
{
	/// <summary>
	/// The program's database: its file, its schema's versions, and its Settings table.
	/// </summary>
	public abstract class DatabaseManager
	{
		protected DatabaseManager(IDatabaseSchema schema, DatabaseConfig config)
		{
			this.Schema = schema;
			this.Config = config;
		}

		public static DatabaseManager Current { get; protected set; }

		public IDatabaseSchema Schema { get; }
		public DatabaseConfig Config { get; }
		public string DirectoryName => Path.GetDirectoryName(this.Config.FileName);

		public static void Initialize(IDatabaseSchema schema, DatabaseConfig config)
		{
			SqliteDatabaseManager.Initialize(schema, config);
		}

		public abstract SqliteConnection Connect();

		public string ReadSetting(string name)
		{
			using(var connection = this.Connect())
				return connection.QueryString("select Value from Settings where Name = @0", name);
		}

		/// <summary>
		/// An empty value removes the setting.
		/// </summary>
		public void WriteSetting(string name, string value)
		{
			using(var connection = this.Connect())
			{
				connection.Execute("delete from Settings where Name = @0", name);
				if(value.IsNotEmpty())
					connection.Insert("Settings", "Name, Value", name, value);
			}
		}

		/// <summary>
		/// Runs the schema's Initialize when the file's version is older than the schema's, then its PostInitialize.
		/// </summary>
		public void UpdateSchema()
		{
			Version oldVersion;
			using(var connection = this.Connect())
				oldVersion = connection.QueryString("select Version from DatabaseInfo").AsVersion() ?? new Version(0, 0);

			if(oldVersion < this.Schema.ApplicationVersion)
			{
				this.Schema.Initialize(oldVersion);
				using(var connection = this.Connect())
					connection.Execute("update DatabaseInfo set Version = @0, RequiredVersion = @1", this.Schema.ApplicationVersion.ToString(), this.Schema.MinimumVersion.ToString());
			}
			this.Schema.PostInitialize(oldVersion);
		}

		public void UseNewDates()
		{
			this.UsesNewDates = true;
		}

		protected bool UsesNewDates { get; private set; }
	}
}
