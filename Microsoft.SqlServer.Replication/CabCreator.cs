/*
 * Packs files into one cabinet in two stages. AddFileToCabinet streams each file into the current
 * folder's shared 32 KB block buffer, so blocks cross file boundaries, and compresses each full
 * block into a temporary data file while recording the file's table entry. FlushFolder closes a
 * folder with its last partial block. FlushCabinet sizes and writes the header, folder and file
 * tables, then copies the temporary data after them. After FlushCabinet or Dispose,
 * AddFileToCabinet and FlushCabinet throw; Dispose deletes the temporary file and, unless
 * FlushCabinet completed, the cabinet too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Microsoft.SqlServer.Replication
{
	/// <summary>
	/// Writes a Microsoft Cabinet (MSCF) file. Each folder's data is cut into 32 KB blocks,
	/// each compressed with MSZIP ("CK" and a deflate stream) and checksummed; the blocks go to a
	/// temporary file beside the cabinet until FlushCabinet writes the header, folders and files.
	/// </summary>
	internal sealed class CabCreator : IDisposable
	{
		/// <summary>
		/// Uncompressed bytes per CFDATA block; only the last block of a folder can be shorter.
		/// </summary>
		const int cBlockSize = 32768;
		const int cMaxBlocksPerFolder = 65535;
		const ushort cTypeCompressMsZip = 1;
		/// <summary>
		/// Error code given to FciException for I/O and access failures; cFciErrorFormatLimit is
		/// the code for breaking a size limit of the format.
		/// </summary>
		const int cFciErrorCabFile = 6;
		const int cFciErrorFormatLimit = 9;

		sealed class CabFolder
		{
			internal long DataOffset;
			internal int BlockCount;
		}

		sealed class CabFile
		{
			internal byte[] Name;
			internal uint Size;
			internal uint FolderOffset;
			internal ushort Folder;
			internal ushort Date;
			internal ushort Time;
			internal ushort Attributes;
		}

		string m_strCabinetPath;
		string m_strDataPath;
		Utilities.LogMessageCallback m_LogMessage;
		FileStream m_Data;
		List<CabFolder> m_Folders = new List<CabFolder>();
		List<CabFile> m_Files = new List<CabFile>();
		/// <summary>
		/// Null between folders; m_FolderBytes counts uncompressed bytes already in it and
		/// m_BlockUsed the bytes in m_Block not yet written.
		/// </summary>
		CabFolder m_CurrentFolder;
		long m_FolderBytes;
		byte[] m_Block = new byte[cBlockSize];
		int m_BlockUsed;
		bool m_bCabinetComplete;
		bool m_bDisposed;

		public CabCreator(string strCabinetPath, Utilities.LogMessageCallback logMessageCallback)
		{
			if (Utilities.IsEmptyString(strCabinetPath))
				throw new ArgumentNullException("strCabinetPath");

			// a folder (as SnapshotFileProcessor passes) gets the snapshot's cabinet in it
			if (strCabinetPath.EndsWith("\\", StringComparison.Ordinal)
				|| strCabinetPath.EndsWith("/", StringComparison.Ordinal)
				|| Directory.Exists(strCabinetPath))
			{
				strCabinetPath = Path.Combine(strCabinetPath.TrimEnd('\\', '/'), Constants.cSnapshotDotCab);
			}
			m_strCabinetPath = strCabinetPath;
			// The block data goes to the cabinet path plus a new 32-digit GUID and ".tmp", so two
			// creators for the same cabinet do not share a temporary file.
			m_strDataPath = strCabinetPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
			m_LogMessage = logMessageCallback;
		}

		public void AddFileToCabinet(string strFilePath)
		{
			if (m_bCabinetComplete || m_bDisposed)
				throw new InvalidOperationException();

			FileInfo fileInfo = new FileInfo(strFilePath);
			if (fileInfo.Length > int.MaxValue)
				throw new FciException(cFciErrorFormatLimit, StringResources.UncompressedLimitExceeded, strFilePath);
			if (m_Files.Count == ushort.MaxValue)
				throw new FciException(cFciErrorFormatLimit, StringResources.CabLimitExceeded, m_strCabinetPath);

			m_LogMessage(StringResources.FileCompressionStatus, fileInfo.Name);
			try
			{
				// A folder is closed before it would pass 65534 blocks, i.e. 65534 * 32768 =
				// 2,147,418,112 bytes; for example, with 2,147,000,000 bytes already in the
				// folder, a 500,000 byte file starts a new folder.
				if (m_CurrentFolder != null
					&& m_FolderBytes + fileInfo.Length > (long)(cMaxBlocksPerFolder - 1) * cBlockSize)
				{
					FlushFolder();
				}
				if (m_CurrentFolder == null)
				{
					if (m_Data == null)
						m_Data = new FileStream(m_strDataPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
					m_CurrentFolder = new CabFolder();
					// Offset within the temporary file; FlushCabinet adds the table sizes to make
					// it a cabinet offset.
					m_CurrentFolder.DataOffset = m_Data.Length;
					m_Folders.Add(m_CurrentFolder);
					m_FolderBytes = 0;
				}

				CabFile file = new CabFile();
				string strName = fileInfo.Name;
				// True only when every character is ASCII, as UTF-8 then takes one byte per
				// character; otherwise the 0x80 attribute marks the name as UTF-8.
				bool fAscii = Encoding.UTF8.GetByteCount(strName) == strName.Length;
				file.Name = Encoding.UTF8.GetBytes(strName + "\0");
				file.Size = (uint)fileInfo.Length;
				// Uncompressed offset of the file in its folder's stream; after a first file of
				// 40,000 bytes the next starts at 40,000, which lies 7,232 bytes into the second
				// block.
				file.FolderOffset = (uint)m_FolderBytes;
				file.Folder = (ushort)(m_Folders.Count - 1);
				DateTime lastWrite = fileInfo.LastWriteTime;
				// The packed date counts years from 1980, so earlier times are clamped to its
				// start.
				if (lastWrite.Year < 1980)
					lastWrite = new DateTime(1980, 1, 1);
				file.Date = (ushort)(((lastWrite.Year - 1980) << 9) | (lastWrite.Month << 5) | lastWrite.Day);
				// Packed time with two-second resolution: 13:45:31 gives (13 << 11) | (45 << 5) |
				// 15 = 28079.
				file.Time = (ushort)((lastWrite.Hour << 11) | (lastWrite.Minute << 5) | (lastWrite.Second / 2));
				file.Attributes = (ushort)(0x20 | (fAscii ? 0 : 0x80));

				long copied = 0;
				using (FileStream source = new FileStream(strFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				{
					int read;
					// Reading resumes at m_BlockUsed, so a file fills the rest of the previous
					// file's block before a new one is started.
					while ((read = source.Read(m_Block, m_BlockUsed, cBlockSize - m_BlockUsed)) > 0)
					{
						m_BlockUsed += read;
						copied += read;
						if (m_BlockUsed == cBlockSize)
							WriteBlock();
					}
				}
				// A size that differs from the length read at the start (the file changed
				// meanwhile) fails the add as an IOException, which is wrapped below.
				if (copied != fileInfo.Length)
					throw new IOException(strFilePath);
				m_FolderBytes += copied;
				m_Files.Add(file);
				// One block of headroom is kept so the tables and the next block still fit in
				// 32-bit cabinet offsets.
				if (m_Data.Length > int.MaxValue - cBlockSize)
					throw new FciException(cFciErrorFormatLimit, StringResources.CabLimitExceeded, m_strCabinetPath);
			}
			catch (IOException e)
			{
				throw new FciException(cFciErrorCabFile, e, StringResources.FCIError, m_strCabinetPath, e.Message);
			}
			catch (UnauthorizedAccessException e)
			{
				throw new FciException(cFciErrorCabFile, e, StringResources.FCIError, m_strCabinetPath, e.Message);
			}
		}

		public void FlushFolder()
		{
			if (m_CurrentFolder == null)
				return;
			// The empty block written when a folder has none keeps each folder with at least one
			// CFDATA, even when it holds only empty files.
			if (m_BlockUsed > 0 || m_CurrentFolder.BlockCount == 0)
				WriteBlock();
			m_CurrentFolder = null;
		}

		public void FlushCabinet()
		{
			if (m_bCabinetComplete || m_bDisposed)
				throw new InvalidOperationException();
			try
			{
				FlushFolder();

				// 36-byte fixed header plus an 8-byte entry per folder; each file entry is 16
				// bytes plus its zero-terminated name.
				int headerSize = 36 + 8 * m_Folders.Count;
				int filesSize = 0;
				foreach (CabFile file in m_Files)
					filesSize += 16 + file.Name.Length;
				long dataStart = headerSize + filesSize;
				long dataSize = m_Data == null ? 0 : m_Data.Length;
				if (dataStart + dataSize > int.MaxValue)
					throw new FciException(cFciErrorFormatLimit, StringResources.CabLimitExceeded, m_strCabinetPath);

				using (BinaryWriter writer = new BinaryWriter(
					new BufferedStream(new FileStream(m_strCabinetPath, FileMode.Create, FileAccess.Write, FileShare.None), 65536)))
				{
					writer.Write(Encoding.ASCII.GetBytes("MSCF"));
					writer.Write(0);
					// Total cabinet size; the next field written is the offset of the first file
					// entry, which follows the folder entries.
					writer.Write((uint)(dataStart + dataSize));
					writer.Write(0);
					writer.Write((uint)headerSize);
					writer.Write(0);
					// Format version 1.3 (minor byte first); the three zero words are the flags,
					// set ID and cabinet index.
					writer.Write((byte)3);
					writer.Write((byte)1);
					writer.Write((ushort)m_Folders.Count);
					writer.Write((ushort)m_Files.Count);
					writer.Write((ushort)0);
					writer.Write((ushort)0);
					writer.Write((ushort)0);
					foreach (CabFolder folder in m_Folders)
					{
						writer.Write((uint)(dataStart + folder.DataOffset));
						writer.Write((ushort)folder.BlockCount);
						writer.Write(cTypeCompressMsZip);
					}
					foreach (CabFile file in m_Files)
					{
						writer.Write(file.Size);
						writer.Write(file.FolderOffset);
						writer.Write(file.Folder);
						writer.Write(file.Date);
						writer.Write(file.Time);
						writer.Write(file.Attributes);
						writer.Write(file.Name);
					}
					if (m_Data != null)
					{
						// Pending header bytes are flushed before the block data is copied beneath
						// the writer, keeping the tables ahead of the data.
						writer.Flush();
						m_Data.Position = 0;
						m_Data.CopyTo(writer.BaseStream);
					}
				}
				// Set only after the cabinet is fully written, so Dispose deletes a partly written
				// cabinet.
				m_bCabinetComplete = true;
			}
			catch (IOException e)
			{
				throw new FciException(cFciErrorCabFile, e, StringResources.FCIError, m_strCabinetPath, e.Message);
			}
			finally
			{
				DeleteDataFile();
			}
		}

		public void Dispose()
		{
			if (m_bDisposed)
				return;
			m_bDisposed = true;
			DeleteDataFile();
			if (!m_bCabinetComplete)
				Utilities.DeleteFileIgnoreErrors(m_strCabinetPath);
		}

		void DeleteDataFile()
		{
			if (m_Data != null)
			{
				m_Data.Close();
				m_Data = null;
				Utilities.DeleteFileIgnoreErrors(m_strDataPath);
			}
		}

		// CFDATA: checksum, compressed size, uncompressed size, "CK" + deflate of the block
		void WriteBlock()
		{
			// A block of 32 KB plus the "CK" signature and deflate overhead usually fits without
			// the stream growing.
			MemoryStream compressed = new MemoryStream(cBlockSize + 1024);
			compressed.WriteByte((byte)'C');
			compressed.WriteByte((byte)'K');
			// The deflate stream is disposed before ToArray so its final bytes are in the buffer;
			// leaveOpen keeps the MemoryStream usable.
			using (DeflateStream deflate = new DeflateStream(compressed, CompressionMode.Compress, true))
				deflate.Write(m_Block, 0, m_BlockUsed);

			byte[] data = compressed.ToArray();
			byte[] sizes = new byte[4];
			BitConverter.GetBytes((ushort)data.Length).CopyTo(sizes, 0);
			BitConverter.GetBytes((ushort)m_BlockUsed).CopyTo(sizes, 2);
			// The checksum covers the data and then the two size fields, seeded with the data's
			// checksum as CFDATA requires.
			uint checksum = Checksum(sizes, 4, Checksum(data, data.Length, 0));

			m_Data.Write(BitConverter.GetBytes(checksum), 0, 4);
			m_Data.Write(sizes, 0, 4);
			m_Data.Write(data, 0, data.Length);
			m_CurrentFolder.BlockCount++;
			m_BlockUsed = 0;
		}

		/// <summary>
		/// XORs little-endian 32-bit words; 1 to 3 leftover bytes are packed with the first byte
		/// highest, so for six bytes b0..b5 the tail is (b4 &lt;&lt; 8) | b5.
		/// </summary>
		static uint Checksum(byte[] data, int count, uint seed)
		{
			uint checksum = seed;
			int i = 0;
			for (; i + 4 <= count; i += 4)
				checksum ^= (uint)(data[i] | (data[i + 1] << 8) | (data[i + 2] << 16) | (data[i + 3] << 24));
			uint rest = 0;
			switch (count - i)
			{
				case 3: rest = (uint)((data[i] << 16) | (data[i + 1] << 8) | data[i + 2]); break;
				case 2: rest = (uint)((data[i] << 8) | data[i + 1]); break;
				case 1: rest = data[i]; break;
			}
			return checksum ^ rest;
		}
	}
}
