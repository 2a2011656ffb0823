using System;
using System.IO;
using QuabeNix.Data.SQLite;

namespace QuabeNix.Data
{
	/// <summary>
	/// Where a program's database file lives (a relative name is in the program's data folder) and whether this program can open it.
	/// </summary>
	public sealed class DatabaseConfig
	{
		readonly IDatabaseSchema Schema;

		public DatabaseConfig(IDatabaseSchema schema, string fileName)
		{
			this.Schema = schema;
			this.FileName = Path.Combine(AppInfo.Entry.ProductCommonAppDataFolder, fileName);
		}

		public string FileName { get; }

		/// <summary>
		/// True when the file was written by a newer program that requires a version above this one.
		/// </summary>
		public bool ApplicationRequiresUpgrade
		{
			get
			{
				if(!File.Exists(this.FileName))
					return false;
				using(var connection = SqliteConnection.OpenFile(this.FileName, canCreate: false))
				{
					if(!connection.Schema.TableExists("DatabaseInfo"))
						return false;
					var required = connection.QueryString("select RequiredVersion from DatabaseInfo").AsVersion();
					return required != null && required > this.Schema.ApplicationVersion;
				}
			}
		}

		public void ThrowIfApplicationRequiresUpgrade()
		{
			if(this.ApplicationRequiresUpgrade)
				throw new InvalidOperationException($"{this.FileName} requires a newer version than {this.Schema.ApplicationVersion}");
		}

		public void VerifyWriteAccessToDatabaseDirectory()
		{
			var folder = Path.GetDirectoryName(this.FileName);
			Directory.CreateDirectory(folder);
			var probe = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
			File.WriteAllText(probe, "");
			File.Delete(probe);
		}
	}
}
