/*
 * Runs the plug-in against SQLite files in a fresh temporary folder, calling it only through
 * TryEvaluateExpression with postfix terms, as the host does. xUnit builds a new instance for each
 * test, so each test gets its own plug-in and folder. Dispose releases the plug-in before the
 * folder is deleted. The tests check the declared function, the restoring of the library, the
 * matrix layout of results, path resolution and how long connections live.
 */
using System;
using System.IO;
using SMath.Manager;
using SMath.Math;
using Xunit;

namespace SQLitePlugin.Tests
{
	// One class: the tests share the plug-in's folder and its log.
	public class SQLitePluginTests : IDisposable
	{
		private readonly SQLitePlugin plugin = new SQLitePlugin();
		/// <summary>
		/// A random name under the temp folder, so runs don't share files.
		/// </summary>
		private readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
		/// <summary>
		/// The folder the plug-in assembly was loaded from, which holds the library copy and the
		/// log.
		/// </summary>
		private readonly string pluginDir = Path.GetDirectoryName(new Uri(typeof(SQLitePlugin).Assembly.CodeBase).LocalPath);

		public SQLitePluginTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			// The plug-in is disposed first so its open connections let go of the files before the
			// folder is removed.
			plugin.Dispose();
			Directory.Delete(dir, true);
		}

		// Calls the plug-in as the host does, with the entry name(path, query, ...)
		private Entry Evaluate(string name, Store store, params string[] args)
		{
			// Arguments come first and the function last, since Entry.Create reads postfix order:
			// two arguments give "path", "query", then name with a count of 2.
			var terms = new Term[args.Length + 1];
			for (int i = 0; i < args.Length; i++)
				terms[i] = new Term("\"" + args[i] + "\"", TermType.Operand, 0);
			terms[args.Length] = new Term(name, TermType.Function, args.Length);
			Entry result;
			// Null marks an expression the plug-in declined.
			return plugin.TryEvaluateExpression(Entry.Create(terms), store, out result) ? result : null;
		}

		private string Query(string path, string query, string worksheet = null)
		{
			// An unhandled call gives null here, so ToString throws.
			return Evaluate("SQLiteQuery", new Store { FileName = worksheet }, path, query).ToString();
		}

		private string NewDatabase(string name)
		{
			string path = Path.Combine(dir, name);
			// The plug-in does not create missing files, so VACUUM INTO from an in-memory database
			// writes an empty one.
			Query(":memory:", "vacuum into '" + path + "'");
			return path;
		}

		[Fact]
		public void GetTermsHandledDeclaresSQLiteQueryWithTwoStringArguments()
		{
			TermInfo term = Assert.Single(plugin.GetTermsHandled(new SessionProfile()));
			Assert.Equal("SQLiteQuery", term.Text);
			Assert.Equal(TermType.Function, term.Type);
			Assert.Equal(new[] { ArgumentSections.String, ArgumentSections.String }, Array.ConvertAll(term.Arguments, a => a.Section));
		}

		[Fact]
		public void InitializeWritesTheLogAndRestoresTheLibrary()
		{
			string library = Path.Combine(pluginDir, "System.Data.SQLite.dll");
			long length = new FileInfo(library).Length;
			// Initialize must put the file back after it is deleted, and must also replace a copy
			// of another length.
			File.Delete(library);
			plugin.Initialize();
			Assert.Equal(length, new FileInfo(library).Length);
			Assert.True(File.Exists(Path.Combine(pluginDir, "SQLitePlugin.log")));

			File.WriteAllText(library, "another length");
			plugin.Initialize();
			Assert.Equal(length, new FileInfo(library).Length);
		}

		[Fact]
		public void SQLiteQueryReturnsAMatrixOrAPlainValue()
		{
			string path = NewDatabase("a.db");
			Query(path, "create table t (n real, s text, b blob)");
			Query(path, "insert into t values (1.5, 'x', x'00'), (2, 'y', x'01')");
			// Cells come in reading order, then the row and column counts; a blob comes back as
			// "undef".
			Assert.Equal("mat(1.5, \"x\", \"undef\", 2, \"y\", \"undef\", 2, 3)", Query(path, "select * from t"));
			Assert.Equal("mat(1.5, 2, 2, 1)", Query(path, "select n from t"));
			Assert.Equal("mat(\"y\", 2, 1, 2)", Query(path, "select s, n from t where s = 'y'"));
			// A single cell is returned as a plain value, not as a 1 by 1 matrix.
			Assert.Equal("2", Query(path, "select n from t where s = 'y'"));
			Assert.Equal("mat(0, 0)", Query(path, "select * from t where 0"));
		}

		[Fact]
		public void SQLiteQueryFindsTheDatabaseFile()
		{
			NewDatabase("b.db");
			Environment.SetEnvironmentVariable("SQLITE_TEST_DIR", dir);
			// %NAME% is expanded from the environment, and a relative path is taken from the
			// worksheet's folder.
			Assert.Equal("1", Query("%SQLITE_TEST_DIR%/b.db", "select 1"));
			Assert.Equal("2", Query("b.db", "select 2", Path.Combine(dir, "sheet.sm")));

			string missing = Path.Combine(dir, "missing.db");
			Assert.ThrowsAny<Exception>(() => Query(missing, "select 1"));
			Assert.False(File.Exists(missing));
		}

		[Fact]
		public void OnlySQLiteQueryOfTwoArgumentsIsHandled()
		{
			Assert.Null(Evaluate("SQLiteQuery", new Store(), ":memory:"));
			Assert.Null(Evaluate("Other", new Store(), ":memory:", "select 1"));
		}

		[Fact]
		public void ConnectionsAreKeptUntilDispose()
		{
			plugin.Initialize();
			Query(":memory:", "create table kept (n)");
			// The table made by the previous call is still there, so the same in-memory connection
			// was reused.
			Assert.Equal("mat(0, 0)", Query(":memory:", "select * from kept"));
			string path = NewDatabase("w.db");
			Assert.Equal("\"wal\"", Query(path, "pragma journal_mode = wal"));
			Query(path, "create table t (n)");

			plugin.Dispose();
			Assert.False(File.Exists(Path.Combine(pluginDir, "SQLitePlugin.log")));
			// The last connection to close removes the write-ahead log, unless a statement is left open.
			Assert.False(File.Exists(path + "-wal"));
			// After Dispose the kept table no longer answers.
			Assert.ThrowsAny<Exception>(() => Query(":memory:", "select * from kept"));
		}
	}
}
