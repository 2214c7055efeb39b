/*
 * Parses an ignore-rule file into rules, one per meaningful line, each with a directory part and a
 * file part. Create reads through LinesReader, drops blank and '#' lines, records a leading '!' as
 * negation and splits at the last '/'. MakeFileMatch and MakeDirMatch then reduce each part to the
 * simplest match kind that expresses it, parsing a glob only when wildcards remain. Directory
 * patterns anchored to the file's folder are prefixed with that folder's full path, which is also
 * kept in m_basePath; a lone leading '/' anchors a name to that folder alone.
 */
using System;
using System.IO;
using System.Linq;
using Lidgren.Core;

namespace DiffCore
{
	public class GitIgnoreFile
	{
		/// <summary>
		/// Any is what an empty, "*" or "**" part becomes; Glob is the fallback for wildcards the
		/// simpler kinds cannot express.
		/// </summary>
		enum GitMatchType
		{
			Any,
			ExactMatch,
			MatchStart,
			MatchEnd,
			MatchAnywhere,
			Glob
		}

		/// <summary>
		/// The pattern strings hold the text to compare for non-glob kinds; the Glob fields are set
		/// only when the matching type is Glob.
		/// </summary>
		struct GitRule
		{
			public bool IsNegate;  // starts with !
			public GitMatchType DirType;
			public string DirPattern;  // pattern to compare to
			public DotNet.Globbing.Glob DirGlob;  // glob pattern
			public GitMatchType FileType;
			public string FilePattern;
			public DotNet.Globbing.Glob FileGlob;
		}

		FastList<GitRule> m_rules = null!;
		string m_basePath = null!; // full folder of the file, with forward slashes
		 
		public static GitIgnoreFile Create( string filename )
		{
			var rules = new FastList<GitRule>(32);

			// Normalized to forward slashes to match the '/' separators used in rule patterns.
			var basePath = Path.GetFullPath( Path.GetDirectoryName( filename )! ).Replace( '\\', '/' );
			ReadOnlySpan<char> line = default;
			using( var reader = new LinesReader( filename ) )
			{
				while( reader.ReadLine( ref line ) )
				{
					line = line.Trim();
					if( line.Length <= 0 ||  line[0] == '#' )
						continue;

					bool isNegate = false;
					if( line[0] == '!' )
					{
						isNegate = true;
						line = line.Slice( 1 );
					}
					if( line.Length < 1 )
						continue;

					ReadOnlySpan<char> dirPart = default;
					ReadOnlySpan<char> filePart = default;
					int lastSlash = line.LastIndexOf( '/' );
					if( lastSlash == -1 )
						filePart = line;
					else
					{
						filePart = line.Slice( lastSlash + 1 );
						// "/name" keeps its slash as the directory part, anchoring it to this file's folder
						dirPart = line.Slice( 0, lastSlash == 0 ? 1 : lastSlash );
					}

					var rule = new GitRule();
					rule.IsNegate = isNegate;
					MakeFileMatch( filePart, out rule.FileType, out rule.FilePattern, out rule.FileGlob );
					MakeDirMatch( basePath, dirPart, out rule.DirType, out rule.DirPattern, out rule.DirGlob );

					rules.Add( ref rule );
				}
			}

			return new GitIgnoreFile()
			{
				m_basePath = basePath,
				m_rules = rules,
			};
		}

		/// <summary>
		/// "*.log" becomes MatchEnd ".log", "temp*" becomes MatchStart "temp" and "a.txt" becomes
		/// ExactMatch, while "*.[ch]" keeps a wildcard after the star and becomes a Glob.
		/// </summary>
		static void MakeFileMatch(ReadOnlySpan<char> filePart, out GitMatchType matchType, out string matchPattern, out DotNet.Globbing.Glob? matchGlob)
		{
			matchType = GitMatchType.Any;
			matchPattern = "";
			matchGlob = null;

			if( filePart.Length < 1 || filePart.SequenceEqual( "*".AsSpan() ) || filePart.SequenceEqual( "**".AsSpan() ) )
				return;

			if( filePart.IndexOfAny( "*[?".AsSpan() ) == -1 )
			{
				matchType = GitMatchType.ExactMatch;
				matchPattern = filePart.ToString();
				return;
			}

			if( filePart.Length > 1 )
			{
				if( filePart[0] == '*' && filePart.Slice( 1 ).IndexOfAny( "*[?".AsSpan() ) == -1 )
				{
					matchType = GitMatchType.MatchEnd;
					matchPattern = filePart.Slice( 1 ).ToString();
					return;
				}
				if( filePart[filePart.Length - 1] == '*' && filePart.Slice( 0, filePart.Length - 1 ).IndexOfAny( "*[?".AsSpan() ) == -1 )
				{
					matchType = GitMatchType.MatchStart;
					matchPattern = filePart.Slice( 0, filePart.Length - 1 ).ToString();
					return;
				}
			}

			matchType = GitMatchType.Glob;
			matchPattern = filePart.ToString();
			matchGlob = DotNet.Globbing.Glob.Parse( matchPattern );
		}

