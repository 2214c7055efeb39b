// Replaces part of the Lidgren.Core library for this project: Tokenizer<T>, LinesReader,
// WildcardMatcher and ValueStringBuilder.
namespace Lidgren.Core
{
	/// <summary>
	/// Splits a span into the pieces between delimiters, front to back
	/// </summary>
	public ref struct Tokenizer<T> where T : IEquatable<T>
	{
		private ReadOnlySpan<T> m_remaining;

		public Tokenizer(ReadOnlySpan<T> data)
		{
			m_remaining = data;
		}

		/// <summary>
		/// Next piece up to (not including) delimiter; empty pieces between adjacent delimiters are
		/// returned too. False when nothing remains.
		/// </summary>
		public bool GetNext(T delimiter, out ReadOnlySpan<T> token)
		{
			if (m_remaining.Length == 0)
			{
				token = default;
				return false;
			}
			int idx = m_remaining.IndexOf(delimiter);
			if (idx == -1)
			{
				token = m_remaining;
				m_remaining = default;
			}
			else
			{
				token = m_remaining.Slice(0, idx);
				m_remaining = m_remaining.Slice(idx + 1);
			}
			return true;
		}

		/// <summary>
		/// Next non-empty piece; an empty span when none remains
		/// </summary>
		public ReadOnlySpan<T> NextSkipEmpty(T delimiter)
		{
			while (GetNext(delimiter, out var token))
			{
				if (token.Length > 0)
					return token;
			}
			return default;
		}
	}

	/// <summary>
	/// Reads lines (ending in \n, \r\n or \r) into an internal buffer; a returned line is valid
	/// until the next ReadLine call
	/// </summary>
	public sealed class LinesReader : IDisposable
	{
		private readonly StreamReader m_reader;
		private char[] m_buffer = new char[4096];
		private int m_start;
		private int m_end;
		private bool m_endOfStream;

		public LinesReader(string filename)
		{
			m_reader = new StreamReader(filename);
		}

		public LinesReader(Stream stream)
		{
			m_reader = new StreamReader(stream);
		}

		public bool ReadLine(ref ReadOnlySpan<char> line)
		{
			for (;;)
			{
				var pending = new ReadOnlySpan<char>(m_buffer, m_start, m_end - m_start);
				int idx = pending.IndexOfAny('\r', '\n');
				// a '\r' at the end of the data read so far may be followed by '\n': read more first
				if (idx != -1 && (pending[idx] == '\n' || idx + 1 < pending.Length || m_endOfStream))
				{
					line = pending.Slice(0, idx);
					m_start += idx + 1;
					if (pending[idx] == '\r' && idx + 1 < pending.Length && pending[idx + 1] == '\n')
						m_start++;
					return true;
				}
				if (m_endOfStream)
				{
					if (pending.Length == 0)
						return false;
					line = pending;
					m_start = m_end;
					return true;
				}
				Fill();
			}
		}

		private void Fill()
		{
			int pendingLength = m_end - m_start;
			if (pendingLength == m_buffer.Length)
				Array.Resize(ref m_buffer, m_buffer.Length * 2);
			Array.Copy(m_buffer, m_start, m_buffer, 0, pendingLength);
			m_start = 0;
			m_end = pendingLength;
			int read = m_reader.Read(m_buffer, m_end, m_buffer.Length - m_end);
			if (read <= 0)
				m_endOfStream = true;
			else
				m_end += read;
		}

		public void Dispose()
		{
			m_reader.Dispose();
		}
	}

	/// <summary>
	/// Matches text against a pattern where '*' stands for any run of characters (also none) and
	/// '?' for exactly one character; the whole text must match
	/// </summary>
	public sealed class WildcardMatcher
	{
		private readonly string m_pattern;
		private readonly bool m_caseSensitive;

		public WildcardMatcher(string pattern, bool caseSensitive)
		{
			m_caseSensitive = caseSensitive;
			m_pattern = caseSensitive ? pattern : pattern.ToLowerInvariant();
		}

		public bool IsMatch(ReadOnlySpan<char> text)
		{
			int p = 0, t = 0;
			int starPattern = -1, starText = 0;
			while (t < text.Length)
			{
				char ch = m_caseSensitive ? text[t] : char.ToLowerInvariant(text[t]);
				if (p < m_pattern.Length && (m_pattern[p] == '?' || m_pattern[p] == ch))
				{
					p++;
					t++;
				}
				else if (p < m_pattern.Length && m_pattern[p] == '*')
				{
					starPattern = p++;
					starText = t;
				}
				else if (starPattern != -1)
				{
					// let the last '*' swallow one more character and retry
					p = starPattern + 1;
					t = ++starText;
				}
				else
					return false;
			}
			while (p < m_pattern.Length && m_pattern[p] == '*')
				p++;
			return p == m_pattern.Length;
		}
	}

	/// <summary>
	/// Appends text into a growable char buffer
	/// </summary>
	public struct ValueStringBuilder
	{
		private char[] m_buffer;
		private int m_length;

		public ValueStringBuilder(int initialCapacity)
		{
			m_buffer = new char[Math.Max(initialCapacity, 16)];
			m_length = 0;
		}

		public void Append(ReadOnlySpan<char> str)
		{
			m_buffer ??= new char[Math.Max(str.Length, 16)];
			if (m_length + str.Length > m_buffer.Length)
				Array.Resize(ref m_buffer, Math.Max(m_length + str.Length, m_buffer.Length * 2));
			str.CopyTo(m_buffer.AsSpan(m_length));
			m_length += str.Length;
		}

		public void AppendLine(ReadOnlySpan<char> str)
		{
			Append(str);
			Append(Environment.NewLine);
		}

		public void AppendLine(int value) => AppendLine(value.ToString());
		public void AppendLine(float value) => AppendLine(value.ToString());

		public override string ToString()
		{
			return m_length == 0 ? string.Empty : new string(m_buffer, 0, m_length);
		}
	}
}
