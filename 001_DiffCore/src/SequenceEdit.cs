/*
 * A single diff edit: a run of LeftLength items at LeftIndex on the left and RightLength items at
 * RightIndex on the right, plus its type. The fields are public and changed in place by the node
 * sliders. Derived edit types can extend hashing and copying through the virtual members.
 */
using Lidgren.Core;
using System;
using System.Diagnostics;
using System.Text;

namespace DiffCore
{
    [DebuggerDisplay("Left: idx {LeftIndex} len {LeftLength}     Right: idx {RightIndex} len {RightLength}     Type: {DiffType}")]
    public class SequenceEdit
    {
        public SequenceEditType DiffType;
        public int LeftIndex;
        public int RightIndex;
        public int LeftLength;
        public int RightLength;
        /// <summary>
        /// Packs type, indices and lengths into one ulong by XOR, with fields shifted by 0, 16, 32
        /// and 48 bits, and feeds it to the hasher. Values wider than 16 bits overlap the next
        /// field.
        /// </summary>
        public virtual void AppendLongHash(ref Hasher hasher)
        {
            ulong val =
                ((byte)DiffType) ^
                ((ulong) LeftIndex) ^
                ((ulong) RightIndex << 16) ^
                ((ulong) LeftLength << 32) ^
                ((ulong) RightLength << 48);
            hasher.Add(val);
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(40);
            sb.Append('[');
            sb.Append(DiffType);
            if (DiffType != SequenceEditType.OnlyInRight)
            {
                sb.Append(DiffType == SequenceEditType.OnlyInLeft ? " " : " Left ");
                if (LeftLength > 1)
                    sb.Append("lines " + LeftIndex.ToString() + "-" + (LeftIndex + LeftLength - 1).ToString());
                else
                    sb.Append("line " + LeftIndex.ToString());
            }
            if (DiffType != SequenceEditType.OnlyInLeft)
            {
                sb.Append(DiffType == SequenceEditType.OnlyInRight ? " " : " Right ");
                if (RightLength > 1)
                    sb.Append("lines " + RightIndex.ToString() + "-" + (RightIndex + RightLength - 1).ToString());
                else
                    sb.Append("line " + RightIndex.ToString());
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Copies only the five base fields; derived edit types override this to copy their own
        /// fields.
        /// </summary>
        public virtual void CopyTo(SequenceEdit target)
        {
            target.DiffType = DiffType;
            target.LeftIndex = LeftIndex;
            target.RightIndex = RightIndex;
            target.LeftLength = LeftLength;
            target.RightLength = RightLength;
        }
    }
}
