// Stand-in for the API of the host math program that loads the plug-in, which cannot be had here.
// It holds only the members that the plug-in, its tests and the example call, evaluates nothing
// and encodes no text.
using System;
using System.Collections.Generic;
using System.Globalization;
using SMath.Manager;

namespace SMath.Manager
{
	public enum TermType { Function, Operand }

	public enum FunctionSections { None }

	public enum ArgumentSections { String }

	public interface IPluginLowLevelEvaluationFast : IDisposable
	{
		TermInfo[] GetTermsHandled(SessionProfile sessionProfile);
		void Initialize();
		bool TryEvaluateExpression(SMath.Math.Entry value, Store context, out SMath.Math.Entry result);
	}

	public class SessionProfile
	{
	}

	public class ArgumentInfo
	{
		public ArgumentSections Section;
		public bool Visible;

		public ArgumentInfo(ArgumentSections section, bool visible)
		{
			Section = section;
			Visible = visible;
		}
	}

	public class TermInfo
	{
		public string Text;
		public TermType Type;
		public string Description;
		public FunctionSections Sections;
		public bool Visible;
		public ArgumentInfo[] Arguments;

		public TermInfo(string text, TermType type, string description, FunctionSections sections, bool visible, ArgumentInfo[] arguments)
		{
			Text = text;
			Type = type;
			Description = description;
			Sections = sections;
			Visible = visible;
			Arguments = arguments;
		}
	}

	public class ProgramInfo
	{
		public string Title = "Host math program (stand-in)";
		public Version Version = new Version(1, 0);
	}

	public static class GlobalProfile
	{
		public static readonly ProgramInfo Info = new ProgramInfo();
	}

	public class Term
	{
		public string Text;
		public TermType Type;
		public int ArgsCount;

		public Term(string text, TermType type, int argsCount)
		{
			Text = text;
			Type = type;
			ArgsCount = argsCount;
		}
	}

	public class Store
	{
		// The worksheet's path
		public string FileName;
	}
}

namespace SMath.Math
{
	public static class Functions
	{
		// mat(cells in reading order..., rows, columns)
		public const string Mat = "mat";
	}

	public class Entry
	{
		public TermType Type;
		public string Text;
		public int ArgsCount;
		public List<Entry> Items = new List<Entry>();

		// Builds the tree from terms in postfix order: a function of n arguments takes the n entries before it.
		public static Entry Create(Term[] terms)
		{
			var stack = new List<Entry>();
			foreach (Term term in terms)
			{
				var entry = new Entry { Type = term.Type, Text = term.Text, ArgsCount = term.ArgsCount };
				entry.Items.AddRange(stack.GetRange(stack.Count - term.ArgsCount, term.ArgsCount));
				stack.RemoveRange(stack.Count - term.ArgsCount, term.ArgsCount);
				stack.Add(entry);
			}
			return stack[stack.Count - 1];
		}

		public Entry ToEntry()
		{
			return this;
		}

		public override string ToString()
		{
			return Type == TermType.Function ? Text + "(" + String.Join(", ", Items) + ")" : Text;
		}
	}

	public static class Computation
	{
		// The stand-in evaluates nothing: the argument comes back as it was given.
		public static Entry Preprocessing(Entry value, Store context)
		{
			return value;
		}

		public static Entry SymbolicCalculation(Entry value, Store context)
		{
			return value;
		}
	}

	public static class TermsConverter
	{
		// The terms of one operand, which is all that the plug-in hands it
		public static Term[] ToTerms(string text)
		{
			return new Term[] { new Term(text, TermType.Operand, 0) };
		}

		public static string DecodeText(string text)
		{
			return text;
		}
	}
}

namespace SMath.Math.Numeric
{
	public class TDouble
	{
		public double Value;

		public Term[] ToTerms()
		{
			return SMath.Math.TermsConverter.ToTerms(Value.ToString(CultureInfo.InvariantCulture));
		}
	}

	public class TNumber
	{
		public TDouble obj;

		public TNumber(double value)
		{
			obj = new TDouble { Value = value };
		}
	}
}
