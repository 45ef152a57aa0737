using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Data;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using System.Data.SQLite;
using System.Text;
using System.Runtime.InteropServices;

namespace SQLitePlugin
{
	public class SQLitePlugin : IPluginLowLevelEvaluationFast
	{
		private string SQLite = "System.Data.SQLite.dll";

		private string SQLite32 = "System.Data.SQLite.x86.dll";

		private string SQLite64 = "System.Data.SQLite.x64.dll";

		private List<SQLiteConnection> Connections = new List<SQLiteConnection>();

		// Used only for debugging
		private void Log(string text)
		{
			// Put the text into a format string
			text = String.Format("{0:dd.MM.yyyy HH:mm:ss} {1}{2}", DateTime.Now, text, Environment.NewLine);

			try
			{
				// Every log call opens and appends to the file again. It is created next to the
				// plugin assembly.
				File.AppendAllText(LogFile, text, System.Text.Encoding.UTF8);
			}
			catch // if Log can't be written, ignore it
			{

			}
		}

		private void Log(string format, params object[] list)
		{
			Log(String.Format(format, list));
		}

		private void SaveStreamToFile(Stream stream, string fileName)
		{
			var fileStream = File.Create(fileName);
			// The stream is rewound first because it may already have been read. The caller owns
			// the stream and must close it.
			stream.Seek(0, SeekOrigin.Begin);
			byte[] buffer = new byte[16 * 1024];
			int len;
			while((len = stream.Read(buffer, 0, buffer.Length))>0)
			{
				fileStream.Write(buffer,0,len);
			}
			fileStream.Close();
		}

		private SQLiteConnection Attach(string dbpath)
		{
			// Open connection to the database file and keep it open to keep in-memory databases accessible
			string connstr = "Data Source=\"" + dbpath + "\";Version=3;FailIfMissing=True";
			// Connections are reused by matching the exact connection string. The same file
			// written as a different path string opens a second connection.
			var con = Connections.Find(x => x.ConnectionString == connstr);
			if (con == null)
			{
				con = new SQLiteConnection(connstr);

				// If all fine, add the connection to the list of connections
				con.Open();
				// Open throws on failure, including a missing file because of FailIfMissing, so
				// this check only covers a connection that returns without reaching the Open
				// state.
				if(con.State==ConnectionState.Open)
				{
					Connections.Add(con);
					return con;
				}
				else
				{
					throw new Exception("Failed to open database: " + dbpath);
				}
			}
			else
			{
				// A cached connection may have been closed since it was stored, so it is opened
				// again before use.
				if(con.State != ConnectionState.Open)
				{
					con.Open();
					if (con.State != ConnectionState.Open)
					{
						throw new Exception("Failed to open database: " + dbpath);
					}
					else
					{
						return con;
					}
				}
				else
				{
					return con;
				}
			}
		}

		internal void LogInfo(string text)
		{
			Log("[INFO ] " + text);
		}

		internal void LogInfo(string format, params object[] list)
		{
			Log("[INFO ] " + format, list);
		}

		internal void LogError(string text)
		{
			Log("[ERROR] " + text);
		}

		internal void LogError(string format, params object[] list)
		{
			Log("[ERROR] " + format, list);
		}

		public TermInfo[] GetTermsHandled(SessionProfile sessionProfile)
		{
			TermInfo[] terms = new TermInfo[1];
			terms[0] = new TermInfo("SQLiteQuery", TermType.Function, "(path, query) - Opens the specified database file if necessary, executes the given query and returns the results.", FunctionSections.None, true, new ArgumentInfo[2] { new ArgumentInfo(ArgumentSections.String, true), new ArgumentInfo(ArgumentSections.String, true) });
			return terms;
		}

