// Stand-in for SQL Server used by the tests and the README's example (stubs/SqlServer, see Program.cs for the scenario
// format). This file: TDS 7.4 wire level, packets in and out, a payload reader and a token writer.
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn
{
	// Packet types, status bits and token bytes of TDS 7.4 that the stand-in reads or writes.
	static class Tds
	{
		public const byte SqlBatch = 0x01, Rpc = 0x03, Reply = 0x04, Attention = 0x06, TransactionManager = 0x0E, Login7 = 0x10, PreLogin = 0x12;
		public const byte StatusEom = 0x01, StatusReset = 0x08, StatusResetSkipTran = 0x10;
		public const byte TokenColMetadata = 0x81, TokenRow = 0xD1, TokenReturnStatus = 0x79, TokenReturnValue = 0xAC, TokenError = 0xAA,
			TokenInfo = 0xAB, TokenLoginAck = 0xAD, TokenEnvChange = 0xE3, TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
		public const int DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
		public const int CmdSelect = 0xC1, CmdUpdate = 0xC5;
		public const byte EnvDatabase = 1, EnvLanguage = 2, EnvPacketSize = 4, EnvCollation = 7, EnvBeginTran = 8, EnvCommitTran = 9,
			EnvRollbackTran = 10, EnvResetAck = 18;
		public const uint Version74 = 0x74000004;

		// The default collation, SQL_Latin1_General_CP1_CI_AS (LCID 0x409, code page 1252).
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		public static readonly Encoding Ansi = GetAnsi();

		static Encoding GetAnsi()
		{
			try
			{
				return Encoding.GetEncoding(1252);
			}
			catch (Exception)
			{
				return Encoding.GetEncoding(28591);
			}
		}
	}

	// One client message: the packets of a request put together, with the status bits of its packets.
	class Message
	{
		public byte Type;
		public byte Status;
		public byte[] Data;
	}

	// The socket of one client: reads messages, sends replies split into packets of the negotiated size.
	class Connection
	{
		readonly Socket socket;
		readonly NetworkStream stream;
		byte packetId;
		public int PacketSize = 4096;
		public int Spid;

		public Connection(Socket socket, int spid)
		{
			this.socket = socket;
			stream = new NetworkStream(socket, true);
			Spid = spid;
		}

		// The next message, or null when the client has closed the connection.
		public Message Read()
		{
			MemoryStream data = new MemoryStream();
			Message message = new Message();
			byte[] header = new byte[8];
			bool first = true;
			while (true)
			{
				if (!ReadExactly(header, 8))
				{
					if (first)
					{
						return null;
					}
					throw new IOException("connection closed inside a message");
				}
				int length = (header[2] << 8) | header[3];
				if (length < 8)
				{
					throw new IOException("bad packet length " + length);
				}
				byte[] body = new byte[length - 8];
				if (!ReadExactly(body, body.Length))
				{
					throw new IOException("connection closed inside a packet");
				}
				data.Write(body, 0, body.Length);
				message.Type = header[0];
				message.Status |= header[1];
				first = false;
				if ((header[1] & Tds.StatusEom) != 0)
				{
					break;
				}
			}
			message.Data = data.ToArray();
			return message;
		}

		bool ReadExactly(byte[] buffer, int count)
		{
			int done = 0;
			while (done < count)
			{
				int n = stream.Read(buffer, done, count - done);
				if (n <= 0)
				{
					return false;
				}
				done += n;
			}
			return true;
		}

		// True when the client has sent something within the time given.
		public bool Poll(int milliseconds)
		{
			return socket.Poll(milliseconds * 1000, SelectMode.SelectRead);
		}

		public void Send(byte type, byte[] payload)
		{
			int room = PacketSize - 8;
			int offset = 0;
			do
			{
				int count = Math.Min(room, payload.Length - offset);
				bool last = offset + count >= payload.Length;
				byte[] packet = new byte[count + 8];
				packet[0] = type;
				packet[1] = last ? Tds.StatusEom : (byte)0;
				packet[2] = (byte)((count + 8) >> 8);
				packet[3] = (byte)(count + 8);
				packet[4] = (byte)(Spid >> 8);
				packet[5] = (byte)Spid;
				packet[6] = ++packetId;
				Buffer.BlockCopy(payload, offset, packet, 8, count);
				stream.Write(packet, 0, packet.Length);
				offset += count;
			}
			while (offset < payload.Length);
			stream.Flush();
		}

		public void Close()
		{
			try
			{
				stream.Close();
			}
			catch (Exception)
			{
			}
		}
	}

	// Reads the little-endian fields of a request payload.
	class TdsReader
	{
		readonly byte[] data;
		public int Position;

		public TdsReader(byte[] data)
		{
			this.data = data;
		}

		public int Remaining
		{
			get { return data.Length - Position; }
		}

		public byte[] Data
		{
			get { return data; }
		}

		void Need(int count)
		{
			if (count < 0 || Position + count > data.Length)
			{
				throw new InvalidDataException("request shorter than its fields");
			}
		}

		public byte Byte()
		{
			Need(1);
			return data[Position++];
		}

		public byte Peek()
		{
			Need(1);
			return data[Position];
		}

		public int UInt16()
		{
			Need(2);
			int v = data[Position] | (data[Position + 1] << 8);
			Position += 2;
			return v;
		}

		public int Int32()
		{
			Need(4);
			int v = BitConverter.ToInt32(data, Position);
			Position += 4;
			return v;
		}

		public long Int64()
		{
			Need(8);
			long v = BitConverter.ToInt64(data, Position);
			Position += 8;
			return v;
		}

		public byte[] Bytes(int count)
		{
			Need(count);
			byte[] b = new byte[count];
			Buffer.BlockCopy(data, Position, b, 0, count);
			Position += count;
			return b;
		}

		public string Unicode(int chars)
		{
			Need(chars * 2);
			string s = Encoding.Unicode.GetString(data, Position, chars * 2);
			Position += chars * 2;
			return s;
		}

		public string BVarChar()
		{
			return Unicode(Byte());
		}

		public string UsVarChar()
		{
			return Unicode(UInt16());
		}

		// Batch, RPC and transaction-manager payloads start with ALL_HEADERS (TDS 7.2+): a total length counting itself.
		public void SkipAllHeaders()
		{
			if (Remaining < 4)
			{
				return;
			}
			int total = BitConverter.ToInt32(data, Position);
			if (total >= 4 && total <= Remaining)
			{
				Position += total;
			}
		}
	}

	// Builds a reply: tokens in little-endian order.
	class TdsWriter
	{
		readonly MemoryStream buffer = new MemoryStream();

		public byte[] ToArray()
		{
			return buffer.ToArray();
		}

		public void Byte(int b)
		{
			buffer.WriteByte((byte)b);
		}

		public void UInt16(int v)
		{
			Byte(v);
			Byte(v >> 8);
		}

		public void Int32(int v)
		{
			Bytes(BitConverter.GetBytes(v));
		}

		public void Int64(long v)
		{
			Bytes(BitConverter.GetBytes(v));
		}

		public void Bytes(byte[] b)
		{
			buffer.Write(b, 0, b.Length);
		}

		public void Unicode(string s)
		{
			Bytes(Encoding.Unicode.GetBytes(s));
		}

		public void BVarChar(string s)
		{
			if (s.Length > 255)
			{
				s = s.Substring(0, 255);
			}
			Byte(s.Length);
			Unicode(s);
		}

		public void UsVarChar(string s)
		{
			Byte(s.Length);
			Byte(s.Length >> 8);
			Unicode(s);
		}

		// A token whose body follows a 2-byte length.
		public void LengthToken(int token, TdsWriter body)
		{
			byte[] b = body.ToArray();
			Byte(token);
			UInt16(b.Length);
			Bytes(b);
		}

		public void EnvChange(byte type, string newValue, string oldValue)
		{
			TdsWriter body = new TdsWriter();
			body.Byte(type);
			body.BVarChar(newValue);
			body.BVarChar(oldValue);
			LengthToken(Tds.TokenEnvChange, body);
		}

		public void EnvChangeBytes(byte type, byte[] newValue, byte[] oldValue)
		{
			TdsWriter body = new TdsWriter();
			body.Byte(type);
			body.Byte(newValue.Length);
			body.Bytes(newValue);
			body.Byte(oldValue.Length);
			body.Bytes(oldValue);
			LengthToken(Tds.TokenEnvChange, body);
		}

		// ERROR (class > 10) or INFO token.
		public void Message(int number, int state, int severity, string text, string server, string procedure)
		{
			TdsWriter body = new TdsWriter();
			body.Int32(number);
			body.Byte(state);
			body.Byte(severity);
			body.UsVarChar(text);
			body.BVarChar(server ?? "");
			body.BVarChar(procedure ?? "");
			body.Int32(1);
			LengthToken(severity > 10 ? Tds.TokenError : Tds.TokenInfo, body);
		}

		public void Done(int token, int status, int command, long count)
		{
			Byte(token);
			UInt16(status);
			UInt16(command);
			Int64(count);
		}
	}
}
