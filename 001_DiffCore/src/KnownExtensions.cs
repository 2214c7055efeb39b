/*
 * Classifies a file as text or binary from its extension. The extension is reduced to a 32-bit
 * hash, looked up first in a fixed table filled by the static constructor and then in counters
 * that Learn builds at run time. Learned counts decide only when every observation for that
 * extension agreed and there were at least LearnedExtensionThreshold of them. Callers hand the
 * extensionHash returned by Classify to Learn once they know the answer, so both must use the same
 * hash.
 */
using System;
using System.Collections.Generic;
using Lidgren.Core;

namespace DiffCore
{
	public static class KnownExtensions
	{
		/// <summary>
		/// Built-in classifications keyed by extension hash; they take precedence over anything
		/// learned.
		/// </summary>
		static Dictionary<uint, ExtensionClassification> s_extensions = new Dictionary<uint, ExtensionClassification>();
		/// <summary>
		/// Per-extension counts of binary and text observations; Learn creates and increments
		/// entries, and Classify reads them.
		/// </summary>
		static FastDictionary<uint, LearnedExtensionData> s_learnedExtensions = new FastDictionary<uint, LearnedExtensionData>( 64 );

		/// <summary>
		/// Observations needed before a learned result counts: 16 consistent binary sightings give
		/// Binary, 15 still give Unknown.
		/// </summary>
		const int LearnedExtensionThreshold = 16;

		/// <summary>
		/// Returns Unknown for an empty name, an extension in neither table, or a learned entry
		/// that is mixed or below the threshold.
		/// </summary>
		public static ExtensionClassification Classify( System.ReadOnlySpan<char> filename, out uint extensionHash )
		{
			if( filename.Length == 0 )
			{
				extensionHash = 0;
				return ExtensionClassification.Unknown;
			}
			// Path.GetExtension yields the extension with its dot, or an empty span when there is
			// none; its FNV1aLower hash must equal a key in s_extensions to hit the built-in
			// table.
			var ext = System.IO.Path.GetExtension( filename );
			extensionHash = HashUtil.FNV1aLower( ext );


			// Checked before the learned counts, so Learn cannot override a built-in entry.
			if( s_extensions.TryGetValue( extensionHash, out var value ) )
				return value;

			// A reference into the dictionary, so the entry is read in place; found tells whether
			// it exists.
			ref var learnedDataRef = ref s_learnedExtensions.TryGetRef( extensionHash, out bool found );
			if( found )
			{
				// For example, 20 binary and 0 text gives Binary, while 20 binary and 1 text
				// passes neither check and falls through to Unknown.
				if( learnedDataRef.WasText == 0 )
				{
					if( learnedDataRef.WasBinary >= LearnedExtensionThreshold )
						return ExtensionClassification.Binary;
					return ExtensionClassification.Unknown;
				}
				if( learnedDataRef.WasBinary == 0 )
				{
					if( learnedDataRef.WasText >= LearnedExtensionThreshold )
						return ExtensionClassification.Text;
					return ExtensionClassification.Unknown;
				}
			}
			// Learn only increments counts, so an extension once seen both ways stays Unknown from
			// then on.
			return ExtensionClassification.Unknown;
		}

		/// <summary>
		/// Records one observation for an extension hash, creating the entry on first use.
		/// </summary>
		public static void Learn( uint extensionHash, bool wasBinary )
		{
			ref var learnedDataRef = ref s_learnedExtensions.GetOrInit( extensionHash, out bool needsInit );
			if( wasBinary )
				++learnedDataRef.WasBinary;
			else
				++learnedDataRef.WasText;
		}

