/*
 * A manual alignment marker: a run of lines on each side that PerformDiff keeps together as one
 * Locked edit, so only the gaps between blocks are diffed. Line numbers are zero-based.
 */
namespace Diffinity {
  public struct LockedBlock {
    public int LeftLineNumber;
    public int RightLineNumber;
    public int LeftCount;
    public int RightCount;
  }
}
