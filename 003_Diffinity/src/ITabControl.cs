/*
 * The contract each document tab implements so its host can drive it: swapping sides, reloading,
 * closing, undocking, stepping and copying edit blocks, applying settings, and reporting its paths
 * and enabled buttons.
 */
using DiffCore;
using System.Windows.Input;

namespace Diffinity {
  public interface ITabControl {
    void SwapLeftRight();
    void ReloadTab();
    bool OnClose();
    bool TryUndock();
    bool NextEditBlock();
    bool PreviousEditBlock();
    void InvalidateSettings();
    void ApplySettings(SettingsData set);
    void TabHeaderSettingsChanged();
    void PreviewKeyPress(KeyEventArgs e);
    UIButtons GetEnabledButtons();
    void GetPaths(out string leftPath, out string rightPath);
    void CopySelectedEdits(bool leftToRight, bool stepAfterCopy);
    void UpdateHeaderText(bool updateWindowHeader = true, bool forceHideDiffCount = false);
  }
}
