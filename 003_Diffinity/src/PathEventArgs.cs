/*
 * Carries the new path of a FilePathTextBox to its PathUpdated handlers.
 */
using System;

namespace Diffinity {
  public class PathEventArgs : EventArgs {
    public string Path { get; set; }
  }
}
