// Stand-in for SQL Server used by the tests and the README's example (stubs/SqlServer, see Program.cs for the scenario
// format). This file: column and parameter types, TYPE_INFO in and out, values in (shown as text) and out (from text).
using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
	// A type as TYPE_INFO carries it: the TDS type byte, the maximum length in bytes (-1 for a (max) type, sent as PLP
	// chunks), precision and scale, the collation of character types.
	class SqlType
	{
		public byte Token;
		public int Length;
		public byte Precision;
		public byte Scale;
		public byte[] Collation;
		public string Name;
		// A column declared NOT NULL (TYPE! in a columns line).
		public bool NotNull;

		const byte Null = 0x1F, TinyInt = 0x30, Bit = 0x32, SmallInt = 0x34, Int = 0x38, SmallDateTime = 0x3A, Real = 0x3B, Money = 0x3C,
			DateTime = 0x3D, Float = 0x3E, SmallMoney = 0x7A, BigInt = 0x7F, Guid = 0x24, IntN = 0x26, BitN = 0x68, DecimalN = 0x6A,
			NumericN = 0x6C, FloatN = 0x6D, MoneyN = 0x6E, DateTimeN = 0x6F, Date = 0x28, Time = 0x29, DateTime2 = 0x2A,
			DateTimeOffset = 0x2B, VarBinary = 0xA5, VarChar = 0xA7, Binary = 0xAD, Char = 0xAF, NVarChar = 0xE7, NChar = 0xEF,
			Image = 0x22, Text = 0x23, NText = 0x63, Variant = 0x62, Xml = 0xF1;

		public bool IsCharacter
		{
			get { return Token == VarChar || Token == Char || Token == NVarChar || Token == NChar || Token == Text || Token == NText || Token == Xml; }
		}

		bool IsUnicode
		{
			get { return Token == NVarChar || Token == NChar || Token == NText || Token == Xml; }
		}

		bool IsBinary
		{
			get { return Token == VarBinary || Token == Binary || Token == Image; }
		}

		bool IsPlp
		{
			get { return Token == Xml || (Length == -1 && (Token == VarBinary || Token == VarChar || Token == NVarChar)); }
		}

		// A type as the scenario writes it: int, nvarchar(50), nvarchar(max), decimal(18,2), sysname ...
		public static SqlType Parse(string text)
		{
			Match m = Regex.Match(text.Trim().ToLowerInvariant(), @"^(\w+)\s*(?:\(\s*(max|\d+)\s*(?:,\s*(\d+)\s*)?\))?$");
			if (!m.Success)
			{
				throw new FormatException("bad type '" + text + "'");
			}
			string name = m.Groups[1].Value;
			string size = m.Groups[2].Value;
			int n = size == "" ? 0 : size == "max" ? -1 : int.Parse(size);
			SqlType t = new SqlType();
			t.Name = text.Trim().ToLowerInvariant();
			// A size on a type that takes none, as in int(5), and a second number on any type but
			// decimal or numeric, as in nvarchar(18,2), are ignored here; SQL Server refuses such
			// a type.
			switch (name)
			{
				case "tinyint": t.Token = IntN; t.Length = 1; break;
				case "smallint": t.Token = IntN; t.Length = 2; break;
				case "int": t.Token = IntN; t.Length = 4; break;
				case "bigint": t.Token = IntN; t.Length = 8; break;
				case "bit": t.Token = BitN; t.Length = 1; break;
				// float(n) is always 8 bytes here, whatever n is, while SQL Server makes float(1)
				// to float(24) a 4-byte real.
				case "float": t.Token = FloatN; t.Length = 8; break;
				case "real": t.Token = FloatN; t.Length = 4; break;
				case "money": t.Token = MoneyN; t.Length = 8; break;
				case "smallmoney": t.Token = MoneyN; t.Length = 4; break;
				case "datetime": t.Token = DateTimeN; t.Length = 8; break;
				case "smalldatetime": t.Token = DateTimeN; t.Length = 4; break;
				case "uniqueidentifier": t.Token = Guid; t.Length = 16; break;
				case "sql_variant": t.Token = Variant; t.Length = 8016; break;
				case "decimal":
				case "numeric":
					t.Token = name == "decimal" ? DecimalN : NumericN;
					t.Precision = (byte)(size == "" ? 18 : n);
					t.Scale = (byte)(m.Groups[3].Value == "" ? 0 : int.Parse(m.Groups[3].Value));
					if (t.Precision < 1 || t.Precision > 38 || t.Scale > t.Precision)
					{
						throw new FormatException("bad precision or scale in '" + text + "'");
					}
					t.Length = DecimalSize(t.Precision);
					break;
				case "sysname": t.Token = NVarChar; t.Length = 256; t.Collation = Tds.Collation; break;
				// nvarchar, varchar and varbinary without a size get 8000 bytes here, where SQL
				// Server makes them length 1 in a declaration; sizes are not range-checked either,
				// so nvarchar(0) or nvarchar(5000) pass here though SQL Server rejects them.
				case "nvarchar": t.Token = NVarChar; t.Length = size == "" ? 8000 : n < 0 ? -1 : n * 2; t.Collation = Tds.Collation; break;
				case "nchar": t.Token = NChar; t.Length = size == "" ? 2 : n * 2; t.Collation = Tds.Collation; break;
				case "varchar": t.Token = VarChar; t.Length = size == "" ? 8000 : n; t.Collation = Tds.Collation; break;
				case "char": t.Token = Char; t.Length = size == "" ? 1 : n; t.Collation = Tds.Collation; break;
				case "varbinary": t.Token = VarBinary; t.Length = size == "" ? 8000 : n; break;
				case "binary": t.Token = Binary; t.Length = size == "" ? 1 : n; break;
				// date, time, datetime2, datetimeoffset, text, ntext, image and xml are refused
				// here, though SQL Server has all of them.
				default: throw new FormatException("type '" + text + "' is not one the stand-in knows");
			}
			if ((t.Token == Char || t.Token == NChar || t.Token == Binary) && t.Length < 0)
			{
				throw new FormatException("'" + text + "': only var types take max");
			}
			return t;
		}

		static int DecimalSize(int precision)
		{
			return precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;
		}

		// TYPE_INFO of an RPC parameter.
		public static SqlType Read(TdsReader r)
		{
			SqlType t = new SqlType();
			t.Token = r.Byte();
			switch (t.Token)
			{
				case Null: t.Length = 0; break;
				case TinyInt: case Bit: t.Length = 1; break;
				case SmallInt: t.Length = 2; break;
				case Int: case SmallDateTime: case Real: case SmallMoney: t.Length = 4; break;
				case Money: case DateTime: case Float: case BigInt: t.Length = 8; break;
				case Guid: case IntN: case BitN: case FloatN: case MoneyN: case DateTimeN: t.Length = r.Byte(); break;
				case DecimalN: case NumericN: t.Length = r.Byte(); t.Precision = r.Byte(); t.Scale = r.Byte(); break;
				case Date: t.Length = 3; break;
				case Time: case DateTime2: case DateTimeOffset: t.Scale = r.Byte(); break;
				case VarBinary: case Binary: t.Length = r.UInt16(); break;
				case VarChar: case Char: case NVarChar: case NChar: t.Length = r.UInt16(); t.Collation = r.Bytes(5); break;
				case Image: case Variant: t.Length = r.Int32(); break;
				case Text: case NText: t.Length = r.Int32(); t.Collation = r.Bytes(5); break;
				case Xml:
					t.Length = -1;
					if (r.Byte() != 0)
					{
						r.BVarChar();
						r.BVarChar();
						r.UsVarChar();
					}
					break;
				default: throw new NotSupportedException(string.Format("stand-in: parameter type 0x{0:X2} not supported", t.Token));
			}
			if (t.Length == 0xFFFF && (t.Token == VarBinary || t.Token == VarChar || t.Token == NVarChar))
			{
				t.Length = -1;
			}
			return t;
		}

		// A NOT NULL int, bit, float, money or datetime column goes as SQL Server sends it: in its fixed-length type.
		byte FixedToken
		{
			get
			{
				switch (NotNull ? Token : (byte)0)
				{
					case IntN: return Length == 1 ? TinyInt : Length == 2 ? SmallInt : Length == 4 ? Int : BigInt;
					case BitN: return Bit;
					case FloatN: return Length == 4 ? Real : Float;
					case MoneyN: return Length == 4 ? SmallMoney : Money;
					case DateTimeN: return Length == 4 ? SmallDateTime : DateTime;
				}
				return 0;
			}
		}

		// TYPE_INFO of a column or a return value.
		public void Write(TdsWriter w)
		{
			if (FixedToken != 0)
			{
				w.Byte(FixedToken);
				return;
			}
			w.Byte(Token);
			switch (Token)
			{
				case Null: case TinyInt: case Bit: case SmallInt: case Int: case SmallDateTime: case Real: case SmallMoney: case Money:
				case DateTime: case Float: case BigInt: case Date:
					break;
				case Guid: case IntN: case BitN: case FloatN: case MoneyN: case DateTimeN: w.Byte(Length); break;
				case DecimalN: case NumericN: w.Byte(Length); w.Byte(Precision); w.Byte(Scale); break;
				case Time: case DateTime2: case DateTimeOffset: w.Byte(Scale); break;
				case VarBinary: case Binary: w.UInt16(Length < 0 ? 0xFFFF : Length); break;
				case VarChar: case Char: case NVarChar: case NChar: w.UInt16(Length < 0 ? 0xFFFF : Length); w.Bytes(Collation ?? Tds.Collation); break;
				case Variant: w.Int32(Length); break;
				// xml, text, ntext and image cannot be sent here, for example as the return value
				// of an xml parameter, though SQL Server sends them.
				default: throw new NotSupportedException(string.Format("stand-in: cannot send a value of type 0x{0:X2}", Token));
			}
		}

		// An RPC parameter value: its bytes without the length prefix, null for NULL.
		public byte[] ReadValue(TdsReader r)
		{
			switch (Token)
			{
				case Null:
					return null;
				case TinyInt: case Bit: case SmallInt: case Int: case SmallDateTime: case Real: case SmallMoney: case Money:
				case DateTime: case Float: case BigInt:
					return r.Bytes(Length);
				case VarBinary: case Binary: case VarChar: case Char: case NVarChar: case NChar: case Xml:
					if (IsPlp)
					{
						return ReadPlp(r);
					}
					int n = r.UInt16();
					return n == 0xFFFF ? null : r.Bytes(n);
				case Image: case Text: case NText: case Variant:
					int size = r.Int32();
					return size == -1 || (Token == Variant && size == 0) ? null : r.Bytes(size);
				default:
					int length = r.Byte();
					return length == 0 ? null : r.Bytes(length);
			}
		}

		static byte[] ReadPlp(TdsReader r)
		{
			if (r.Int64() == -1)
			{
				return null;
			}
			MemoryStream data = new MemoryStream();
			while (true)
			{
				int chunk = r.Int32();
				if (chunk == 0)
				{
					return data.ToArray();
				}
				byte[] b = r.Bytes(chunk);
				data.Write(b, 0, b.Length);
			}
		}

		// A value as text: numbers invariant, datetime yyyy-MM-dd HH:mm:ss.fff, binary 0x..., null for NULL.
		public string Show(byte[] v)
		{
			if (v == null)
			{
				return null;
			}
			if (IsCharacter)
			{
				return IsUnicode ? Encoding.Unicode.GetString(v) : Tds.Ansi.GetString(v);
			}
			if (IsBinary)
			{
				return Hex(v);
			}
			switch (Token)
			{
				case TinyInt: case SmallInt: case Int: case BigInt: case IntN:
					return v.Length == 1 ? v[0].ToString() : v.Length == 2 ? BitConverter.ToInt16(v, 0).ToString()
						: v.Length == 4 ? BitConverter.ToInt32(v, 0).ToString() : BitConverter.ToInt64(v, 0).ToString();
				case Bit: case BitN:
					return v[0] != 0 ? "1" : "0";
				case Real: case Float: case FloatN:
					return v.Length == 4 ? BitConverter.ToSingle(v, 0).ToString("R", CultureInfo.InvariantCulture)
						: BitConverter.ToDouble(v, 0).ToString("R", CultureInfo.InvariantCulture);
				case Money: case SmallMoney: case MoneyN:
					long units = v.Length == 4 ? BitConverter.ToInt32(v, 0) : ((long)BitConverter.ToInt32(v, 0) << 32) | BitConverter.ToUInt32(v, 4);
					return (units / 10000m).ToString("0.0000", CultureInfo.InvariantCulture);
				case DateTime: case SmallDateTime: case DateTimeN:
					if (v.Length == 4)
					{
						return new System.DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(v, 0)).AddMinutes(BitConverter.ToUInt16(v, 2))
							.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
					}
					return new System.DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v, 0))
						.AddMilliseconds(Math.Round(BitConverter.ToUInt32(v, 4) * 10 / 3.0)).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
				case DecimalN: case NumericN:
					byte[] magnitude = new byte[v.Length];
					Buffer.BlockCopy(v, 1, magnitude, 0, v.Length - 1);
					string digits = new BigInteger(magnitude).ToString().PadLeft(Scale + 1, '0');
					string shown = Scale == 0 ? digits : digits.Substring(0, digits.Length - Scale) + "." + digits.Substring(digits.Length - Scale);
					return (v[0] == 0 ? "-" : "") + shown;
				case Guid:
					return new System.Guid(v).ToString().ToUpperInvariant();
				case Variant:
					TdsReader r = new TdsReader(v);
					SqlType inner = new SqlType();
					inner.Token = r.Byte();
					int props = r.Byte();
					int start = r.Position;
					if (inner.Token == DecimalN || inner.Token == NumericN)
					{
						inner.Precision = r.Byte();
						inner.Scale = r.Byte();
					}
					r.Position = start + props;
					return inner.Show(r.Bytes(r.Remaining));
				default:
					return Hex(v);
			}
		}

		static string Hex(byte[] v)
		{
			return "0x" + BitConverter.ToString(v).Replace("-", "");
		}

		// Writes a value given as text (null for NULL) with its length prefix, as a ROW or RETURNVALUE carries it.
		public void WriteValue(TdsWriter w, string text)
		{
			if (IsPlp)
			{
				if (text == null)
				{
					w.Int64(-1);
					return;
				}
				byte[] b = Encode(text);
				w.Int64(b.Length);
				if (b.Length > 0)
				{
					w.Int32(b.Length);
					w.Bytes(b);
				}
				w.Int32(0);
				return;
			}
			switch (Token)
			{
				case VarBinary: case Binary: case VarChar: case Char: case NVarChar: case NChar:
					if (text == null)
					{
						w.UInt16(0xFFFF);
						return;
					}
					byte[] b = Encode(text);
					w.UInt16(b.Length);
					w.Bytes(b);
					return;
				case Variant:
					if (text == null)
					{
						w.Int32(0);
						return;
					}
					// Every non-null sql_variant goes out with nvarchar as its base type, whatever
					// the text holds; SQL Server sends the base type the value was stored with.
					byte[] s = Encoding.Unicode.GetBytes(text);
					w.Int32(s.Length + 9);
					w.Byte(NVarChar);
					w.Byte(7);
					w.Bytes(Tds.Collation);
					w.UInt16(8000);
					w.Bytes(s);
					return;
				case Guid: case IntN: case BitN: case FloatN: case MoneyN: case DateTimeN: case DecimalN: case NumericN:
					if (text == null)
					{
						w.Byte(0);
						return;
					}
					byte[] value = Encode(text);
					if (FixedToken == 0)
					{
						w.Byte(value.Length);
					}
					w.Bytes(value);
					return;
				default:
					throw new NotSupportedException(string.Format("stand-in: cannot send a value of type 0x{0:X2}", Token));
			}
		}

		// Writes a value as it arrived in an RPC parameter (bytes without their length, null for NULL), with its length prefix.
		public void WriteRaw(TdsWriter w, byte[] v)
		{
			switch (Token)
			{
				case Null:
					return;
				case TinyInt: case Bit: case SmallInt: case Int: case SmallDateTime: case Real: case SmallMoney: case Money:
				case DateTime: case Float: case BigInt:
					w.Bytes(v);
					return;
				case VarBinary: case Binary: case VarChar: case Char: case NVarChar: case NChar: case Xml:
					if (IsPlp)
					{
						w.Int64(v == null ? -1 : v.Length);
						if (v != null)
						{
							if (v.Length > 0)
							{
								w.Int32(v.Length);
								w.Bytes(v);
							}
							w.Int32(0);
						}
						return;
					}
					w.UInt16(v == null ? 0xFFFF : v.Length);
					break;
				case Image: case Text: case NText: case Variant:
					w.Int32(v == null ? (Token == Variant ? 0 : -1) : v.Length);
					break;
				default:
					w.Byte(v == null ? 0 : v.Length);
					break;
			}
			if (v != null)
			{
				w.Bytes(v);
			}
		}

		// The bytes of a value given as text.
		byte[] Encode(string text)
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			string t = text.Trim();
			switch (Token)
			{
				case NVarChar: case NChar: case Xml:
					return Encoding.Unicode.GetBytes(Token == NChar ? text.PadRight(Length / 2) : text);
				case VarChar: case Char:
					return Tds.Ansi.GetBytes(Token == Char ? text.PadRight(Length) : text);
				case VarBinary: case Binary:
					string hex = t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? t.Substring(2) : t;
					byte[] bytes = new byte[Token == Binary ? Math.Max(Length, hex.Length / 2) : hex.Length / 2];
					for (int i = 0; i < hex.Length / 2; i++)
					{
						bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber);
					}
					return bytes;
				case IntN:
					// Out-of-range values wrap here without an error, so 300 as tinyint gives 44;
					// SQL Server raises an arithmetic overflow.
					long n = long.Parse(t, inv);
					return Length == 1 ? new[] { (byte)n } : Length == 2 ? BitConverter.GetBytes((short)n)
						: Length == 4 ? BitConverter.GetBytes((int)n) : BitConverter.GetBytes(n);
				case BitN:
					// Any text other than 1 or true gives 0 here, so 2 gives 0, where SQL Server
					// turns any nonzero number into 1.
					return new[] { (byte)(t == "1" || t.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1 : 0) };
				case FloatN:
					return Length == 4 ? BitConverter.GetBytes(float.Parse(t, inv)) : BitConverter.GetBytes(double.Parse(t, inv));
				case MoneyN:
					long units = (long)Math.Round(decimal.Parse(t, NumberStyles.Float, inv) * 10000m);
					if (Length == 4)
					{
						return BitConverter.GetBytes((int)units);
					}
					byte[] money = new byte[8];
					BitConverter.GetBytes((int)(units >> 32)).CopyTo(money, 0);
					BitConverter.GetBytes((int)units).CopyTo(money, 4);
					return money;
				case DateTimeN:
					System.DateTime d = System.DateTime.Parse(t, inv, DateTimeStyles.None);
					System.DateTime day = d.Date;
					int days = (int)(day - new System.DateTime(1900, 1, 1)).TotalDays;
					if (Length == 4)
					{
						byte[] small = new byte[4];
						BitConverter.GetBytes((ushort)days).CopyTo(small, 0);
						BitConverter.GetBytes((ushort)(d - day).TotalMinutes).CopyTo(small, 2);
						return small;
					}
					byte[] full = new byte[8];
					BitConverter.GetBytes(days).CopyTo(full, 0);
					BitConverter.GetBytes((uint)Math.Round((d - day).TotalMilliseconds * 0.3)).CopyTo(full, 4);
					return full;
				case DecimalN: case NumericN:
					bool negative = t.StartsWith("-");
					string[] parts = t.TrimStart('-', '+').Split('.');
					// Extra fraction digits are cut off here, so 1.255 in decimal(5,2) gives 1.25,
					// where SQL Server rounds to 1.26; digits beyond the precision are not
					// rejected, and bytes past the field size are dropped below.
					string fraction = (parts.Length > 1 ? parts[1] : "").PadRight(Scale, '0').Substring(0, Scale);
					BigInteger magnitude = BigInteger.Parse(parts[0] + fraction, inv);
					int size = DecimalSize(Precision);
					byte[] dec = new byte[size];
					dec[0] = (byte)(negative ? 0 : 1);
					byte[] m = magnitude.ToByteArray();
					Buffer.BlockCopy(m, 0, dec, 1, Math.Min(m.Length, size - 1));
					return dec;
				case Guid:
					return new System.Guid(t).ToByteArray();
				default:
					throw new NotSupportedException(string.Format("stand-in: cannot send a value of type 0x{0:X2}", Token));
			}
		}
	}
}
