/*
 * Which of a FolderCompareItem's bound visuals are stale until its next UpdateUI.
 */
using System;

namespace Diffinity {
  [Flags]
  public enum UIInvalidFlags {
    None = 0,
    Icon = 1 << 0,
    DiffPretty = 1 << 1,
    RowColor = 1 << 2,
    Expander = 1 << 3,
    All = Icon | DiffPretty | RowColor | Expander,
  }
}