		/// <summary>
		/// True when the file at fullPath, below this file's folder, is ignored: the last rule
		/// matching both the folder and the name of the file, or of a folder it lies in, decides,
		/// and a negated rule takes it back.
		/// </summary>
		public bool IsMatch( string fullPath )
		{
			var path = fullPath.Replace( '\\', '/' );
			if( !path.StartsWith( m_basePath + "/", StringComparison.OrdinalIgnoreCase ) )
				return false;

			bool isIgnored = false;
			foreach( ref var rule in m_rules.Span )
			{
				// the file itself, then each folder above it up to this file's folder
				for( int end = path.Length; end > m_basePath.Length; end = path.LastIndexOf( '/', end - 1 ) )
				{
					int lastSlash = path.LastIndexOf( '/', end - 1 );
					string dir = path.Substring( 0, lastSlash + 1 ); // ends with a slash
					string name = path.Substring( lastSlash + 1, end - lastSlash - 1 );
					string relativeDir = dir.Substring( m_basePath.Length ).Trim( '/' );
					if( IsPartMatch( rule.FileType, rule.FilePattern, rule.FileGlob, name ) &&
						IsDirMatch( rule.DirType, rule.DirPattern, rule.DirGlob, dir, relativeDir ) )
					{
						isIgnored = !rule.IsNegate;
						break;
					}
				}
			}
			return isIgnored;
		}

		static bool IsPartMatch( GitMatchType type, string pattern, DotNet.Globbing.Glob glob, string text )
		{
			switch( type )
			{
				case GitMatchType.Any: return true;
				case GitMatchType.ExactMatch: return text.Equals( pattern, StringComparison.OrdinalIgnoreCase );
				case GitMatchType.MatchStart: return text.StartsWith( pattern, StringComparison.OrdinalIgnoreCase );
				case GitMatchType.MatchEnd: return text.EndsWith( pattern, StringComparison.OrdinalIgnoreCase );
				case GitMatchType.MatchAnywhere: return text.Contains( pattern, StringComparison.OrdinalIgnoreCase );
				default: return glob.IsMatch( text );
			}
		}

		/// <summary>
		/// dir is the full folder with a closing slash, as MatchStart patterns are built;
		/// MatchAnywhere and Glob look only below this file's folder (relativeDir), a Glob without a
		/// slash at the folder's own name, as a plain name matches at any depth.
		/// </summary>
		static bool IsDirMatch( GitMatchType type, string pattern, DotNet.Globbing.Glob glob, string dir, string relativeDir )
		{
			if( type == GitMatchType.MatchStart )
				return dir.StartsWith( pattern, StringComparison.OrdinalIgnoreCase ) && dir.Length > pattern.Length && dir[pattern.Length] == '/';
			if( type == GitMatchType.Glob )
				return glob.IsMatch( !pattern.Contains( '/' ) ? relativeDir.Substring( relativeDir.LastIndexOf( '/' ) + 1 ) :
					pattern[0] == '/' ? "/" + relativeDir : relativeDir );
			return IsPartMatch( type, pattern, glob, "/" + relativeDir + "/" );
		}

		static void MakeDirMatch( string basePath, ReadOnlySpan<char> dirPart, out GitMatchType matchType, out string matchPattern, out DotNet.Globbing.Glob? matchGlob )
		{
			matchType = GitMatchType.Any;
			matchPattern = "";
			matchGlob = null;

			if( dirPart.Length < 1 || dirPart.SequenceEqual( "*".AsSpan() ) || dirPart.SequenceEqual( "**".AsSpan() ) )
				return;

			if( dirPart.EndsWith( "/**".AsSpan() ) )
				dirPart = dirPart.Slice( 0, dirPart.Length - 3 );

			if( dirPart.IndexOfAny( "*[?".AsSpan() ) == -1 )
			{
				int firstSlash = dirPart.IndexOf( '/' );
				if( firstSlash != (dirPart.Length - 1) && firstSlash != -1 )
				{
					// contains a slash, but not at the end: This is a match against the start, but from the base path
					matchPattern = basePath + "/" + dirPart.TrimStart( '/' ).ToString();
					matchType = GitMatchType.MatchStart;
					return;
				}

				// no slash? We ignore, and build a directory to ignore always
				// has a slash? We build a directory to ignore always
				// a lone "/" becomes "//", which only this file's own folder matches
				matchPattern = "/" + dirPart.TrimStart( '/' ).ToString() + "/";
				matchType = GitMatchType.MatchAnywhere;
				return;
			}

			matchType = GitMatchType.Glob;
			matchPattern = dirPart.ToString();
			matchGlob = DotNet.Globbing.Glob.Parse( matchPattern );
		}
	}
}
