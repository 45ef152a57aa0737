using System;
using SMath.Manager;
using SMath.Math;

namespace Example
{
	// Plays the part of the host math program: loads the plug-in, evaluates SQLiteQuery(database, query) and prints the result.
	static class Program
	{
		static void Main(string[] args)
		{
			if (args.Length < 2)
			{
				Console.WriteLine("Usage: mono Example.exe <database> <query> [worksheet]");
				return;
			}

			using (var plugin = new SQLitePlugin.SQLitePlugin())
			{
				plugin.Initialize();
				foreach (TermInfo term in plugin.GetTermsHandled(new SessionProfile()))
					Console.WriteLine("{0}{1}", term.Text, term.Description);

				Entry value = Entry.Create(new Term[] {
					new Term("\"" + args[0] + "\"", TermType.Operand, 0),
					new Term("\"" + args[1] + "\"", TermType.Operand, 0),
					new Term("SQLiteQuery", TermType.Function, 2) });
				// A relative database path is taken from the worksheet's folder
				var store = new Store { FileName = args.Length > 2 ? args[2] : null };
				try
				{
					Entry result;
					plugin.TryEvaluateExpression(value, store, out result);
					Console.WriteLine("{0} = {1}", value, result);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
				}
			}
		}
	}
}
