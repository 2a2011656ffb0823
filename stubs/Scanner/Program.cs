// Stand-in for the product's scanner program (ZALVOTOInventoryScanner.exe), written for this repository.
// Usage: ZALVOTOInventoryScanner.exe <scanFile> <logFile>, run in the folder the step files go to.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using Mono.Data.Sqlite;

namespace QuabeNix.ZALVOTOInventory.Scanner
{
	sealed class Program
	{
		readonly Dictionary<string, string> Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		string LogFile;
		SqliteConnection Connection;
		const string CreateComputer = "create table if not exists Computer (Name, CurrentUser, ADFirstName, ADLastName, ADDisplayName)";

		static int Main(string[] args)
		{
			return new Program().Run(args);
		}

		int Run(string[] args)
		{
			try
			{
				if(args.Length < 2)
					throw new ArgumentException("Arguments: <scanFile> <logFile>");
				this.LogFile = args[1];
				var scanFile = args[0];
				this.Log("Scan started: " + scanFile);

				using(this.Connection = new SqliteConnection("Data Source=" + scanFile + ";Enlist=false;FailIfMissing=True"))
				{
					this.Connection.Open();
					if(this.Query("select 1 from sqlite_master where Name = 'Settings' collate nocase").Count > 0)
					{
						foreach(var row in this.Query("select Name, Value from Settings"))
							this.Settings[row[0] ?? ""] = row[1];
					}
					var scanners = this.Query("select ScannerId, Name from Scanners order by ScannerId");
					var stepFiles = !"True".Equals(this.Setting("DisableStepFiles"), StringComparison.OrdinalIgnoreCase);
					int.TryParse(this.Setting("ScanDelaySeconds"), out var delaySeconds);

					for(var index = 0; index < scanners.Count; index++)
					{
						var id = scanners[index][0];
						var name = scanners[index][1];
						if(stepFiles)
							File.WriteAllText("step." + WebUtility.UrlEncode("Scanning " + name) + ".txt", "");
						if(index == 0 && delaySeconds > 0)
							Thread.Sleep(delaySeconds * 1000);

						this.Log("Running scanner " + name);
						try
						{
							this.RunScanner(name);
						}
						catch(Exception error)
						{
							this.Log("Scanner " + name + " failed: " + error.Message);
							this.Execute("update Scanners set Error = @p0 where ScannerId = @p1", error.Message, id);
						}
					}
				}

				foreach(var stepFile in Directory.GetFiles(".", "step.*.txt"))
					File.Delete(stepFile);
				File.Copy(scanFile, scanFile + ".bak", true);
				var bytes = File.ReadAllBytes(scanFile);
				using(var buffer = new MemoryStream())
				{
					using(var gzip = new GZipStream(buffer, CompressionMode.Compress))
						gzip.Write(bytes, 0, bytes.Length);
					File.WriteAllBytes(scanFile, buffer.ToArray());
				}
				this.Log("Scan finished");
				return 0;
			}
			catch(Exception error)
			{
				Console.Error.WriteLine(error);
				this.Log("Scan failed: " + error);
				return 1;
			}
		}

		void RunScanner(string name)
		{
			switch(name)
			{
				case "Computer":
					this.Execute(CreateComputer);
					this.Execute("insert into Computer (Name, CurrentUser, ADFirstName, ADLastName, ADDisplayName) values (@p0, @p1, @p2, @p3, @p4)",
						Environment.MachineName, this.Setting("CurrentUser"), this.Setting("ADFirstName"), this.Setting("ADLastName"), this.Setting("ADDisplayName"));
					break;
				case "ActiveDirectory":
					var user = Environment.UserName;
					var currentUser = string.IsNullOrEmpty(Environment.UserDomainName) ? user : Environment.UserDomainName + "\\" + user;
					var fullName = this.GetFullName(user);
					var words = fullName.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
					this.Execute(CreateComputer);
					if(this.Query("select Name from Computer").Count == 0)
						this.Execute("insert into Computer (Name) values (@p0)", Environment.MachineName);
					this.Execute("update Computer set CurrentUser = @p0, ADFirstName = @p1, ADLastName = @p2, ADDisplayName = @p3",
						currentUser, words.FirstOrDefault(), words.LastOrDefault(), fullName == "" ? user : fullName);
					break;
				case "NetworkAdapters":
					this.Execute("create table if not exists NetworkAdapters (Name, Description, MacAddress, IPAddresses, Status)");
					foreach(var adapter in NetworkInterface.GetAllNetworkInterfaces())
					{
						var addresses = string.Join(", ", adapter.GetIPProperties().UnicastAddresses.Select(a => a.Address.ToString()));
						this.Execute("insert into NetworkAdapters values (@p0, @p1, @p2, @p3, @p4)",
							adapter.Name, adapter.Description, adapter.GetPhysicalAddress().ToString(), addresses, adapter.OperationalStatus.ToString());
					}
					break;
				default:
					throw new NotSupportedException("Unknown scanner: " + name);
			}
		}

		// The full name from the user's /etc/passwd GECOS field, up to the first comma ("" if none).
		string GetFullName(string user)
		{
			var fields = File.ReadAllLines("/etc/passwd").Select(line => line.Split(':')).FirstOrDefault(f => f.Length > 4 && f[0] == user);
			return fields?[4].Split(',')[0].Trim() ?? "";
		}

		string Setting(string name)
		{
			return this.Settings.TryGetValue(name, out var value) ? value : null;
		}

		SqliteCommand Command(string sql, object[] args)
		{
			var command = new SqliteCommand(sql, this.Connection);
			for(var i = 0; i < args.Length; i++)
				command.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
			return command;
		}

		void Execute(string sql, params object[] args)
		{
			using(var command = this.Command(sql, args))
				command.ExecuteNonQuery();
		}

		List<string[]> Query(string sql)
		{
			var rows = new List<string[]>();
			using(var command = this.Command(sql, new object[0]))
			using(var reader = command.ExecuteReader())
			{
				while(reader.Read())
					rows.Add(Enumerable.Range(0, reader.FieldCount).Select(i => reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i))).ToArray());
			}
			return rows;
		}

		void Log(string message)
		{
			try
			{
				File.AppendAllText(this.LogFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message + Environment.NewLine);
			}
			catch(Exception)
			{
			}
		}
	}
}
