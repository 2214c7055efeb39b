/*
 * Colour slots of the thumbnail, indexes into ColorManager.ThumbColors. The first seven mirror
 * SequenceEditType in order, so a line's display type converts by a cast; the rest are the
 * thumbnail's own parts. The thumbnail keeps the highest value of the lines it merges into one
 * row, so the less matching types come later.
 */
namespace Diffinity {
  public enum ThumbColorType : byte {
    Processing,
    Match,
    OnlyInLeft,
    OnlyInRight,
    Changed,
    Edited,
    Locked,
    Transparent,
    Margin,
    EditHighlight,
    Indicator,
  }
}
