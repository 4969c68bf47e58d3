// Stand-in for SQL Server used by the tests and the README's example (stubs/SqlServer, see Program.cs for the scenario
// format). This file: one client connection, from PRELOGIN and LOGIN7 to its batches, RPCs, transaction requests and
// attentions, each answered from the scenario and written to the log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
	// A parameter of an RPC as it arrived.
	class Parameter
	{
		public string Name;
		public int Ordinal;
		public bool Output;
		public SqlType Type;
		public byte[] Raw;
		public string Text;
	}

	// A request to answer: a batch (Text) or a procedure call (Name, Parameters; for sp_executesql Text is its statement).
	class Request
	{
		public bool IsRpc;
		public string Name;
		public string Text;
		public List<Parameter> Parameters = new List<Parameter>();

		// By name, with or without @, or #n for the n-th parameter.
		public Parameter Find(string name)
		{
			int n;
			if (name.StartsWith("#") && int.TryParse(name.Substring(1), out n))
			{
				return n >= 1 && n <= Parameters.Count ? Parameters[n - 1] : null;
			}
			return Parameters.FirstOrDefault(p => string.Equals(p.Name.TrimStart('@'), name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
		}

		// The request as the log shows it: the procedure and @name=value pairs, or the batch text.
		public string Describe()
		{
			if (!IsRpc)
			{
				return Text;
			}
			StringBuilder s = new StringBuilder(Name);
			foreach (Parameter p in Parameters)
			{
				s.Append(' ').Append(p.Name == "" ? "#" + (p.Ordinal + 1) : p.Name).Append('=').Append(Show(p.Text, p.Type.IsCharacter));
				if (p.Output)
				{
					s.Append(" OUTPUT");
				}
			}
			return s.ToString();
		}

		// NULL, a bare value, or a quoted one ('' for ') when it is text or holds a blank or a quote.
		public static string Show(string text, bool character)
		{
			if (text == null)
			{
				return "NULL";
			}
			if (character || text == "" || text.IndexOfAny(new[] { ' ', '\'', '\t', '\n', '\r' }) >= 0)
			{
				return "'" + text.Replace("'", "''") + "'";
			}
			return text;
		}
	}

	// The client sent an attention while the stand-in was delaying its answer.
	class CancelledException : Exception
	{
		public CancelledException(string message) : base(message)
		{
		}
	}

	class Session
	{
		const int NoAnswer = 50404;
		static long lastDescriptor;

		readonly Scenario scenario;
		readonly RequestLog log;
		readonly Connection connection;
		readonly int number;
		string database = "master";
		string loginDatabase = "master";
		int tranCount;
		long descriptor;

		public Session(Scenario scenario, RequestLog log, System.Net.Sockets.Socket socket, int number)
		{
			this.scenario = scenario;
			this.log = log;
			this.number = number;
			connection = new Connection(socket, 50 + number);
		}

		public void Run()
		{
			try
			{
				if (!Login())
				{
					return;
				}
				while (true)
				{
					Message message = connection.Read();
					if (message == null)
					{
						break;
					}
					Handle(message);
				}
			}
			catch (IOException)
			{
			}
			catch (ObjectDisposedException)
			{
			}
			catch (Exception e)
			{
				Log("failure", "", e.ToString());
			}
			finally
			{
				connection.Close();
			}
		}

		void Log(string kind, string request, string answer)
		{
			log.Write(number, database, kind, request, answer);
		}

		void Send(TdsWriter w)
		{
			connection.Send(Tds.Reply, w.ToArray());
		}

		// PRELOGIN (no encryption, no MARS), then LOGIN7 checked against the scenario's logins.
		bool Login()
		{
			Message message = connection.Read();
			if (message == null)
			{
				return false;
			}
			if (message.Type == Tds.PreLogin)
			{
				TdsWriter p = new TdsWriter();
				int[] tokens = { 0, 1, 2, 4 };
				int[] lengths = { 6, 1, 1, 1 };
				int offset = tokens.Length * 5 + 1;
				for (int i = 0; i < tokens.Length; i++)
				{
					p.Byte(tokens[i]);
					p.Byte(offset >> 8);
					p.Byte(offset);
					p.Byte(0);
					p.Byte(lengths[i]);
					offset += lengths[i];
				}
				p.Byte(0xFF);
				p.Byte(scenario.Version[0]);
				p.Byte(scenario.Version[1]);
				p.Byte(scenario.Version[2] >> 8);
				p.Byte(scenario.Version[2]);
				p.UInt16(0);
				p.Byte(0x02);
				p.Byte(0);
				p.Byte(0);
				Send(p);
				message = connection.Read();
				if (message == null)
				{
					return false;
				}
			}
			if (message.Type != Tds.Login7)
			{
				throw new IOException("expected LOGIN7, got packet type " + message.Type);
			}
			byte[] data = message.Data;
			TdsReader r = new TdsReader(data);
			r.Int32();
			uint tdsVersion = (uint)r.Int32();
			int packetSize = r.Int32();
			r.Bytes(13);
			// A login that asks for integrated security is always refused with 18452 in this stub,
			// whereas SQL Server can accept Windows authentication.
			bool integrated = (r.Byte() & 0x80) != 0;
			r.Bytes(10);
			Func<string> field = () =>
			{
				int off = r.UInt16(), len = r.UInt16();
				return off + len * 2 <= data.Length ? Encoding.Unicode.GetString(data, off, len * 2) : "";
			};
			string host = field();
			string user = field();
			int passwordOffset = r.UInt16(), passwordLength = r.UInt16();
			string application = field();
			field();
			r.UInt16();
			r.UInt16();
			field();
			// The language the client asks for is read and dropped, and the stub always reports
			// us_english, where SQL Server switches the session to the requested language.
			field();
			string requested = field();
			byte[] secret = new byte[Math.Max(0, Math.Min(passwordLength * 2, data.Length - passwordOffset))];
			for (int i = 0; i < secret.Length; i++)
			{
				int b = data[passwordOffset + i] ^ 0xA5;
				secret[i] = (byte)((b >> 4) | (b << 4));
			}
			string password = Encoding.Unicode.GetString(secret);
			string described = string.Format("{0} app={1} host={2} database={3} tds={4:X8} packet={5}", user, Request.Show(application, true),
				Request.Show(host, true), Request.Show(requested, true), tdsVersion, packetSize);

			TdsWriter w = new TdsWriter();
			Login login = scenario.Logins.FirstOrDefault(l => string.Equals(l.Name, user, StringComparison.OrdinalIgnoreCase));
			if (integrated)
			{
				w.Message(18452, 1, 14, "Login failed. The login is from an untrusted domain and cannot be used with Windows authentication.",
					scenario.ServerName, "");
				return LoginFailed(w, "(integrated security)", "error 18452");
			}
			// With no logins in the scenario, any user name and password are let in, whereas SQL
			// Server checks every SQL login's password.
			if (scenario.Logins.Count > 0 && (login == null || login.Password != password))
			{
				w.Message(18456, 1, 14, "Login failed for user '" + user + "'.", scenario.ServerName, "");
				return LoginFailed(w, described, "error 18456");
			}
			string target = requested != "" ? requested : login != null && login.Database != null ? login.Database : "master";
			if (!KnownDatabase(target))
			{
				w.Message(4060, 1, 11, "Cannot open database \"" + target + "\" requested by the login. The login failed.", scenario.ServerName, "");
				w.Message(18456, 1, 14, "Login failed for user '" + user + "'.", scenario.ServerName, "");
				return LoginFailed(w, described, "error 4060");
			}
			database = loginDatabase = target;
			int size = packetSize == 0 ? 4096 : Math.Max(512, Math.Min(32767, packetSize));
			w.EnvChange(Tds.EnvDatabase, database, "master");
			w.Message(5701, 2, 0, "Changed database context to '" + database + "'.", scenario.ServerName, "");
			w.EnvChangeBytes(Tds.EnvCollation, Tds.Collation, new byte[0]);
			w.EnvChange(Tds.EnvLanguage, "us_english", "");
			w.Message(5703, 1, 0, "Changed language setting to us_english.", scenario.ServerName, "");
			TdsWriter ack = new TdsWriter();
			ack.Byte(1);
			// LOGINACK always states TDS 7.4 whatever version the client sent in LOGIN7, where SQL
			// Server answers with the version it settles on with that client.
			ack.Byte((int)(Tds.Version74 >> 24));
			ack.Byte((int)(Tds.Version74 >> 16));
			ack.Byte((int)(Tds.Version74 >> 8));
			ack.Byte((int)Tds.Version74);
			ack.BVarChar("Microsoft SQL Server");
			ack.Byte(scenario.Version[0]);
			ack.Byte(scenario.Version[1]);
			ack.Byte(scenario.Version[2] >> 8);
			ack.Byte(scenario.Version[2]);
			w.LengthToken(Tds.TokenLoginAck, ack);
			w.EnvChange(Tds.EnvPacketSize, size.ToString(), "4096");
			w.Done(Tds.TokenDone, 0, 0, 0);
			Send(w);
			connection.PacketSize = size;
			Log("login", described, "ok, database " + database);
			return true;
		}

		bool LoginFailed(TdsWriter w, string described, string answer)
		{
			w.Done(Tds.TokenDone, Tds.DoneError, 0, 0);
			Send(w);
			Log("login", described, answer);
			return false;
		}

		bool KnownDatabase(string name)
		{
			// With no databases in the scenario any name counts as known, while SQL Server fails
			// with 4060 at login or 911 on USE for a database that does not exist.
			return scenario.Databases.Count == 0 || name.Equals("master", StringComparison.OrdinalIgnoreCase)
				|| scenario.Databases.Any(d => d.Equals(name, StringComparison.OrdinalIgnoreCase));
		}

		void Handle(Message message)
		{
			TdsWriter w = new TdsWriter();
			if ((message.Status & (Tds.StatusReset | Tds.StatusResetSkipTran)) != 0 && message.Type != Tds.Attention)
			{
				bool keepTran = (message.Status & Tds.StatusResetSkipTran) != 0;
				// A reset restores only the database and the transaction count here; SQL Server's
				// reset also restores session options and drops the session's temporary objects.
				database = loginDatabase;
				if (!keepTran)
				{
					tranCount = 0;
				}
				w.EnvChangeBytes(Tds.EnvResetAck, new byte[0], new byte[0]);
				Log("reset", keepTran ? "keep transaction" : "", "database " + database);
			}
			try
			{
				switch (message.Type)
				{
					case Tds.SqlBatch:
						TdsReader r = new TdsReader(message.Data);
						r.SkipAllHeaders();
						Batch(r.Unicode(r.Remaining / 2), w);
						break;
					case Tds.Rpc:
						Rpcs(new TdsReader(message.Data), w);
						break;
					case Tds.TransactionManager:
						TransactionRequest(new TdsReader(message.Data), w);
						break;
					case Tds.Attention:
						w.Done(Tds.TokenDone, Tds.DoneAttention, 0, 0);
						Log("attention", "", "done with attention bit");
						break;
					default:
						w.Message(NoAnswer, 1, 16, "stand-in: packet type " + message.Type + " not supported", scenario.ServerName, "");
						w.Done(Tds.TokenDone, Tds.DoneError, 0, 0);
						Log("unknown", "packet type " + message.Type, "error " + NoAnswer);
						break;
				}
			}
			catch (CancelledException)
			{
				w = new TdsWriter();
				w.Done(Tds.TokenDone, Tds.DoneAttention, 0, 0);
			}
			catch (Exception e) when (!(e is IOException))
			{
				w = new TdsWriter();
				w.Message(NoAnswer, 3, 16, "stand-in: cannot read the request: " + e.Message, scenario.ServerName, "");
				w.Done(Tds.TokenDone, Tds.DoneError, 0, 0);
				Log("failure", "packet type " + message.Type, e.ToString());
			}
			Send(w);
		}

		// A batch: USE, SET and transaction statements are the stand-in's own; anything else is looked up in the scenario.
		void Batch(string text, TdsWriter w)
		{
			string builtIn = BuiltIn(text, w);
			if (builtIn != null)
			{
				Log("batch", text, builtIn);
				return;
			}
			Request request = new Request { Text = text };
			Entry entry = scenario.Find(request, database);
			string answer = entry == null ? Unanswered(w, "batch: " + Clip(text), false) : Answer(entry, request, w, false, false);
			Log("batch", text, answer);
		}

		static string Clip(string text)
		{
			string s = Regex.Replace(text, @"\s+", " ").Trim();
			return s.Length > 200 ? s.Substring(0, 200) + "..." : s;
		}

		static readonly Regex[] Statements =
		{
			new Regex(@"\Guse (\[(?:[^\]]|\]\])+\]|""[^""]+""|[^\s;]+)(?=$|[ ;])", RegexOptions.IgnoreCase),
			new Regex(@"\Gset transaction isolation level (?:read committed|read uncommitted|repeatable read|serializable|snapshot)(?=$|[ ;])", RegexOptions.IgnoreCase),
			new Regex(@"\Gset (?!@)\w+(?: ?, ?\w+)* (?:on|off)(?=$|[ ;])", RegexOptions.IgnoreCase),
			new Regex(@"\Gset (?:lock_timeout|deadlock_priority|textsize|rowcount|language|dateformat|datefirst|query_governor_cost_limit) [^\s;]+(?=$|[ ;])", RegexOptions.IgnoreCase),
			new Regex(@"\G(begin) tran(?:saction)?(?: [^\s;]+(?= ?;| ?$))?(?=$|[ ;])", RegexOptions.IgnoreCase),
			new Regex(@"\G(commit|rollback)(?: (?:transaction|tran|work))?(?: (?!if\b|begin\b|set\b|use\b)[^\s;]+(?= ?;| ?$))?(?=$|[ ;])", RegexOptions.IgnoreCase),
			new Regex(@"\Gif @@trancount ?> ?0 (commit|rollback)(?: (?:transaction|tran|work))?(?=$|[ ;])", RegexOptions.IgnoreCase),
			new Regex(@"\Gsave tran(?:saction)? [^\s;]+(?=$|[ ;])", RegexOptions.IgnoreCase),
		};

		// Answers a batch made only of USE, SET and transaction statements; null when it holds anything else.
		string BuiltIn(string text, TdsWriter w)
		{
			string s = Regex.Replace(text, @"\s+", " ").Trim();
			List<Match> found = new List<Match>();
			int at = 0;
			while (true)
			{
				while (at < s.Length && (s[at] == ' ' || s[at] == ';'))
				{
					at++;
				}
				if (at >= s.Length)
				{
					break;
				}
				Match m = Statements.Select(x => x.Match(s, at)).FirstOrDefault(x => x.Success && (x.Index + x.Length == s.Length
					|| s[x.Index + x.Length] == ' ' || s[x.Index + x.Length] == ';'));
				if (m == null)
				{
					return null;
				}
				found.Add(m);
				at = m.Index + m.Length;
			}
			if (found.Count == 0)
			{
				return null;
			}
			List<string> done = new List<string>();
			foreach (Match m in found)
			{
				string statement = m.Value.ToLowerInvariant();
				string verb = m.Groups[1].Value.ToLowerInvariant();
				// SET statements and SAVE TRANSACTION match no branch below and change nothing
				// here, whereas SQL Server applies the option or records the savepoint.
				if (statement.StartsWith("use "))
				{
					string name = m.Groups[1].Value;
					name = name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name.Trim('"');
					if (!KnownDatabase(name))
					{
						return Fail(w, 911, "Database '" + name + "' does not exist. Make sure that the name is entered correctly.", done);
					}
					w.EnvChange(Tds.EnvDatabase, name, database);
					w.Message(5701, 1, 0, "Changed database context to '" + name + "'.", scenario.ServerName, "");
					database = name;
					done.Add("database " + name);
				}
				else if (verb == "begin")
				{
					if (tranCount++ == 0)
					{
						Begin(w);
					}
					done.Add("begin transaction");
				}
				else if (verb == "commit" || verb == "rollback")
				{
					if (tranCount == 0)
					{
						if (statement.StartsWith("if "))
						{
							continue;
						}
						return Fail(w, verb == "commit" ? 3902 : 3903, "The " + verb.ToUpperInvariant()
							+ " TRANSACTION request has no corresponding BEGIN TRANSACTION.", done);
					}
					// A ROLLBACK naming a savepoint ends the whole transaction here, whereas SQL
					// Server rolls back only to that savepoint and keeps @@TRANCOUNT.
					tranCount = verb == "commit" ? tranCount - 1 : 0;
					if (tranCount == 0)
					{
						End(w, verb == "commit");
					}
					done.Add(verb);
				}
			}
			w.Done(Tds.TokenDone, 0, 0, 0);
			return "built-in" + (done.Count > 0 ? ": " + string.Join(", ", done) : "");
		}

		string Fail(TdsWriter w, int number, string text, List<string> done)
		{
			w.Message(number, 1, 16, text, scenario.ServerName, "");
			w.Done(Tds.TokenDone, Tds.DoneError, 0, 0);
			done.Add("error " + number);
			return "built-in: " + string.Join(", ", done);
		}

		void Begin(TdsWriter w)
		{
			descriptor = Interlocked.Increment(ref lastDescriptor);
			w.EnvChangeBytes(Tds.EnvBeginTran, BitConverter.GetBytes(descriptor), new byte[0]);
		}

		void End(TdsWriter w, bool commit)
		{
			w.EnvChangeBytes(commit ? Tds.EnvCommitTran : Tds.EnvRollbackTran, new byte[0], BitConverter.GetBytes(descriptor));
		}

		static readonly string[] ProcIds = { null, "sp_cursor", "sp_cursoropen", "sp_cursorprepare", "sp_cursorexecute", "sp_cursorprepexec",
			"sp_cursorunprepare", "sp_cursorfetch", "sp_cursoroption", "sp_cursorclose", "sp_executesql", "sp_prepare", "sp_execute",
			"sp_prepexec", "sp_prepexecrpc", "sp_unprepare" };

		// One or more procedure calls; each is answered with a DONEPROC, all but the last with the more bit.
		void Rpcs(TdsReader r, TdsWriter w)
		{
			r.SkipAllHeaders();
			List<Request> requests = new List<Request>();
			while (r.Remaining > 0)
			{
				Request request = new Request { IsRpc = true };
				int length = r.UInt16();
				if (length == 0xFFFF)
				{
					int id = r.UInt16();
					request.Name = id < ProcIds.Length && ProcIds[id] != null ? ProcIds[id] : "procid " + id;
				}
				else
				{
					request.Name = r.Unicode(length);
				}
				r.UInt16();
				while (r.Remaining > 0 && r.Peek() != 0x80 && r.Peek() != 0xFF && r.Peek() != 0xFE)
				{
					Parameter p = new Parameter { Ordinal = request.Parameters.Count, Name = r.BVarChar(), Output = (r.Byte() & 1) != 0 };
					p.Type = SqlType.Read(r);
					p.Raw = p.Type.ReadValue(r);
					p.Text = p.Type.Show(p.Raw);
					request.Parameters.Add(p);
				}
				if (r.Remaining > 0)
				{
					r.Byte();
				}
				if (Scenario.PlainName(request.Name).Split('.').Last() == "sp_executesql" && request.Parameters.Count > 0)
				{
					request.Text = request.Parameters[0].Text;
					for (int i = 0; i < Math.Min(2, request.Parameters.Count); i++)
					{
						if (request.Parameters[i].Name == "")
						{
							request.Parameters[i].Name = i == 0 ? "@stmt" : "@params";
						}
					}
				}
				requests.Add(request);
			}
			for (int i = 0; i < requests.Count; i++)
			{
				Request request = requests[i];
				bool more = i < requests.Count - 1;
				Entry entry = scenario.Find(request, database);
				string answer;
				if (entry == null)
				{
					answer = Unanswered(w, request.Text != null ? "sp_executesql: " + Clip(request.Text) : "RPC " + request.Name, true, more);
				}
				else
				{
					answer = Answer(entry, request, w, true, more);
				}
				Log("rpc", request.Describe(), answer);
			}
		}

		string Unanswered(TdsWriter w, string what, bool rpc, bool more = false)
		{
			string text = "stand-in: no answer for " + what;
			w.Message(NoAnswer, 1, 16, text, scenario.ServerName, "");
			w.Done(rpc ? Tds.TokenDoneProc : Tds.TokenDone, Tds.DoneError | (more ? Tds.DoneMore : 0), 0, 0);
			return "error " + NoAnswer + " " + text;
		}

		// Writes an entry's answer: its result sets and messages in order, a row count, for an RPC the return status
		// (0 unless said, none after an error) and every output parameter (the scenario's value, or the one sent).
		string Answer(Entry entry, Request request, TdsWriter w, bool rpc, bool more)
		{
			if (entry.Delay > 0)
			{
				try
				{
					Wait(entry.Delay);
				}
				catch (CancelledException e)
				{
					Log(rpc ? "rpc" : "batch", request.Describe(), e.Message + " (" + entry.Where + ")");
					throw;
				}
				catch (IOException)
				{
					Log(rpc ? "rpc" : "batch", request.Describe(), "connection closed during the delay (" + entry.Where + ")");
					throw;
				}
			}
			TdsWriter answer = new TdsWriter();
			List<string> said = new List<string>();
			try
			{
				bool error = false;
				int inner = rpc ? Tds.TokenDoneInProc : Tds.TokenDone;
				foreach (object item in entry.Items)
				{
					ResultSet set = item as ResultSet;
					if (set != null)
					{
						answer.Byte(Tds.TokenColMetadata);
						answer.UInt16(set.Types.Count);
						for (int c = 0; c < set.Types.Count; c++)
						{
							answer.Int32(0);
							answer.UInt16(set.Types[c].NotNull ? 0x0000 : 0x0001);
							set.Types[c].Write(answer);
							answer.BVarChar(set.Names[c]);
						}
						foreach (string[] row in set.Rows)
						{
							answer.Byte(Tds.TokenRow);
							for (int c = 0; c < row.Length; c++)
							{
								set.Types[c].WriteValue(answer, row[c]);
							}
						}
						answer.Done(inner, Tds.DoneMore | Tds.DoneCount, Tds.CmdSelect, set.Rows.Count);
						said.Add("result set (" + set.Rows.Count + (set.Rows.Count == 1 ? " row)" : " rows)"));
						continue;
					}
					ServerMessage message = (ServerMessage)item;
					answer.Message(message.Number, message.State, message.Severity, message.Text, scenario.ServerName, rpc ? request.Name : "");
					if (message.Severity > 10)
					{
						error = true;
					}
					said.Add((message.Severity > 10 ? "error " : "info ") + message.Number + " " + message.Text);
				}
				int status = (error ? Tds.DoneError : 0) | (more ? Tds.DoneMore : 0);
				if (entry.RowCount != null)
				{
					said.Add("rowcount " + entry.RowCount);
				}
				if (!rpc)
				{
					answer.Done(Tds.TokenDone, status | (entry.RowCount != null ? Tds.DoneCount : 0), entry.RowCount != null ? Tds.CmdUpdate : 0,
						entry.RowCount ?? 0);
				}
				else
				{
					if (entry.RowCount != null)
					{
						answer.Done(Tds.TokenDoneInProc, Tds.DoneMore | Tds.DoneCount, Tds.CmdUpdate, entry.RowCount.Value);
					}
					int? returned = entry.Return ?? (error ? (int?)null : 0);
					if (returned != null)
					{
						answer.Byte(Tds.TokenReturnStatus);
						answer.Int32(returned.Value);
						said.Add("return " + returned);
					}
					foreach (Parameter p in request.Parameters.Where(x => x.Output))
					{
						KeyValuePair<string, string> given = entry.Outputs.FirstOrDefault(o => string.Equals(o.Key.TrimStart('@'),
							p.Name.TrimStart('@'), StringComparison.OrdinalIgnoreCase));
						answer.Byte(Tds.TokenReturnValue);
						answer.UInt16(p.Ordinal);
						answer.BVarChar(p.Name);
						answer.Byte(1);
						answer.Int32(0);
						answer.UInt16(0x0001);
						p.Type.Write(answer);
						if (given.Key != null)
						{
							p.Type.WriteValue(answer, given.Value);
							string shown = Request.Show(given.Value, p.Type.IsCharacter);
							said.Add("output " + p.Name + "=" + (shown.Length > 100 ? shown.Substring(0, 100) + "..." : shown));
						}
						else
						{
							p.Type.WriteRaw(answer, p.Raw);
						}
					}
					foreach (KeyValuePair<string, string> o in entry.Outputs.Where(o => request.Find(o.Key) == null || !request.Find(o.Key).Output))
					{
						said.Add("output " + o.Key + " not asked for");
					}
					answer.Done(Tds.TokenDoneProc, status, 0, 0);
				}
			}
			catch (Exception e)
			{
				string text = "stand-in: cannot answer from " + entry.Where + ": " + e.Message;
				w.Message(NoAnswer, 2, 16, text, scenario.ServerName, "");
				w.Done(rpc ? Tds.TokenDoneProc : Tds.TokenDone, Tds.DoneError | (more ? Tds.DoneMore : 0), 0, 0);
				return "error " + NoAnswer + " " + text;
			}
			w.Bytes(answer.ToArray());
			if (said.Count == 0)
			{
				said.Add("done");
			}
			return string.Join("; ", said) + " (" + entry.Where + ")";
		}

		// Waits before answering; an attention in the meantime cancels the request.
		void Wait(int milliseconds)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
			while (true)
			{
				int left = (int)(end - DateTime.UtcNow).TotalMilliseconds;
				if (left <= 0)
				{
					return;
				}
				if (connection.Poll(Math.Min(left, 100)))
				{
					Message message = connection.Read();
					if (message == null)
					{
						throw new IOException("closed");
					}
					if (message.Type == Tds.Attention)
					{
						throw new CancelledException("cancelled by attention after " + (milliseconds - left) + " ms of its delay");
					}
					Log("ignored", "packet type " + message.Type, "arrived while a request was pending");
				}
			}
		}

		static readonly string[] Isolation = { "unspecified", "read uncommitted", "read committed", "repeatable read", "serializable", "snapshot" };

		// SqlTransaction's requests: begin, commit, rollback (whole or to a savepoint), save.
		void TransactionRequest(TdsReader r, TdsWriter w)
		{
			r.SkipAllHeaders();
			int type = r.UInt16();
			string described;
			bool ok = true;
			switch (type)
			{
				case 5:
					int level = r.Byte();
					string name = r.BVarChar();
					described = "begin " + (level < Isolation.Length ? Isolation[level] : level.ToString()) + (name != "" ? " " + name : "");
					if (tranCount++ == 0)
					{
						Begin(w);
					}
					break;
				case 7:
				case 8:
					bool commit = type == 7;
					string point = r.Remaining > 0 ? r.BVarChar() : "";
					bool chain = r.Remaining > 0 && (r.Byte() & 1) != 0;
					described = (commit ? "commit" : "rollback") + (point != "" ? " " + point : "") + (chain ? " and begin" : "");
					// A rollback to a savepoint, like a save (type 9), is only logged and leaves
					// the count alone; SQL Server would undo the work done since the savepoint.
					if (!commit && point != "")
					{
						break;
					}
					if (tranCount == 0)
					{
						w.Message(commit ? 3902 : 3903, 1, 16, "The " + (commit ? "COMMIT" : "ROLLBACK")
							+ " TRANSACTION request has no corresponding BEGIN TRANSACTION.", scenario.ServerName, "");
						ok = false;
						break;
					}
					tranCount = 0;
					End(w, commit);
					if (chain)
					{
						tranCount = 1;
						Begin(w);
					}
					break;
				case 9:
					described = "save " + r.BVarChar();
					break;
				default:
					described = "request " + type;
					w.Message(NoAnswer, 1, 16, "stand-in: transaction manager request " + type + " not supported", scenario.ServerName, "");
					ok = false;
					break;
			}
			w.Done(Tds.TokenDone, ok ? 0 : Tds.DoneError, 0, 0);
			Log("tm", described, ok ? "ok, transaction count " + tranCount : "error");
		}
	}
}