		/// <summary>
		/// Runs once before the class is first used. Each key must equal the FNV1aLower extension
		/// hash computed in Classify, or it is never matched.
		/// </summary>
		static KnownExtensions()
		{
			s_extensions[1384894805] = ExtensionClassification.Binary; // .zip
			s_extensions[1388056268] = ExtensionClassification.Binary; // .7z
			s_extensions[4178554255] = ExtensionClassification.Binary; // .tar
			s_extensions[1128223456] = ExtensionClassification.Binary; // .rar
			s_extensions[3508679078] = ExtensionClassification.Binary; // .iso
			s_extensions[4285742059] = ExtensionClassification.Binary; // .apk
			s_extensions[1680899145] = ExtensionClassification.Binary; // .exe
			s_extensions[1073212172] = ExtensionClassification.Binary; // .dmg
			s_extensions[3388221377] = ExtensionClassification.Binary; // .vdi
			s_extensions[3211133207] = ExtensionClassification.Binary; // .vmdk
			s_extensions[475261704] = ExtensionClassification.Binary; // .cab
			s_extensions[3767956097] = ExtensionClassification.Binary; // .ar
			s_extensions[3498925813] = ExtensionClassification.Binary; // .jar
			s_extensions[60500596] = ExtensionClassification.Binary; // .bz2
			s_extensions[2196542689] = ExtensionClassification.Binary; // .gz
			s_extensions[3478352337] = ExtensionClassification.Binary; // .xz
			s_extensions[106392356] = ExtensionClassification.Binary; // .bin
			s_extensions[2194571213] = ExtensionClassification.Binary; // .bz
			s_extensions[592705037] = ExtensionClassification.Binary; // .z
			s_extensions[3098210579] = ExtensionClassification.Binary; // .squashfs
			s_extensions[3114988198] = ExtensionClassification.Binary; // .deb
			s_extensions[2194571213] = ExtensionClassification.Binary; // .bz
			s_extensions[2561755776] = ExtensionClassification.Binary; // .swf
			s_extensions[1418012632] = ExtensionClassification.Binary; // .wim
			s_extensions[928238990] = ExtensionClassification.Binary; // .lzo
			s_extensions[2617129224] = ExtensionClassification.Binary; // .cpio
			s_extensions[2722009173] = ExtensionClassification.Binary; // .raw
			s_extensions[2436789650] = ExtensionClassification.Binary; // .gif
			s_extensions[1410229896] = ExtensionClassification.Binary; // .vdr
			s_extensions[315769482] = ExtensionClassification.Binary; // .lzh
			s_extensions[3378231076] = ExtensionClassification.Binary; // .vhd
			s_extensions[1395826717] = ExtensionClassification.Binary; // .lzma
			s_extensions[4203690625] = ExtensionClassification.Binary; // .rpm
			s_extensions[4186913006] = ExtensionClassification.Binary; // .nupkg
			s_extensions[4170135387] = ExtensionClassification.Binary; // .msi
			s_extensions[4153357768] = ExtensionClassification.Binary; // .cur
			s_extensions[141773334] = ExtensionClassification.Binary; // .class
			s_extensions[3609481997] = ExtensionClassification.Binary; // .uExt
			s_extensions[4033737770] = ExtensionClassification.Binary; // .qcow
			s_extensions[3861553530] = ExtensionClassification.Binary; // .qcow2
			s_extensions[3410653481] = ExtensionClassification.Binary; // .vpcx
			s_extensions[1012127085] = ExtensionClassification.Binary; // .hdd
			s_extensions[919924088] = ExtensionClassification.Binary; // .ata
			s_extensions[1947222478] = ExtensionClassification.Binary; // .pkg
			s_extensions[1864614311] = ExtensionClassification.Binary; // .eot
			s_extensions[811384037] = ExtensionClassification.Binary; // .pea
			s_extensions[3110070135] = ExtensionClassification.Binary; // .ear
			s_extensions[3960394863] = ExtensionClassification.Binary; // .udf
			s_extensions[1680774923] = ExtensionClassification.Binary; // .elf
			s_extensions[1748009621] = ExtensionClassification.Binary; // .fat
			s_extensions[543089228] = ExtensionClassification.Binary; // .bhd
			s_extensions[1443638039] = ExtensionClassification.Binary; // .war
			s_extensions[1222424683] = ExtensionClassification.Binary; // .asar
			s_extensions[3476948221] = ExtensionClassification.Binary; // .zst
			s_extensions[3202670529] = ExtensionClassification.Binary; // .zstd
			s_extensions[3551364954] = ExtensionClassification.Binary; // .apfs
			s_extensions[3529229647] = ExtensionClassification.Binary; // .appx
			s_extensions[374541429] = ExtensionClassification.Binary; // .mpkg
			s_extensions[838913572] = ExtensionClassification.Binary; // .sit

			// Extensions classified as text.
			s_extensions[1456745942] = ExtensionClassification.Text; // .txt
			s_extensions[2316536198] = ExtensionClassification.Text; // .html
			s_extensions[1426315967] = ExtensionClassification.Text; // .yaml
			s_extensions[2570120820] = ExtensionClassification.Text; // .md
			s_extensions[4056253513] = ExtensionClassification.Text; // .json
			s_extensions[1574189275] = ExtensionClassification.Text; // .xml
			s_extensions[2636778681] = ExtensionClassification.Text; // .css
			s_extensions[1457164254] = ExtensionClassification.Text; // .cs
			s_extensions[2187515219] = ExtensionClassification.Text; // .cpp
			s_extensions[866032410] = ExtensionClassification.Text; // .hpp
			s_extensions[2641099312] = ExtensionClassification.Text; // .csproj
			s_extensions[754654932] = ExtensionClassification.Text; // .vcxproj
			s_extensions[3203123115] = ExtensionClassification.Text; // .tex
			s_extensions[1613467945] = ExtensionClassification.Text; // .msl
			s_extensions[1293625206] = ExtensionClassification.Text; // .frag
			s_extensions[71852739] = ExtensionClassification.Text; // .vert
			s_extensions[109158020] = ExtensionClassification.Text; // .bat
			s_extensions[815699553] = ExtensionClassification.Text; // .sln
			s_extensions[1861662575] = ExtensionClassification.Text; // .psm1
			s_extensions[3534858618] = ExtensionClassification.Text; // .asmdef
			s_extensions[1215192953] = ExtensionClassification.Text; // .as
			s_extensions[425462666] = ExtensionClassification.Text; // .ino
			s_extensions[2651941483] = ExtensionClassification.Text; // .hlsl
			s_extensions[4195568883] = ExtensionClassification.Text; // .shader
			s_extensions[1306312778] = ExtensionClassification.Text; // .svg
			s_extensions[590498143] = ExtensionClassification.Text; // .hbs
		}
	}
}
