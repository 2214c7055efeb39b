/*
 * A manual alignment marker: PerformDiff makes it a Locked edit that splits the diff, so only the
 * gaps between blocks are diffed. Line numbers are zero-based.
 */
namespace Diffinity {
  public struct LockedBlock {
    public int LeftLineNumber;
    public int RightLineNumber;
    public int LeftCount;
    public int RightCount;
  }
}
