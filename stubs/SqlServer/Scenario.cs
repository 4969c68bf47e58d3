// Stand-in for SQL Server used by the tests and the README's example (stubs/SqlServer, see Program.cs for the scenario
// format). This file: the scenario file read into logins, databases and entries, and the choice of an entry for a request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
	class ScenarioException : Exception
	{
		public ScenarioException(string message) : base(message)
		{
		}
	}

	class Login
	{
		public string Name;
		public string Password;
		public string Database;
	}

	// One result set of an answer: columns and rows (a row's values as text, null for NULL).
	class ResultSet
	{
		public List<string> Names = new List<string>();
		public List<SqlType> Types = new List<SqlType>();
		public List<string[]> Rows = new List<string[]>();
	}

	// An error or info message of an answer.
	class ServerMessage
	{
		public int Number;
		public int State = 1;
		public int Severity;
		public string Text;
	}

	// An entry: which requests it answers and the answer.
	class Entry
	{
		public string File;
		public int Line;
		public bool IsRpc;
		public string Pattern;
		public string Database;
		public List<KeyValuePair<string, string>> Matches = new List<KeyValuePair<string, string>>();
		public bool Once;
		public bool Used;
		public int Delay;
		public List<object> Items = new List<object>();
		public List<KeyValuePair<string, string>> Outputs = new List<KeyValuePair<string, string>>();
		public int? Return;
		public long? RowCount;

		public string Where
		{
			get { return Path.GetFileName(File) + ":" + Line; }
		}

		bool IsWildcard
		{
			get { return Pattern.StartsWith("*") || Pattern.EndsWith("*"); }
		}

		// Higher for more particular entries: more match lines, then a database, then no wildcard.
		public int Rank
		{
			get { return Matches.Count * 4 + (Database != null ? 2 : 0) + (IsWildcard ? 0 : 1); }
		}

		public bool Answers(Request request, string database)
		{
			if (Database != null && !string.Equals(Database, database, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
			if (IsRpc)
			{
				if (request.Name == null || !Scenario.NameMatches(Pattern, request.Name))
				{
					return false;
				}
			}
			else if (request.Text == null || !Scenario.Glob(Scenario.Normalize(Pattern), Scenario.Normalize(request.Text)))
			{
				return false;
			}
			foreach (KeyValuePair<string, string> match in Matches)
			{
				Parameter p = request.Find(match.Key);
				if (p == null)
				{
					return false;
				}
				if (match.Value == null ? p.Text != null : p.Text == null || !Scenario.Glob(match.Value.ToLowerInvariant(), p.Text.ToLowerInvariant()))
				{
					return false;
				}
			}
			return true;
		}
	}

	class Scenario
	{
		public string ServerName = "STANDIN";
		public int[] Version = { 9, 0, 3042 };
		public List<Login> Logins = new List<Login>();
		public List<string> Databases = new List<string>();
		public List<Entry> Entries = new List<Entry>();

		public static Scenario Load(string path)
		{
			Scenario scenario = new Scenario();
			scenario.Read(Path.GetFullPath(path), 0);
			return scenario;
		}

		void Read(string path, int depth)
		{
			if (depth > 10)
			{
				throw new ScenarioException(path + ": includes nest too deep");
			}
			string[] lines;
			try
			{
				lines = File.ReadAllLines(path);
			}
			catch (IOException e)
			{
				throw new ScenarioException("cannot read scenario " + path + ": " + e.Message);
			}
			Entry entry = null;
			ResultSet set = null;
			for (int i = 0; i < lines.Length; i++)
			{
				string line = lines[i].Trim();
				if (line == "" || line.StartsWith("#") || line.StartsWith("--"))
				{
					continue;
				}
				string where = Path.GetFileName(path) + ":" + (i + 1) + ": ";
				int space = line.IndexOfAny(new[] { ' ', '\t' });
				string word = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
				string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
				try
				{
					switch (word)
					{
						case "server":
							ServerName = Required(rest);
							continue;
						case "version":
							Version = Required(rest).Split('.').Select(int.Parse).ToArray();
							if (Version.Length != 3)
							{
								throw new FormatException("version is major.minor.build");
							}
							continue;
						case "login":
							string[] login = Words(rest);
							if (login.Length < 2 || login.Length > 3)
							{
								throw new FormatException("login NAME PASSWORD [DATABASE]");
							}
							Logins.Add(new Login { Name = login[0], Password = login[1], Database = login.Length > 2 ? login[2] : null });
							continue;
						case "database":
							Databases.AddRange(Words(rest));
							continue;
						case "include":
							Read(Path.Combine(Path.GetDirectoryName(path), Required(rest)), depth + 1);
							entry = null;
							continue;
						case "rpc":
						case "batch":
							entry = new Entry { File = path, Line = i + 1, IsRpc = word == "rpc", Pattern = Required(rest) };
							set = null;
							Entries.Add(entry);
							continue;
					}
					if (entry == null)
					{
						throw new FormatException("'" + word + "' outside an entry (entries start with rpc or batch)");
					}
					switch (word)
					{
						case "+":
							if (entry.IsRpc || entry.Items.Count > 0 || entry.Matches.Count > 0)
							{
								throw new FormatException("'+' continues the text of a batch line");
							}
							entry.Pattern += " " + rest;
							break;
						case "db":
							entry.Database = Required(rest);
							break;
						case "match":
							entry.Matches.Add(NameValue(rest));
							break;
						case "once":
							entry.Once = true;
							break;
						case "delay":
							entry.Delay = int.Parse(Required(rest));
							break;
						case "columns":
							set = new ResultSet();
							foreach (string column in Columns(rest))
							{
								int colon = column.LastIndexOf(':');
								if (colon < 0)
								{
									throw new FormatException("column '" + column + "' is name:type");
								}
								set.Names.Add(column.Substring(0, colon).Trim('[', ']'));
								string type = column.Substring(colon + 1);
								set.Types.Add(SqlType.Parse(type.TrimEnd('!')));
								set.Types[set.Types.Count - 1].NotNull = type.EndsWith("!");
							}
							entry.Items.Add(set);
							break;
						case "row":
							if (set == null)
							{
								throw new FormatException("row before columns");
							}
							string[] values = Fields(rest);
							if (values.Length != set.Types.Count)
							{
								throw new FormatException(values.Length + " values for " + set.Types.Count + " columns");
							}
							for (int c = 0; c < values.Length; c++)
							{
								CheckValue(set.Types[c], values[c]);
							}
							set.Rows.Add(values);
							break;
						case "output":
							entry.Outputs.Add(NameValue(rest));
							break;
						case "return":
							entry.Return = int.Parse(Required(rest));
							break;
						case "rowcount":
							entry.RowCount = long.Parse(Required(rest));
							break;
						case "error":
						case "info":
							entry.Items.Add(ParseMessage(word == "error", rest));
							break;
						default:
							throw new FormatException("unknown line '" + word + "'");
					}
				}
				catch (ScenarioException)
				{
					throw;
				}
				catch (Exception e)
				{
					throw new ScenarioException(where + e.Message);
				}
			}
		}

		static string Required(string rest)
		{
			if (rest == "")
			{
				throw new FormatException("value missing");
			}
			return rest;
		}

		static string[] Words(string rest)
		{
			return rest.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
		}

		// @name = value (value escaped as in rows, NULL for NULL).
		static KeyValuePair<string, string> NameValue(string rest)
		{
			int eq = rest.IndexOf('=');
			if (eq < 0)
			{
				throw new FormatException("@name = value");
			}
			return new KeyValuePair<string, string>(rest.Substring(0, eq).Trim(), Value(rest.Substring(eq + 1).Trim()));
		}

		// error NUMBER CLASS [state=N] message / info NUMBER message
		static ServerMessage ParseMessage(bool error, string rest)
		{
			Match m = error ? Regex.Match(rest, @"^(\d+)\s+(\d+)\s+(?:state=(\d+)\s+)?(.*)$") : Regex.Match(rest, @"^(\d+)\s+()()(.*)$");
			if (!m.Success)
			{
				throw new FormatException(error ? "error NUMBER CLASS [state=N] message" : "info NUMBER message");
			}
			ServerMessage message = new ServerMessage { Number = int.Parse(m.Groups[1].Value), Text = Value(m.Groups[4].Value) ?? "NULL" };
			message.Severity = error ? int.Parse(m.Groups[2].Value) : 0;
			if (m.Groups[3].Value != "")
			{
				message.State = int.Parse(m.Groups[3].Value);
			}
			if (error && (message.Severity < 11 || message.Severity > 25))
			{
				throw new FormatException("an error's class is 11 to 25 (use info below)");
			}
			return message;
		}

		// Splits a columns line at blanks outside () and [].
		static List<string> Columns(string rest)
		{
			List<string> columns = new List<string>();
			StringBuilder current = new StringBuilder();
			int depth = 0;
			foreach (char c in rest)
			{
				if (c == '(' || c == '[')
				{
					depth++;
				}
				else if (c == ')' || c == ']')
				{
					depth--;
				}
				if ((c == ' ' || c == '\t') && depth == 0)
				{
					if (current.Length > 0)
					{
						columns.Add(current.ToString());
					}
					current.Clear();
				}
				else
				{
					current.Append(c);
				}
			}
			if (current.Length > 0)
			{
				columns.Add(current.ToString());
			}
			return columns;
		}

		// Splits a row at | not escaped by \, each value trimmed and unescaped.
		static string[] Fields(string rest)
		{
			List<string> fields = new List<string>();
			int start = 0;
			for (int i = 0; i <= rest.Length; i++)
			{
				if (i == rest.Length || rest[i] == '|')
				{
					fields.Add(Value(rest.Substring(start, i - start).Trim()));
					start = i + 1;
				}
				else if (rest[i] == '\\')
				{
					i++;
				}
			}
			return fields.ToArray();
		}

		// NULL is null; \n \r \t \s are newline, return, tab and space; \ before any other character keeps it (\| \\ \NULL).
		public static string Value(string raw)
		{
			if (raw == "NULL")
			{
				return null;
			}
			StringBuilder s = new StringBuilder();
			for (int i = 0; i < raw.Length; i++)
			{
				char c = raw[i];
				if (c == '\\' && i + 1 < raw.Length)
				{
					c = raw[++i];
					c = c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c == 's' ? ' ' : c;
				}
				s.Append(c);
			}
			return s.ToString();
		}

		static void CheckValue(SqlType type, string value)
		{
			if (value != null)
			{
				type.WriteValue(new TdsWriter(), value);
			}
		}

		// Whitespace runs made one blank, lower case, without trailing semicolons.
		public static string Normalize(string text)
		{
			return Regex.Replace(text, @"\s+", " ").Trim().TrimEnd(';', ' ').ToLowerInvariant();
		}

		// Exact match, or with a * at the end (starts with), at the start (ends with) or at both (contains); both lower case.
		public static bool Glob(string pattern, string text)
		{
			if (pattern == "*")
			{
				return true;
			}
			bool head = pattern.StartsWith("*"), tail = pattern.EndsWith("*");
			string core = pattern.Substring(head ? 1 : 0, pattern.Length - (head ? 1 : 0) - (tail ? 1 : 0));
			return head && tail ? text.Contains(core) : tail ? text.StartsWith(core, StringComparison.Ordinal)
				: head ? text.EndsWith(core, StringComparison.Ordinal) : text == core;
		}

		// A procedure name without brackets or quotes, lower case.
		public static string PlainName(string name)
		{
			return name.Replace("[", "").Replace("]", "").Replace("\"", "").Trim().ToLowerInvariant();
		}

		// sp_x answers [dbo].[sp_x] and sys.sp_x: a pattern of k dotted parts is compared with the name's last k parts.
		public static bool NameMatches(string pattern, string name)
		{
			string p = PlainName(pattern);
			string[] parts = PlainName(name).Split('.');
			int k = Math.Min(parts.Length, p.Split('.').Length);
			return Glob(p, string.Join(".", parts.Skip(parts.Length - k)));
		}

		// The answering entry: the most particular of those that answer; in a tie the first in the file. Once-entries that
		// have answered are passed over.
		public Entry Find(Request request, string database)
		{
			lock (this)
			{
				Entry best = null;
				foreach (Entry entry in Entries)
				{
					if ((entry.Once && entry.Used) || !entry.Answers(request, database))
					{
						continue;
					}
					if (best == null || entry.Rank > best.Rank)
					{
						best = entry;
					}
				}
				if (best != null && best.Once)
				{
					best.Used = true;
				}
				return best;
			}
		}
	}
}