		public void Initialize()
		{
			// Determine if we are running inside a 64-bit or 32-bit environment, because we need to deal with different versions of SQLite binaries.
			bool is64Bit = Marshal.SizeOf(typeof(IntPtr)) == 8;

			// Determine the build date and time of the plugin
			// The build number is taken as the number of days since 01-01-2000
			// The revision number is taken as the number of seconds since midnight, divided by two
			Version version = ExecAssembly.GetName().Version;
			DateTime buildDate = new DateTime(2000, 1, 1);
			buildDate = buildDate.AddDays(version.Build);
			// The revision counts two-second steps. For example, revision 21600 adds 43200
			// seconds, which gives 12:00:00 on the build day.
			DateTime buildTime = buildDate.AddSeconds(2 * version.Revision);

			// Log, for debugging purposes,
			String[] data = new String[] {
				String.Format("{0} {1}-bit {2}", GlobalProfile.Info.Title, is64Bit ? "64" : "32", GlobalProfile.Info.Version),
				String.Format("{0}, version {1}, {2:dd-MMM-yyyy HH:mm:ss}", AssemblyTitle, version, buildTime),
				String.Format("OS: {0}", Environment.OSVersion),
				String.Format(".Net: {0}", Environment.Version)
			};

			string head = "[Plugin.Initialize()]";
			foreach (string line in data)
				LogInfo(head + " " + line);

			try
			{
				// Find the most appropriate SQLite library
				string resource = Array.Find(ExecAssembly.GetManifestResourceNames(), (string s) => s.EndsWith(is64Bit ? SQLite64 : SQLite32));

				// Restore the library from the resources contained in this assembly file
				using (var stream = ExecAssembly.GetManifestResourceStream(resource))
				{
					// If the file exists, check if the version isn't outdated
					if (File.Exists(SQLiteLibrary))
					{
						// Only the file length is compared, so a different library of the same
						// size is kept as it is.
						if (new FileInfo(SQLiteLibrary).Length != stream.Length)
						{
							// Delete the existing library and store the new one
							File.Delete(SQLiteLibrary);
							SaveStreamToFile(stream, SQLiteLibrary);
							// The doubled braces survive the first Format as {0} and {1}, and
							// LogInfo then fills them in.
							LogInfo(String.Format("{0} {{0}} => {{1}}", head), is64Bit ? SQLite64 : SQLite32, SQLite);
						}
					}
					else // Restore the file
					{
						SaveStreamToFile(stream, SQLiteLibrary);
						LogInfo(String.Format("{0} {{0}} restored", head), SQLite);
					}
				}

			}
			catch (Exception ex)
			{
				LogError(head + " " + ex.Message);
			}
		}

