/*
 * A thin wrapper over Mono's SQLite provider. OpenFile opens a file, and the returned connection
 * builds commands with positional @0, @1 parameters. Results come back as fully buffered rows, or
 * as single scalars converted to string, int or bool. Each row copies its column names and values
 * when it is read, so rows stay usable after the reader closes. SqliteSchema runs its table checks
 * and changes on the same connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace QuabeNix.Data.SQLite
{
	/// <summary>
	/// A row of a query, read by column name or index.
	/// </summary>
	public sealed class SqliteRow
	{
		readonly string[] Names;

		internal SqliteRow(IDataRecord record)
		{
			// Names and values are copied now, because the reader moves on to the next row.
			this.Names = Enumerable.Range(0, record.FieldCount).Select(record.GetName).ToArray();
			this.Values = new object[record.FieldCount];
			record.GetValues(this.Values);
		}

		public object this[int index] => this.Values[index];

		public object[] Values { get; }

		public object this[string name]
		{
			get
			{
				// Column names are matched ignoring case; if two columns share a name, the first
				// wins.
				var index = Array.FindIndex(this.Names, item => string.Equals(item, name, StringComparison.OrdinalIgnoreCase));
				if(index < 0)
					throw new ArgumentOutOfRangeException(nameof(name), name);
				return this.Values[index];
			}
		}
	}

	/// <summary>
	/// An open SQLite file. Values are passed as @0, @1, ... in the order given.
	/// </summary>
	public sealed class SqliteConnection : IDisposable
	{
		readonly Mono.Data.Sqlite.SqliteConnection Connection;

		SqliteConnection(Mono.Data.Sqlite.SqliteConnection connection)
		{
			this.Connection = connection;
			this.Schema = new SqliteSchema(this);
		}

		public SqliteSchema Schema { get; }

		public static SqliteConnection OpenFile(string fileName, bool canCreate = true, bool useNewDates = false)
		{
			// With canCreate false, a missing file throws instead of letting SQLite create an
			// empty one.
			if(!canCreate && !File.Exists(fileName))
				throw new FileNotFoundException("Database not found", fileName);
			// Enlist = false: an ambient System.Transactions transaction (Mono's WCF client leaves one behind) would roll back every write.
			var builder = new SqliteConnectionStringBuilder { DataSource = fileName, DefaultTimeout = 30, Enlist = false };
			// Dates are stored as ISO 8601 text only when asked; otherwise the provider's default
			// format applies.
			if(useNewDates)
				builder.DateTimeFormat = SQLiteDateFormats.ISO8601;
			var connection = new Mono.Data.Sqlite.SqliteConnection(builder.ToString());
			connection.Open();
			return new SqliteConnection(connection);
		}

		SqliteCommand Command(string sql, object[] values)
		{
			var command = this.Connection.CreateCommand();
			command.CommandText = sql;
			// Parameter @i gets values[i]; null becomes DBNull, so it binds as SQL NULL.
			for(var index = 0; index < values.Length; index++)
				command.Parameters.AddWithValue("@" + index, values[index] ?? DBNull.Value);
			return command;
		}

		public int Execute(string sql, params object[] values)
		{
			using(var command = this.Command(sql, values))
				return command.ExecuteNonQuery();
		}

		/// <summary>
		/// Inserts one row and returns its rowid.
		/// </summary>
		public long Insert(string table, string columns, params object[] values)
		{
			// For example, three values give "@0, @1, @2"; columns must list the same number of
			// names in the same order.
			var parameters = string.Join(", ", values.Select((value, index) => "@" + index));
			this.Execute($"insert into {table} ({columns}) values ({parameters})", values);
			// last_insert_rowid is tracked per connection, so it returns this insert's id unless
			// another insert runs on this connection in between.
			return long.Parse(this.QueryString("select last_insert_rowid()"));
		}

		public IEnumerable<SqliteRow> Query(string sql, params object[] values)
		{
			// All rows are read into a list before returning, so the command and reader are
			// already closed when the caller enumerates.
			var rows = new List<SqliteRow>();
			using(var command = this.Command(sql, values))
			using(var reader = command.ExecuteReader())
			{
				while(reader.Read())
					rows.Add(new SqliteRow(reader));
			}
			return rows;
		}

		/// <summary>
		/// Returns null when the query yields no rows.
		/// </summary>
		public SqliteRow QueryOne(string sql, params object[] values) => this.Query(sql, values).FirstOrDefault();

		object QueryScalar(string sql, object[] values)
		{
			using(var command = this.Command(sql, values))
			{
				var result = command.ExecuteScalar();
				// A NULL value and an empty result both come back as null.
				return result is DBNull ? null : result;
			}
		}

		public string QueryString(string sql, params object[] values) => this.QueryScalar(sql, values).AsString();

		public int QueryInt(string sql, params object[] values) => this.QueryScalar(sql, values).AsInt();

		/// <summary>
		/// False when there is no row or the value is empty, 0 or false.
		/// </summary>
		public bool QueryBoolean(string sql, params object[] values)
		{
			// For example, "1" or "yes" give true, while "0", "False", NULL or no row give false.
			var result = this.QueryScalar(sql, values).AsString();
			return result.IsNotEmpty() && result != "0" && !string.Equals(result, "false", StringComparison.OrdinalIgnoreCase);
		}

		public SqliteTransaction BeginTransaction() => this.Connection.BeginTransaction();

		public void Dispose()
		{
			this.Connection.Dispose();
		}
	}

	public sealed class SqliteSchema
	{
		readonly SqliteConnection Connection;

		internal SqliteSchema(SqliteConnection connection)
		{
			this.Connection = connection;
		}

		/// <summary>
		/// Creates the table unless it exists, with an autoincrement key column when idColumn is given.
		/// </summary>
		public void CreateTable(string table, string idColumn, params string[] columns)
		{
			// For example, ("T", "Id", "Name") runs "create table if not exists T (Id integer
			// primary key autoincrement, Name)".
			var all = idColumn == null ? columns : new[] { idColumn + " integer primary key autoincrement" }.Concat(columns);
			this.Connection.Execute($"create table if not exists {table} ({string.Join(", ", all)})");
		}

		/// <summary>
		/// The name check ignores case, matching how SQLite treats table names.
		/// </summary>
		public bool TableExists(string table) => this.Connection.QueryBoolean("select 1 from sqlite_master where type = 'table' and name = @0 collate nocase", table);

		public void DropTable(string table)
		{
			this.Connection.Execute($"drop table if exists {table}");
		}
	}
}
