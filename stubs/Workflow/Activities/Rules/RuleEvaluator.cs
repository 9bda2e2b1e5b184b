// Part of the stand-in for Windows Workflow Foundation's rules engine, which Mono doesn't have:
// reads and runs the text of a condition or action against the object the rules run on. It knows
// literals (numbers, "strings", 'c', true, false, null), this, type names for static members,
// member access, calls, indexers, ! - * / % + - < > <= >= == != && || and brackets, and as an
// action an assignment "target = value" or an expression whose value is dropped.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace System.Workflow.Activities.Rules
{
	/// <summary>
	/// Parses by recursive descent, with one method per precedence level from || down to literals,
	/// and keeps its place in pos. The run flag lets the right side of &amp;&amp; and || be read
	/// without being evaluated once the left side decides the result, so the skipped parts read no
	/// member and call no method. Execute looks for a single = that is outside quotes and is not
	/// part of ==, !=, &lt;= or &gt;=. It evaluates the value before the owner, then sets a
	/// property, or else a field, by reflection, converting with Convert.ChangeType. It returns the
	/// member name only when the owner is this. Comparisons and numeric equality go through double.
	/// Whole-number arithmetic runs in long and narrows back to int when the result fits, so
	/// 2147483647 + 1 gives the long 2147483648. Calls take the first public method of that name
	/// whose parameters fit the arguments. Type names are resolved first in the assembly of this.
	/// They are cached, misses included, in one dictionary shared by all instances under a lock.
	/// </summary>
	internal class RuleEvaluator
	{
		private static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();
		private readonly string text;
		private readonly object thisObject;
		private int pos;

		public RuleEvaluator(string text, object thisObject)
		{
			this.text = text;
			this.thisObject = thisObject;
		}

		public object Evaluate()
		{
			object value = Or(true);
			Expect(null);
			return value;
		}

		/// <summary>
		/// Runs an action; returns the member of this that it assigns, or null.
		/// </summary>
		public string Execute()
		{
			int eq = FindAssignment();
			if (eq < 0)
			{
				Evaluate();
				return null;
			}
			string target = text.Substring(0, eq).Trim();
			int dot = target.LastIndexOf('.');
			object value = new RuleEvaluator(text.Substring(eq + 1), thisObject).Evaluate();
			object owner = new RuleEvaluator(target.Substring(0, dot), thisObject).Evaluate();
			string name = target.Substring(dot + 1).Trim();
			Type type = owner as Type ?? owner.GetType();
			PropertyInfo p = type.GetProperty(name);
			if (p != null) p.SetValue(owner is Type ? null : owner, Convert(value, p.PropertyType));
			else type.GetField(name).SetValue(owner is Type ? null : owner, Convert(value, type.GetField(name).FieldType));
			return target.Substring(0, dot).Trim() == "this" ? name : null;
		}

		private int FindAssignment()
		{
			char quote = ' ';
			for (int i = 1; i < text.Length; i++)
			{
				if (quote == ' ' && (text[i] == '"' || text[i] == '\'')) quote = text[i];
				else if (text[i] == quote && text[i - 1] != '\\') quote = ' ';
				else if (quote == ' ' && text[i] == '=' && (i + 1 >= text.Length || text[i + 1] != '=') && "=!<>".IndexOf(text[i - 1]) < 0) return i;
			}
			return -1;
		}

		private object Or(bool run)
		{
			object a = And(run);
			while (Accept("||"))
			{
				bool left = run && (bool) a;
				object b = And(run && !left);
				a = run && (left || (bool) b);
			}
			return a;
		}

		private object And(bool run)
		{
			object a = Equality(run);
			while (Accept("&&"))
			{
				bool left = run && (bool) a;
				object b = Equality(run && left);
				a = run && left && (bool) b;
			}
			return a;
		}

		private object Equality(bool run)
		{
			object a = Relation(run);
			while (true)
			{
				bool equal = Accept("==");
				if (!equal && !Accept("!=")) return a;
				object b = Relation(run);
				a = run && AreEqual(a, b) == equal;
			}
		}

		private object Relation(bool run)
		{
			object a = Sum(run);
			while (true)
			{
				string op = Accept("<=") ? "<=" : Accept(">=") ? ">=" : Accept("<") ? "<" : Accept(">") ? ">" : null;
				if (op == null) return a;
				object b = Sum(run);
				if (!run) continue;
				int c = ToDouble(a).CompareTo(ToDouble(b));
				a = op == "<" ? c < 0 : op == ">" ? c > 0 : op == "<=" ? c <= 0 : c >= 0;
			}
		}

		private object Sum(bool run)
		{
			object a = Product(run);
			while (true)
			{
				if (Accept("+"))
				{
					object b = Product(run);
					a = !run ? null : a is string || b is string ? (object) (a + "" + b) : Arithmetic('+', a, b);
				}
				else if (Accept("-")) a = run ? Arithmetic('-', a, Product(true)) : Product(false);
				else return a;
			}
		}

		private object Product(bool run)
		{
			object a = Unary(run);
			while (true)
			{
				char op = Accept("*") ? '*' : Accept("/") ? '/' : Accept("%") ? '%' : ' ';
				if (op == ' ') return a;
				object b = Unary(run);
				if (run) a = Arithmetic(op, a, b);
			}
		}

		private object Unary(bool run)
		{
			if (Accept("!"))
			{
				object a = Unary(run);
				return run ? !(bool) a : (object) null;
			}
			if (Accept("-"))
			{
				object a = Unary(run);
				return run ? Arithmetic('-', 0, a) : null;
			}
			return Postfix(run);
		}

		private object Postfix(bool run)
		{
			object a = Primary(run);
			while (true)
			{
				if (Accept("."))
				{
					string name = Identifier();
					if (Accept("("))
					{
						List<object> args = Arguments(run, ")");
						a = run ? Call(a, name, args) : null;
					}
					else a = run ? Member(a, name) : null;
				}
				else if (Accept("["))
				{
					List<object> args = Arguments(run, "]");
					a = !run ? null : a is Array ? ((Array) a).GetValue(args.Select(x => (int) ToDouble(x)).ToArray()) : Call(a, "get_Item", args);
				}
				else return a;
			}
		}

		private List<object> Arguments(bool run, string close)
		{
			List<object> args = new List<object>();
			if (Accept(close)) return args;
			do
			{
				args.Add(Or(run));
			} while (Accept(","));
			Expect(close);
			return args;
		}

		private object Primary(bool run)
		{
			SkipSpace();
			if (pos >= text.Length) throw Error("an expression");
			char c = text[pos];
			if (Accept("("))
			{
				object a = Or(run);
				Expect(")");
				return a;
			}
			if (c == '"' || c == '\'')
			{
				int end = pos + 1;
				System.Text.StringBuilder s = new System.Text.StringBuilder();
				for (; end < text.Length && text[end] != c; end++)
				{
					if (text[end] == '\\') end++;
					s.Append(text[end]);
				}
				pos = end + 1;
				return c == '"' ? (object) s.ToString() : s[0];
			}
			if (char.IsDigit(c))
			{
				int start = pos;
				while (pos < text.Length && (char.IsDigit(text[pos]) || text[pos] == '.')) pos++;
				string number = text.Substring(start, pos - start);
				return number.Contains(".") ? (object) double.Parse(number, CultureInfo.InvariantCulture) : int.Parse(number);
			}
			string name = Identifier();
			switch (name)
			{
				case "this": return thisObject;
				case "true": return true;
				case "false": return false;
				case "null": return null;
			}
			// A type name, possibly after its namespace, for its static members.
			while (FindType(name) == null && Accept("."))
			{
				name += "." + Identifier();
			}
			return FindType(name) ?? throw Error("a known type for " + name);
		}

		/// <summary>
		/// The type of the full or the plain name, looked for first in the assembly of this.
		/// </summary>
		private Type FindType(string name)
		{
			lock (types)
			{
				if (!types.TryGetValue(name, out Type type))
				{
					Assembly own = thisObject.GetType().Assembly;
					foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies().OrderBy(a => a != own))
					{
						Type[] all;
						try
						{
							all = assembly.GetTypes();
						}
						catch (ReflectionTypeLoadException e)
						{
							all = e.Types.Where(t => t != null).ToArray();
						}
						type = all.FirstOrDefault(t => t.FullName == name) ?? all.FirstOrDefault(t => t.Name == name && t.IsPublic);
						if (type != null) break;
					}
					types[name] = type;
				}
				return type;
			}
		}

		private static object Member(object owner, string name)
		{
			Type type = owner as Type ?? owner.GetType();
			BindingFlags flags = BindingFlags.Public | (owner is Type ? BindingFlags.Static : BindingFlags.Instance);
			object target = owner is Type ? null : owner;
			PropertyInfo p = type.GetProperty(name, flags);
			if (p != null) return p.GetValue(target);
			FieldInfo f = type.GetField(name, flags);
			if (f != null) return f.GetValue(target);
			throw new InvalidOperationException(type.Name + " has no member " + name);
		}

		private static object Call(object owner, string name, List<object> args)
		{
			Type type = owner as Type ?? owner.GetType();
			BindingFlags flags = BindingFlags.Public | (owner is Type ? BindingFlags.Static : BindingFlags.Instance);
			foreach (MethodInfo m in type.GetMethods(flags).Where(m => m.Name == name))
			{
				ParameterInfo[] ps = m.GetParameters();
				if (ps.Length != args.Count || !ps.Select((p, i) => Fits(args[i], p.ParameterType)).All(x => x)) continue;
				return m.Invoke(owner is Type ? null : owner, ps.Select((p, i) => Convert(args[i], p.ParameterType)).ToArray());
			}
			throw new InvalidOperationException(type.Name + " has no method " + name + " for these arguments");
		}

		private static bool Fits(object value, Type type)
		{
			if (value == null) return !type.IsValueType;
			return type.IsInstanceOfType(value) || value is IConvertible && type.IsPrimitive && !(value is string) && !(value is bool);
		}

		private static object Convert(object value, Type type)
		{
			return value == null || type.IsInstanceOfType(value) ? value : System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
		}

		private static bool IsNumber(object a)
		{
			return a is IConvertible && !(a is string) && !(a is bool) && !(a is char) && !(a is DateTime);
		}

		private static bool AreEqual(object a, object b)
		{
			return IsNumber(a) && IsNumber(b) ? ToDouble(a) == ToDouble(b) : Equals(a, b);
		}

		private static double ToDouble(object a)
		{
			return System.Convert.ToDouble(a, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Whole numbers stay whole; anything else is computed in double.
		/// </summary>
		private static object Arithmetic(char op, object a, object b)
		{
			if (a is double || b is double || a is float || b is float || a is decimal || b is decimal)
			{
				double x = ToDouble(a), y = ToDouble(b);
				return op == '+' ? x + y : op == '-' ? x - y : op == '*' ? x * y : op == '/' ? x / y : x % y;
			}
			long u = System.Convert.ToInt64(a), v = System.Convert.ToInt64(b);
			long r = op == '+' ? u + v : op == '-' ? u - v : op == '*' ? u * v : op == '/' ? u / v : u % v;
			return r >= int.MinValue && r <= int.MaxValue ? (object) (int) r : r;
		}

		private string Identifier()
		{
			SkipSpace();
			int start = pos;
			while (pos < text.Length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_')) pos++;
			if (pos == start) throw Error("a name");
			return text.Substring(start, pos - start);
		}

		private bool Accept(string token)
		{
			SkipSpace();
			if (string.CompareOrdinal(text, pos, token, 0, token.Length) != 0) return false;
			pos += token.Length;
			return true;
		}

		private void Expect(string token)
		{
			SkipSpace();
			if (token == null ? pos < text.Length : !Accept(token)) throw Error(token ?? "the end");
		}

		private void SkipSpace()
		{
			while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
		}

		private Exception Error(string expected)
		{
			return new FormatException("Rule \"" + text + "\": expected " + expected + " at " + pos);
		}
	}
}
