/*
 * Enums used by the custom dialogs: the icon to show, the button the user chose, and where popups
 * are placed.
 */
namespace Diffinity {
  public enum CustomDialogIcon {
    None = 0,
    Information = 1,
    Question = 2,
    Warning = 3,
    Error = 4,
  }

  public enum CustomDialogResult {
    Cancel = 0,
    Yes = 1,
    No = 2,
    Always = 3,
    Never = 4,
    OverwriteAndRemoveReadOnly = 5,
    WriteToDifferentLocation = 6,
  }

  public enum CustomPopupDialogStacking {
    BottomRight = 0,
    Center = 1,
  }
}
