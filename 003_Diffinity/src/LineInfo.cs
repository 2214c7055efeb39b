/*
 * Per-line diff data: an edit index together with its string edits.
 */
using System.Diagnostics;

namespace Diffinity {
  [DebuggerDisplay("EditIndex: {EditIndex}")]
  internal struct LineInfo {
    public int EditIndex;
    public DiffCore.StringEdit[] StringEdits;
  }
}
