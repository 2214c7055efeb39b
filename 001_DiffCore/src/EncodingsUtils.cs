/*
 * Works out a text file's encoding from its first bytes and reports whether it starts with a
 * byte-order mark. DetectEncoding reads up to 512 bytes and tries these in order: a byte-order
 * mark, an XML declaration's encoding, a UTF-8 byte pattern and two UTF-16 tests. If none succeeds
 * it falls back to the culture's ANSI code page, then code page 1252 for English cultures, then
 * Encoding.Default. Lookups by name and by number use two tables that the first lookup or
 * GetAllEncodings fills once from the code-pages provider, under one reader-writer lock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace DiffCore
{
	public static class EncodingsUtils
	{
		private static readonly Dictionary<string, EncodingInfo> s_encodingsByName = new Dictionary<string, EncodingInfo>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<int, Encoding> s_encodingsByCodePage = new Dictionary<int, Encoding>();
		/// <summary>
		/// Guards both dictionaries and s_allEncodings: RegisterAllEncodings writes under the write
		/// lock, and the two GetEncoding overloads read under the read lock.
		/// </summary>
		private static readonly ReaderWriterLockSlim s_encodingsDictionariesLock = new ReaderWriterLockSlim();
		private static EncodingInfo[] s_allEncodings;

		public enum HasBom
		{
			BomPresent, BomMissing, NotApplicable
		}

		/// <summary>
		/// All values are negative, so none equals a code page number.
		/// </summary>
		public enum SelectableEncodings
		{
			AutoDetect = -1,
			SystemDefault = -2,
			UTF8 = -3,
			UTF8NoBom = -4,
			UTF16BE = -5,
			UTF16BENoBom = -6,
			UTF16LE = -7,
			UTF16LENoBom = -8,
			UTF32BE = -9,
			UTF32BENoBom = -10,
			UTF32LE = -11,
			UTF32LENoBom = -12,
		}

		public static bool EncodingSupportsBom(Encoding selectedEncoding)
		{
			return selectedEncoding != null &&
			(
				selectedEncoding.CodePage == Encoding.Unicode.CodePage ||
				selectedEncoding.CodePage == Encoding.BigEndianUnicode.CodePage ||
				selectedEncoding.CodePage == Encoding.UTF8.CodePage ||
				selectedEncoding.CodePage == Encoding.UTF7.CodePage ||
				selectedEncoding.CodePage == Encoding.UTF32.CodePage ||
				selectedEncoding.CodePage == 12001 // big endian Unicode-32
			);
		}

		/// <summary>
		/// Reads at most 4 bytes, the longest mark DetectEncodingFromBom knows. BomPresent means
		/// some mark is there, not necessarily one that belongs to selectedEncoding. NotApplicable
		/// comes back when the encoding has no mark form, the path is blank, or opening the file
		/// throws.
		/// </summary>
		public static HasBom CheckBom(string filePath, Encoding selectedEncoding)
		{
			if (EncodingSupportsBom(selectedEncoding))
			{
				int bomBytesToCheck = 4;
				try
				{
					if (!string.IsNullOrWhiteSpace(filePath))
					{
						using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
						{
							byte[] data = new byte[bomBytesToCheck];
							int dataLength = fs.Read(data, 0, bomBytesToCheck);
							return (DetectEncodingFromBom(data, dataLength) != null) ? HasBom.BomPresent : HasBom.BomMissing;
						}
					}
				}
				catch (Exception)
				{
				}
			}

			return HasBom.NotApplicable;
		}

		public static Encoding DetectEncoding(string filePath)
		{
			Encoding encoding = null;
			bool bomPresent = false;

			try
			{
				if (!string.IsNullOrWhiteSpace(filePath))
				{
					using (var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
					{
						const int maxBytes = 512;
						byte[] data = new byte[maxBytes];
						int dataLength = fs.Read(data, 0, maxBytes);
						encoding = DetectEncodingFromBom(data, dataLength);
						if (encoding != null)
						{
							bomPresent = true;
						}
						else
						{
							// The declared encoding wins over the byte heuristics; an unknown name
							// throws, the catch below swallows it, and control goes straight to
							// the ANSI fallback.
							encoding = GetEncodingFromXmlTag(data, dataLength);
							if (encoding == null)
							{
								// All-ASCII data makes this false, so such files go on to the
								// UTF-16 tests and then to the ANSI code page.
								if (DetectIfEncodingIsUtf8(data, dataLength))
								{
									encoding = Encoding.UTF8;
								}
								else
								{
									encoding = DetectIfEncodingIsUtf16(data, dataLength);
								}
							}
						}
					}
				}
			}
			catch { }

			if (encoding == null)
			{
				// GetEncoding(int) yields null for a code page the provider does not know, and
				// the later fallbacks apply.
				int ansiCodePage = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
				if (ansiCodePage != 0)
				{
					encoding = GetEncoding(ansiCodePage);
				}
			}

			// if ANSI code page fails and OS language is English, just set the encoding to cp1252
			// this way at least we get the same behavior on all language versions of Windows
			if (encoding == null && System.Globalization.CultureInfo.CurrentCulture.TextInfo.CultureName.StartsWith("en-", StringComparison.OrdinalIgnoreCase))
			{
				encoding = GetEncoding(1252);
			}

			if (encoding == null)
			{
				encoding = Encoding.Default;
			}

			// Rebuilds the Unicode encodings so their preamble matches the file: UTF-8 found by
			// pattern or XML tag becomes UTF8Encoding(false), and UTF-8 found by mark becomes
			// UTF8Encoding(true). UTF-7 and code-page encodings pass through unchanged.
			return CloneEncodingWithBom(encoding, bomPresent);

			static Encoding CloneEncodingWithBom(Encoding encoding, bool bomPresent)
			{
				if (encoding.CodePage == Encoding.Unicode.CodePage)
				{
					return new UnicodeEncoding(false, bomPresent);
				}
				else if (encoding.CodePage == Encoding.BigEndianUnicode.CodePage)
				{
					return new UnicodeEncoding(true, bomPresent);
				}
				else if (encoding.CodePage == Encoding.UTF8.CodePage)
				{
					return new UTF8Encoding(bomPresent);
				}
				else if (encoding.CodePage == Encoding.UTF32.CodePage)
				{
					return new UTF32Encoding(false, bomPresent);
				}
				else if (encoding.CodePage == 12001) // big endian Unicode-32
				{
					return new UTF32Encoding(true, bomPresent);
				}

				return encoding;
			}
		}

		/// <summary>
		/// Returns null for fewer than 2 bytes or no known mark. FF FE yields UTF-16LE only when it
		/// is not followed by two zero bytes; FF FE 00 00 falls through to the UTF-32LE test below.
		/// </summary>
		public static Encoding DetectEncodingFromBom(byte[] data, int dataLength)
		{
			if (dataLength >= 2)
			{
				if (data[0] == 0xFF && data[1] == 0xFE)
				{
					// UTF-16LE unless followed by two zero bytes, which means UTF-32LE
					if (dataLength < 4 || data[2] != 0 || data[3] != 0)
					{
						return Encoding.Unicode;
					}
				}

				if (data[0] == 0xFE && data[1] == 0xFF)
				{
					return Encoding.BigEndianUnicode;
				}

				if (dataLength >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
				{
					return Encoding.UTF8;
				}

				if (dataLength >= 3 && data[0] == 0x2B && data[1] == 0x2F && data[2] == 0x76)
				{
					return Encoding.UTF7;
				}

				if (dataLength >= 4 && data[0] == 0xFF && data[1] == 0xFE && data[2] == 0 && data[3] == 0)
				{
					return Encoding.UTF32;
				}

				if (dataLength >= 4 && data[0] == 0 && data[1] == 0 && data[2] == 0xFE && data[3] == 0xFF)
				{
					// big-endian UTF-32 with BOM
					return new UTF32Encoding(true, true);
				}
			}
			return null;
		}

		/// <summary>
		/// A lead byte fixes how many continuation bytes follow, and each of those must have the
		/// 10xxxxxx form; a zero byte, a lead byte from 0x80 to 0xC1 or one above 0xF4 gives false.
		/// isUTF8 turns false once any continuation byte is read, so the result is true only if at
		/// least one multibyte sequence was seen. A sequence cut off by the buffer's end is
		/// accepted.
		/// </summary>
		public static bool DetectIfEncodingIsUtf8(byte[] data, int dataLength)
		{
			bool isUTF8 = true;
			int i = 0;
			int followingBytes = 0;

			while (i < dataLength)
			{
				byte current = data[i++];

				if (current == 0x00)
				{
					return false;
				}
				else if (current <= 0x7F)
				{
					// 1 byte long
					followingBytes = 0;
				}
				else if (current >= 0xC2 && current <= 0xDF)
				{
					// 2 bytes long
					followingBytes = 1;
				}
				else if (current >= 0xE0 && current <= 0xEF)
				{
					// 3 bytes long
					followingBytes = 2;
				}
				else if (current >= 0xF0 && current <= 0xF4)
				{
					// 4 bytes long
					followingBytes = 3;
				}
				else
				{
					return false;
				}

				while (followingBytes > 0 && i < dataLength)
				{
					isUTF8 = false;
					current = data[i++];
					if (current == 0x00)
					{
						// zeroes aren't UTF-8
						return false;
					}
					// 0x80|0x40 is 0xC0: 0xA9 & 0xC0 = 0x80 passes, while 0x41 & 0xC0 = 0x40
					// fails.
					if ((current & (0x80 | 0x40)) != 0x80)
					{
						// following bytes must start with 10xxxxxx pattern
						return false;
					}
					--followingBytes;
				}
			}
			return !isUTF8;
		}

		public static Encoding DetectIfEncodingIsUtf16(byte[] data, int dataLength)
		{
			Encoding encoding = CheckUTF16NewlineChars(data, dataLength);
			if (encoding == null)
			{
				encoding = CheckUTF16ASCII(data, dataLength);
			}
			return encoding;
		}

		/// <summary>
		/// Reads 2-byte pairs: zero then CR or LF counts as big-endian, and CR or LF then zero as
		/// little-endian. Example: 61 00 0D 00 0A 00 gives leCount 2, so UTF-16LE.
		/// </summary>
		private static Encoding CheckUTF16NewlineChars(byte[] data, int dataLength)
		{
			if (dataLength < 2)
			{
				return null;
			}

			// Ignore the last byte if odd length
			dataLength -= 1;

			int leCount = 0;
			int beCount = 0;
			int i = 0;
			byte firstByte, secondByte;

			while (i < dataLength)
			{
				// Check both bytes of each pair: a zero followed by \r or \n, or the reverse.
				firstByte = data[i++];
				secondByte = data[i++];

				if (firstByte == 0x00)
				{
					if (secondByte is 0x0A or 0x0D)
					{
						++beCount;
					}
				}
				else if (secondByte == 0x00)
				{
					if (firstByte is 0x0A or 0x0D)
					{
						++leCount;
					}
				}

				// If both counts are non-zero = mixed byte order, behavior is undefined.
				// This also eliminates possiblity that this is UTF16, so return null.
				if (leCount > 0 && beCount > 0)
				{
					return null;
				}
			}

			if (leCount > 0)
			{
				return Encoding.Unicode;
			}
			if (beCount > 0)
			{
				return Encoding.BigEndianUnicode;
			}

			// No newlines found in the ASCII range
			return null;
		}

		/// <summary>
		/// Counts zero bytes at even offsets (be) and odd offsets (le) as fractions of the pair
		/// count. Example: 100 bytes of ASCII in UTF-16LE have all 50 odd bytes zero, so lef =
		/// 50*2/100 = 1.0 and bef = 0, giving UTF-16LE. An empty buffer gives NaN, which fails
		/// every comparison and yields null.
		/// </summary>
		private static Encoding CheckUTF16ASCII(byte[] data, int dataLength)
		{
			int le = 0;
			int be = 0;
			int i = 0;

			for (; i < dataLength; i += 2)
			{
				if (data[i] == 0x00)
				{
					++be;
				}
			}

			i = 1;
			for (; i < dataLength; i += 2)
			{
				if (data[i] == 0x00)
				{
					++le;
				}
			}

			double bef = ((double)be) * 2 / dataLength;
			double lef = ((double)le) * 2 / dataLength;

			if (bef < 0.1 && lef > 0.7)
			{
				return Encoding.Unicode;
			}
			else if (lef < 0.1 && bef > 0.7)
			{
				return Encoding.BigEndianUnicode;
			}

			return null;
		}

		/// <summary>
		/// Decodes with Encoding.Default and matches only a declaration at the very start. It keeps
		/// the first line, drops spaces so encoding = "x" still matches, and reads only
		/// double-quoted values. Example: &lt;?xml version="1.0" encoding="ISO-8859-1"?&gt; yields
		/// ISO-8859-1.
		/// </summary>
		public static Encoding GetEncodingFromXmlTag(byte[] data, int dataLength)
		{
			string readData = Encoding.Default.GetString(data, 0, dataLength);
			if (!string.IsNullOrWhiteSpace(readData) && readData.StartsWith("<?xml"))
			{
				int xmlFirstLineEnd = readData.IndexOf('\n');
				if (xmlFirstLineEnd != -1)
				{
					readData = readData.Remove(xmlFirstLineEnd);
				}

				readData = readData.Replace(" ", string.Empty);

				int encodingPos = readData.IndexOf("encoding=\"");

				if (encodingPos != -1)
				{
					// 10 is the length of encoding=" including the quote.
					readData = readData.Remove(0, encodingPos + 10);

					int nextQuote = readData.IndexOf('"');

					if (nextQuote != -1)
					{
						readData = readData.Remove(nextQuote);

						return GetEncoding(readData);
					}
				}
			}
			return null;
		}

		/// <summary>
		/// The null check sits inside the write lock, so callers racing in from GetAllEncodings
		/// or the GetEncoding lookups fill the tables once. When two entries share a name, the
		/// later one wins.
		/// </summary>
		private static void RegisterAllEncodings()
		{
			s_encodingsDictionariesLock.EnterWriteLock();
			try
			{
				// can't be done in static constructor because register encoding also sets some static variables in Encodings class
				if (s_allEncodings != null) { return; }

				long startTime = System.Diagnostics.Stopwatch.GetTimestamp();
				var allEncodings = new List<EncodingInfo>(CodePagesEncodingProvider.Instance.GetEncodings());

				foreach (var e in allEncodings)
				{
					s_encodingsByCodePage[e.CodePage] = e.GetEncoding();
					s_encodingsByName[e.Name] = e;
					s_encodingsByName[e.DisplayName] = e;
				}

				allEncodings.Sort((a, b) => string.CompareOrdinal(a.DisplayName, b.DisplayName));
				s_allEncodings = allEncodings.ToArray();
			}
			finally
			{
				s_encodingsDictionariesLock.ExitWriteLock();
			}
		}

		public static EncodingInfo[] GetAllEncodings()
		{
			if (s_allEncodings == null) { RegisterAllEncodings(); }
			return s_allEncodings;
		}

		private static Encoding GetEncoding(int codePage)
		{
			if (s_allEncodings == null) { RegisterAllEncodings(); }
			s_encodingsDictionariesLock.EnterReadLock();
			try
			{
				if (s_encodingsByCodePage.TryGetValue(codePage, out var e)) { return e; }
			}
			finally
			{
				s_encodingsDictionariesLock.ExitReadLock();
			}
			return null;
		}

		/// <summary>
		/// Falls back to Encoding.GetEncoding, which throws for a name it does not recognise.
		/// </summary>
		private static Encoding GetEncoding(string name)
		{
			if (s_allEncodings == null) { RegisterAllEncodings(); }
			s_encodingsDictionariesLock.EnterReadLock();
			try
			{
				if (s_encodingsByName.TryGetValue(name, out var e)) { return e.GetEncoding(); }
			}
			finally
			{
				s_encodingsDictionariesLock.ExitReadLock();
			}
			return Encoding.GetEncoding(name);
		}
	}
}
