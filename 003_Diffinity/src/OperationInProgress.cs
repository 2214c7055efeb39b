/*
 * Bulk operations of a ComparisonDocument during which the LineTracker hooks leave the edits
 * alone. Set with |= and cleared with &= ~, so both can be active at once.
 */
using System;

namespace Diffinity {
  [Flags]
  public enum OperationInProgress {
    None = 0,
    Reloading = 1 << 0,
    CopyEdits = 1 << 1,
  }
}
