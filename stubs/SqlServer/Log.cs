// Stand-in for SQL Server used by the tests and the README's example (stubs/SqlServer, see Program.cs for the scenario
// and log formats). This file: the request log, written one line per request, and LogEntry, which tests use to read it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
	// Writes one line per request: sequence, connection, database, kind, request, answer, separated by tabs; backslash,
	// newline, return and tab inside a field are written \\ \n \r \t.
	class RequestLog : IDisposable
	{
		readonly StreamWriter writer;
		int sequence;

		public RequestLog(string path)
		{
			writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete), new UTF8Encoding(false));
			writer.AutoFlush = true;
		}

		public void Write(int connection, string database, string kind, string request, string answer)
		{
			lock (this)
			{
				writer.WriteLine(string.Join("\t", ++sequence, "c" + connection, Escape(database), kind, Escape(request), Escape(answer)));
			}
		}

		static string Escape(string s)
		{
			return (s ?? "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
		}

		public void Dispose()
		{
			writer.Dispose();
		}
	}

	// One line of the request log, read back. Kind is login, batch, rpc, tm (SqlTransaction's requests), reset,
	// attention. For an rpc, Name is the procedure as sent and Parameters its values by name (@stmt and @params for
	// sp_executesql's first two, #n for other unnamed ones; null for NULL); for a batch, Text is its text; for
	// sp_executesql, Text is its statement; for a login, Name is the user.
	public class LogEntry
	{
		public int Sequence;
		public int Connection;
		public string Database;
		public string Kind;
		public string Name;
		public string Text;
		public string Request;
		public string Answer;
		public string Line;
		public Dictionary<string, string> Parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		public List<string> Outputs = new List<string>();

		public static List<LogEntry> Read(string path)
		{
			List<LogEntry> entries = new List<LogEntry>();
			using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
			{
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					LogEntry entry = Parse(line);
					if (entry != null)
					{
						entries.Add(entry);
					}
				}
			}
			return entries;
		}

		public static LogEntry Parse(string line)
		{
			string[] f = line.Split('\t');
			if (f.Length != 6)
			{
				return null;
			}
			LogEntry e = new LogEntry { Line = line, Database = Unescape(f[2]), Kind = f[3], Request = Unescape(f[4]), Answer = Unescape(f[5]) };
			int.TryParse(f[0], out e.Sequence);
			int.TryParse(f[1].TrimStart('c'), out e.Connection);
			if (e.Kind == "batch")
			{
				e.Text = e.Request;
			}
			else if (e.Kind == "rpc" || e.Kind == "login")
			{
				int at = 0;
				e.Name = Token(e.Request, ref at);
				while (e.Kind == "rpc" && at < e.Request.Length)
				{
					string pair = Token(e.Request, ref at);
					int eq = pair.IndexOf('=');
					if (eq < 0)
					{
						continue;
					}
					string value = pair.Substring(eq + 1);
					value = value == "NULL" ? null : value.StartsWith("'") ? value.Substring(1, value.Length - 2).Replace("''", "'") : value;
					e.Parameters[pair.Substring(0, eq)] = value;
					int next = at;
					if (Token(e.Request, ref next) == "OUTPUT")
					{
						e.Outputs.Add(pair.Substring(0, eq));
						at = next;
					}
				}
				string statement;
				if (e.Parameters.TryGetValue("@stmt", out statement))
				{
					e.Text = statement;
				}
			}
			return e;
		}

		// The next blank-separated token; blanks inside '...' (with '' for ') or [...] do not end it.
		static string Token(string s, ref int at)
		{
			while (at < s.Length && s[at] == ' ')
			{
				at++;
			}
			int start = at;
			bool quoted = false, bracket = false;
			for (; at < s.Length; at++)
			{
				char c = s[at];
				if (quoted)
				{
					if (c == '\'')
					{
						if (at + 1 < s.Length && s[at + 1] == '\'')
						{
							at++;
						}
						else
						{
							quoted = false;
						}
					}
				}
				else if (c == '\'')
				{
					quoted = true;
				}
				else if (c == '[')
				{
					bracket = true;
				}
				else if (c == ']')
				{
					bracket = false;
				}
				else if (c == ' ' && !bracket)
				{
					break;
				}
			}
			return s.Substring(start, at - start);
		}

		static string Unescape(string s)
		{
			StringBuilder b = new StringBuilder();
			for (int i = 0; i < s.Length; i++)
			{
				if (s[i] == '\\' && i + 1 < s.Length)
				{
					char c = s[++i];
					b.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c == 't' ? '\t' : c);
				}
				else
				{
					b.Append(s[i]);
				}
			}
			return b.ToString();
		}

		public override string ToString()
		{
			return Line;
		}
	}
}
