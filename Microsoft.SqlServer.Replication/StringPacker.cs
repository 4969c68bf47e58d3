/*
 * Reversibly masks strings as hex text. Pack XORs each character with a position-dependent key
 * from KeyAt, and UnpackString parses the hex back with ParseHex and applies the same XOR, which
 * undoes it. Version 1 uses no salt. Version 2 stores a random 16-bit salt in the output and folds
 * it into every key, so the same input packs differently each time.
 */
namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// LinkDemand makes the runtime check, when linking, that the immediate caller carries this
	/// strong name and public key.
	/// </summary>
	[System.Security.Permissions.StrongNameIdentityPermission(System.Security.Permissions.SecurityAction.LinkDemand, Name = "Microsoft.SqlServer.Replication", PublicKey = "0024000004800000940000000602000000240000525341310004000001000100272736ad6e5f9586bac2d531eabc3acc666c2f8ec879fa94f8f7b0327d2ff2ed523448f83c3d5c5dd2dfc7bc99c5286b2c125117bf5cbe242b9d41750732b2bdffe649c6efb8e5526d526fdd130095ecdb7bf210809c6cdad8824faa9ac0310ac3cba2aa0523567b2dfa7fe250b30facbd62d4ec99b94ac47c7d3b28f1f6e4c8")]
	internal class StringPacker
	{
		private StringPacker()
		{
		}

		//
		// A packed string is a version digit, for version 2 a random salt of four hex digits,
		// then four hex digits a character: the character XOR-ed with the key stream.
		//
		private const string cPackingKey = "Microsoft.SqlServer.Replication.StringPacker";

		public static string PackString(string unpackedString)
		{
			// The salt is 0 and no salt digits are written, so the output is fixed for a given
			// input; for example "A" packs to "1025a".
			return Pack('1', 0, unpackedString);
		}

		public static string PackStringV2(string unpackedString)
		{
			return Pack('2', new System.Random().Next(0x10000), unpackedString);
		}

		public static string UnpackString(string packedString)
		{
			int salt = 0;
			int start = 1;
			if (packedString != null && packedString.Length > 0 && packedString[0] == '2')
			{
				salt = ParseHex(packedString, 1);
				start = 5;
			}
			else if (packedString == null || packedString.Length == 0 || packedString[0] != '1')
			{
				throw new System.FormatException("The string is not a packed string.");
			}

			if ((packedString.Length - start) % 4 != 0)
			{
				throw new System.FormatException("The string is not a packed string.");
			}

			System.Text.StringBuilder unpacked = new System.Text.StringBuilder((packedString.Length - start) / 4);
			for (int i = start; i < packedString.Length; i += 4)
			{
				// The key position is unpacked.Length, which equals the index the packer used,
				// because each four digits yield one character.
				unpacked.Append((char)(ParseHex(packedString, i) ^ KeyAt(unpacked.Length, salt)));
			}
			return unpacked.ToString();
		}

		private static string Pack(char version, int salt, string unpackedString)
		{
			System.Text.StringBuilder packed = new System.Text.StringBuilder();
			packed.Append(version);
			if (version == '2')
			{
				packed.Append(salt.ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
			}
			for (int i = 0; i < unpackedString.Length; i++)
			{
				packed.Append((unpackedString[i] ^ KeyAt(i, salt)).ToString("x4", System.Globalization.CultureInfo.InvariantCulture));
			}
			return packed.ToString();
		}

		private static int KeyAt(int position, int salt)
		{
			// At position 0 with salt 0, 'M' is 77 and 77 * 7 = 539, so the key is 0x021b.
			return ((cPackingKey[position % cPackingKey.Length] * (position + 7)) ^ salt) & 0xffff;
		}

		private static int ParseHex(string packedString, int start)
		{
			int value;
			if (start + 4 > packedString.Length
				|| !int.TryParse(packedString.Substring(start, 4), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out value))
			{
				throw new System.FormatException("The string is not a packed string.");
			}
			return value;
		}
	}
}
