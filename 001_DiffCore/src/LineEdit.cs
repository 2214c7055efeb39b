/*
 * Extends SequenceEdit with a DisplayType carried through hashing and copying, and lets an edit
 * give up lines from its start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Lidgren.Core;

namespace DiffCore
{
	[DebuggerDisplay( "Left: idx {LeftIndex} len {LeftLength}     Right: idx {RightIndex} len {RightLength}     Type: {DiffType}     DisplayType: {DisplayType}" )]
	public sealed class LineEdit : SequenceEdit
	{
		public SequenceEditType DisplayType;

		/// <summary>
		/// Mixed in after the base fields, so edits differing only in DisplayType hash differently.
		/// </summary>
		public override void AppendLongHash( ref Hasher hasher )
		{
			base.AppendLongHash( ref hasher );
			hasher.Add( (ulong)this.DisplayType << 6 );
		}

		/// <summary>
		/// target must be a LineEdit, or the cast throws.
		/// </summary>
		public override void CopyTo( SequenceEdit target )
		{
			base.CopyTo( target );
			((LineEdit)target).DisplayType = DisplayType;
		}

		/// <summary>
		/// Moves the start and shrinks the length on each side the edit covers; a Changed edit at
		/// 10 with length 5 becomes 12 with length 3 after ConsumeLines(2).
		/// </summary>
		public void ConsumeLines( int numLines )
		{
			if( DiffType == SequenceEditType.Match || DiffType == SequenceEditType.OnlyInLeft || DiffType == SequenceEditType.Changed )
			{
				LeftIndex += numLines;
				LeftLength -= numLines;
			}
			if( DiffType == SequenceEditType.Match || DiffType == SequenceEditType.OnlyInRight || DiffType == SequenceEditType.Changed )
			{
				RightIndex += numLines;
				RightLength -= numLines;
			}
		}
	}
}
