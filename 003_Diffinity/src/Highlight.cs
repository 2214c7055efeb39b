/*
 * A highlight position given as line, word and horizontal offsets.
 */
namespace Diffinity {
  public struct Highlight {
    public int LineOffset;
    public int WordOffset;
    public int HorizontalOffset;
  }
}