		public bool TryEvaluateExpression(Entry value, Store context, out Entry result)
		{
			result = null;
			if (value.Type != TermType.Function)
				return false;

			if (value.Text == "SQLiteQuery" && value.ArgsCount == 2)
			{
				// Handle SQLiteQuery function
				// This function handles and opens the database specified in the first argument and executes the second argument.
				// If the query returns a single result it will be returned; if it returns multiple results it will be returned as a matrix.
				Entry arg0 = Computation.Preprocessing(value.Items[0], context);
				Entry arg1 = Computation.Preprocessing(value.Items[1], context);
				arg0 = Computation.SymbolicCalculation(arg0, context).ToEntry();
				arg1 = Computation.SymbolicCalculation(arg1, context).ToEntry();
				List<Term> resultTerms = new List<Term>();

				// Expand any environment variables
				string path = TermsConverter.DecodeText(arg0.ToString()).Trim(new char[] { '"' });
				// Environment variables are expanded before the rooted check, so a path like
				// %TEMP%\a.db counts as absolute.
				path = Environment.ExpandEnvironmentVariables(path);

				// Also permit relative paths
				if (!string.IsNullOrEmpty(context.FileName) && !Path.IsPathRooted(path))
				{
					path = Path.Combine(Path.GetDirectoryName(context.FileName), path);
				}

				var con = Attach(path);

				// Attach to the query
				var query = new SQLiteCommand(TermsConverter.DecodeText(arg1.ToString()).Trim(new char[] { '"' }), con);
				var reader = query.ExecuteReader();

				// Process the results
				int records = 0;        // records = rows
				int fields = 0;         // fields = columns
				while (reader.Read())
				{
					// The column count is taken from the rows as they are read, so a query that
					// returns no rows leaves fields at 0.
					fields = reader.FieldCount;

					// Iterate through all fields
					for (int i = 0; i < fields; i++)
					{
						Type fieldtype = reader.GetFieldType(i);
						try
						{
							if (fieldtype == typeof(System.DBNull))
							{
								resultTerms.AddRange(TermsConverter.ToTerms("'NULL"));
							}
							else if (fieldtype == typeof(string))
							{
								resultTerms.AddRange(TermsConverter.ToTerms(String.Format("\"{0}\"", reader[i])));
							}
							else
							{
								double dblValue = Convert.ToDouble(reader[i]);
								resultTerms.AddRange(new TNumber(dblValue).obj.ToTerms());
							}
						}
						catch
						{
							resultTerms.AddRange(TermsConverter.ToTerms("\"undef\""));
						}
					}
					records++;
				}
				reader.Dispose();
				query.Dispose();

				// Only a result of exactly one row and one column comes back as a plain value.
				// Everything else becomes a matrix, and an empty result becomes a 0 x 0 matrix.
				if (fields == 1 && records == 1)
				{
					result = Entry.Create(resultTerms.ToArray());
				}
				else
				{
					resultTerms.AddRange(TermsConverter.ToTerms(records.ToString()));
					resultTerms.AddRange(TermsConverter.ToTerms(fields.ToString()));
					// Mat takes the cells in reading order, then the row count and column count,
					// so its argument count is 2 + fields * records. For example, 3 rows of 2
					// columns give 6 cells plus 2, so 8 items.
					resultTerms.Add(new Term(Functions.Mat, TermType.Function, 2 + fields * records));
					result = Entry.Create(resultTerms.ToArray());
				}

				return true;
			}

			return false;
		}

		public void Dispose()
		{
			// Release all open connections
			try
			{
				// Dispose may run while the program starts or stops. Any failure here is ignored,
				// and the log file is deleted together with the connections.
				Connections.ForEach(x => x.Close());

				// Remove the log file on every dispose (all plugins are disposed everytime the application is started or stopped)
				if (File.Exists(LogFile))
					File.Delete(LogFile);
			}
			catch
			{

			}
		}

		internal string CurrentDir
		{
			get
			{
				// CodeBase is a URI, so it is converted to a local path before the directory is
				// taken.
				return Path.GetDirectoryName(new Uri(ExecAssembly.CodeBase).LocalPath);
			}
		}

		internal string SQLiteLibrary
		{
			get
			{
				return Path.Combine(CurrentDir, SQLite);
			}
		}

		internal Assembly ExecAssembly
		{
			get
			{
				return Assembly.GetExecutingAssembly();
			}
		}

		// The next three properties are used for debugging purposes only.
		internal string AssemblyDirectory
		{
			get
			{
				return Path.GetDirectoryName(new Uri(ExecAssembly.CodeBase).LocalPath);
			}
		}

		internal string AssemblyFileName
		{
			get
			{
				return Path.GetFileName(new Uri(ExecAssembly.CodeBase).LocalPath);
			}
		}

		internal string LogFile
		{
			get
			{
				return Path.Combine(AssemblyDirectory, Path.GetFileNameWithoutExtension(AssemblyFileName) + ".log");
			}
		}

		// Return the Title of the assembly
		internal string AssemblyTitle
		{
			get
			{
				AssemblyTitleAttribute title = (AssemblyTitleAttribute)Array.Find(ExecAssembly.GetCustomAttributes(false), x => x is AssemblyTitleAttribute);
				if (title != null && title.Title != "")
					return title.Title;
				else
					return Path.GetFileNameWithoutExtension(AssemblyFileName);
			}
		}
	}
}
