/*
 * The toolbar buttons a tab reports as enabled through ITabControl.GetEnabledButtons.
 */
using System;

namespace Diffinity {
  [Flags]
  public enum UIButtons {
    None = 0,
    Next = 1 << 0,
    Previous = 1 << 1,
    Reload = 1 << 2,
  }
}
