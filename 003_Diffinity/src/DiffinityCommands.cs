/*
 * Creates one shared RoutedCommand object for each keyboard or menu action in the comparison tool.
 * It also attaches the default key gestures to each command. All of them are built once, in the
 * static constructor, and then exposed as readonly static fields. WPF matches an incoming key
 * press against a command's gestures only when an element on the focus route has a CommandBinding
 * for that command. That binding also decides what the command does. A command with no gestures
 * can only be raised by a command source, such as a menu item or a toolbar button.
 */
using System.Windows.Input;

namespace Diffinity
{
    /// <summary>
    /// CommandBindings and command sources match by object identity, not by name. Every binding
    /// must therefore use these exact instances; a new RoutedCommand with the same name string
    /// would never match them.
    /// </summary>
    public static class DiffinityCommands
    {
        /// <summary>
        /// The static constructor runs before any field is first read, so no caller ever sees a
        /// null command. Each name string repeats its field's name and is what RoutedCommand.Name
        /// reports. Every command uses App as its owner type.
        /// </summary>
        static DiffinityCommands()
        {
            // Ctrl+N and Ctrl+Shift+N stay separate because a KeyGesture requires the modifiers to
            // match exactly. Pressing Ctrl+Shift+N therefore raises only NewFolders.
            NewFiles = new RoutedCommand("NewFiles", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.N, ModifierKeys.Control),
                             });
            NewFolders = new RoutedCommand("NewFolders", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.N, ModifierKeys.Control | ModifierKeys.Shift),
                             });
            // These two commands have no gestures, so only command sources bound to them can raise
            // them.
            SaveLeftAs = new RoutedCommand("SaveLeftAs", typeof(App));
            SaveRightAs = new RoutedCommand("SaveRightAs", typeof(App));
            // Letter keys must carry a modifier, because KeyGesture rejects a bare letter. That is
            // why Ctrl is used here and on every other letter gesture.
            GotoLine = new RoutedCommand("GotoLine", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.G, ModifierKeys.Control),
                             });
            // Any of the four gestures raises the same command. D2 is the top-row digit key, which
            // is a different Key value from NumPad2. Alt+Shift+Down is also mapped here, so with
            // Alt+Shift held the arrow keys both move between differences and copy with a step.
            NextDiff = new RoutedCommand("NextDiff", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F8),
                                 new KeyGesture(System.Windows.Input.Key.Down, ModifierKeys.Alt),
                                 new KeyGesture(System.Windows.Input.Key.D2, ModifierKeys.Control),
                                 new KeyGesture(System.Windows.Input.Key.Down, ModifierKeys.Alt | ModifierKeys.Shift),
                             });
            
            // This mirrors NextDiff gesture for gesture, with F7, Up and D1 in place of F8, Down
            // and D2. Keep the two lists in step when changing them.
            PreviousDiff = new RoutedCommand("PreviousDiff", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F7),
                                 new KeyGesture(System.Windows.Input.Key.Up, ModifierKeys.Alt),
                                 new KeyGesture(System.Windows.Input.Key.D1, ModifierKeys.Control),
                                 new KeyGesture(System.Windows.Input.Key.Up, ModifierKeys.Alt | ModifierKeys.Shift),
                             });
            
            // Alt+Home and Alt+End jump to either end of the differences. Plain Home and End are
            // left to the editors.
            FirstDiff = new RoutedCommand("FirstDiff", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.Home, ModifierKeys.Alt),
                             });
            LastDiff = new RoutedCommand("LastDiff", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.End, ModifierKeys.Alt),
                             });
            
            // Plain F7 and F8 already belong to PreviousDiff and NextDiff. Adding Shift makes
            // distinct gestures, because modifiers must match exactly.
            PreviousMatch = new RoutedCommand("PreviousMatch", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F7, ModifierKeys.Shift),
                             });
            NextMatch = new RoutedCommand("NextMatch", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F8, ModifierKeys.Shift),
                             });
            
            // F9 and F10 take no modifier; function keys are allowed bare, unlike letters and
            // digits.
            PreviousLineDiff = new RoutedCommand("PreviousLineDiff", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F9),
                             });
            NextLineDiff = new RoutedCommand("NextLineDiff", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F10),
                             });
            
            // The step variants sit on the next two function keys, F11 and F12, again with no
            // modifier.
            PreviousLineDiffAndStep = new RoutedCommand("PreviousLineDiffAndStep", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F11)
                             });
            NextLineDiffAndStep = new RoutedCommand("NextLineDiffAndStep", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F12)
                             });
            
            // Alt+Left and Alt+Right copy across. Adding Shift selects the step variants below.
            CopyLeft = new RoutedCommand("CopyLeft", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.Left, ModifierKeys.Alt),
                             });
            CopyRight = new RoutedCommand("CopyRight", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.Right, ModifierKeys.Alt),
                             });
            
            CopyLeftAndStep = new RoutedCommand("CopyLeftAndStep", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.Left, ModifierKeys.Alt | ModifierKeys.Shift),
                             });
            CopyRightAndStep = new RoutedCommand("CopyRightAndStep", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.Right, ModifierKeys.Alt | ModifierKeys.Shift),
                             });
            
            // The copy-all commands have no gesture, so a single key press cannot trigger them.
            CopyAllLeft = new RoutedCommand("CopyAllLeft", typeof(App));
            CopyAllRight = new RoutedCommand("CopyAllRight", typeof(App));
            
            // F5 and F6 sit next to each other. Reload and Rediff are separate commands, so each
            // binding can handle them differently.
            Reload = new RoutedCommand("Reload", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F5),
                             });
            Rediff = new RoutedCommand("Rediff", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F6),
                             });
            
            // Ctrl+P opens this command, so no print command can use that gesture without a clash.
            Preferences = new RoutedCommand("Preferences", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.P, ModifierKeys.Control),
                             });
            
            // Exit has no gesture of its own.
            Exit = new RoutedCommand("Exit", typeof(App));
            
            // F3 and Ctrl+F both raise this single Find command. A handler cannot tell which key
            // was pressed.
            Find = new RoutedCommand("Find", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F3),
                                 new KeyGesture(System.Windows.Input.Key.F, ModifierKeys.Control),
                             });
            
            // This command has no gesture. The unified-diff copy uses Ctrl+Alt+C, which cannot
            // clash with a plain Ctrl+C copy because the modifiers must match exactly.
            CopyWhitespaceLeftToRight = new RoutedCommand("CopyWhitespaceLeftToRight", typeof(App));
            CopyAsUnifiedDiff = new RoutedCommand("CopyAsUnifiedDiff", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.C, ModifierKeys.Control | ModifierKeys.Alt),
                             });
            
            // These view toggles have no gestures and are reached only through command sources.
            // PlaceThumnailOnLeft keeps that spelling in both its field and its name string.
            ShowToolbar = new RoutedCommand("ShowToolbar", typeof(App));
            ShowToolbarTextLabels = new RoutedCommand("ShowToolbarTextLabels", typeof(App));
            ShowViewPane = new RoutedCommand("ShowViewPane", typeof(App));
            ShowStatusbar = new RoutedCommand("ShowStatusbar", typeof(App));
            ShowToolbarNextToMenubar = new RoutedCommand("ShowToolbarNextToMenubar", typeof(App));
            PlaceThumnailOnLeft = new RoutedCommand("PlaceThumnailOnLeft", typeof(App));

            // These two toggles also have no gestures.
            ShowWhitespaceCharacters = new RoutedCommand("ShowWhitespaceCharacters", typeof(App));
            AlwaysOnTop = new RoutedCommand("AlwaysOnTop", typeof(App));
            
            // TagChanges on Ctrl+T and SortLines on Alt+T share a key but not a modifier, so they
            // stay distinct.
            TagChanges = new RoutedCommand("TagChanges", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.T, ModifierKeys.Control),
                             });
            SortLines = new RoutedCommand("SortLines", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.T, ModifierKeys.Alt),
                             });
            
            
            // Bare F4 switches focus, while Ctrl+F4 belongs to CloseTab. The two gestures differ
            // only by Ctrl.
            SwitchInputFocus = new RoutedCommand("SwitchInputFocus", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.F4),
                             });
            
            // Either Ctrl+W or Ctrl+F4 closes the tab.
            CloseTab = new RoutedCommand("CloseTab", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.W, ModifierKeys.Control),
                                 new KeyGesture(System.Windows.Input.Key.F4, ModifierKeys.Control),
                             });
            // This command has no gesture.
            SwapLeftRight = new RoutedCommand("SwapLeftRight", typeof(App));
            
            // Ctrl+M adds a marker. Clearing the markers has no gesture, so it cannot be triggered
            // by accident from the keyboard.
            AddManualAlignmentMarker = new RoutedCommand("AddManualAlignmentMarker", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.M, ModifierKeys.Control),
                             });
            ClearManualAlignmentMarkers = new RoutedCommand("ClearManualAlignmentMarkers", typeof(App));
            
            // Enter is a bare gesture. It fires only where the focus route has a binding for this
            // command, and an element that handles Enter itself earlier in the route can consume
            // it first.
            DiffSelectedFiles = new RoutedCommand("DiffSelectedFiles", typeof(App),
                         new InputGestureCollection()
                             {
                                 new KeyGesture(System.Windows.Input.Key.D, ModifierKeys.Control),
                                 new KeyGesture(System.Windows.Input.Key.Enter),
                             });
            
        }

        /// <summary>
        /// These fields are assigned only in the static constructor above. Adding a command needs
        /// both a field here and an assignment there.
        /// </summary>
        public static readonly System.Windows.Input.RoutedCommand NewFiles;
        public static readonly System.Windows.Input.RoutedCommand NewFolders;
        public static readonly System.Windows.Input.RoutedCommand SaveLeftAs;
        public static readonly System.Windows.Input.RoutedCommand SaveRightAs;
        public static readonly System.Windows.Input.RoutedCommand GotoLine;
        public static readonly System.Windows.Input.RoutedCommand NextDiff;
        public static readonly System.Windows.Input.RoutedCommand PreviousDiff;
        public static readonly System.Windows.Input.RoutedCommand FirstDiff;
        public static readonly System.Windows.Input.RoutedCommand LastDiff;
        public static readonly System.Windows.Input.RoutedCommand PreviousMatch;
        public static readonly System.Windows.Input.RoutedCommand NextMatch;
        public static readonly System.Windows.Input.RoutedCommand PreviousLineDiff;
        public static readonly System.Windows.Input.RoutedCommand NextLineDiff;
        public static readonly System.Windows.Input.RoutedCommand PreviousLineDiffAndStep;
        public static readonly System.Windows.Input.RoutedCommand NextLineDiffAndStep;
        public static readonly System.Windows.Input.RoutedCommand CopyLeft;
        public static readonly System.Windows.Input.RoutedCommand CopyRight;
        public static readonly System.Windows.Input.RoutedCommand CopyLeftAndStep;
        public static readonly System.Windows.Input.RoutedCommand CopyRightAndStep;
        public static readonly System.Windows.Input.RoutedCommand CopyAllLeft;
        public static readonly System.Windows.Input.RoutedCommand CopyAllRight;
        public static readonly System.Windows.Input.RoutedCommand Reload;
        public static readonly System.Windows.Input.RoutedCommand Rediff;
        public static readonly System.Windows.Input.RoutedCommand Preferences;
        public static readonly System.Windows.Input.RoutedCommand Exit;
        public static readonly System.Windows.Input.RoutedCommand Find;
        public static readonly System.Windows.Input.RoutedCommand CopyWhitespaceLeftToRight;
        public static readonly System.Windows.Input.RoutedCommand CopyAsUnifiedDiff;
        public static readonly System.Windows.Input.RoutedCommand ShowToolbar;
        public static readonly System.Windows.Input.RoutedCommand ShowToolbarTextLabels;
        public static readonly System.Windows.Input.RoutedCommand ShowViewPane;
        public static readonly System.Windows.Input.RoutedCommand ShowStatusbar;
        public static readonly System.Windows.Input.RoutedCommand ShowToolbarNextToMenubar;
        public static readonly System.Windows.Input.RoutedCommand PlaceThumnailOnLeft;
        public static readonly System.Windows.Input.RoutedCommand ShowWhitespaceCharacters;
        public static readonly System.Windows.Input.RoutedCommand AlwaysOnTop;
        public static readonly System.Windows.Input.RoutedCommand TagChanges;
        public static readonly System.Windows.Input.RoutedCommand SortLines;
        public static readonly System.Windows.Input.RoutedCommand SwitchInputFocus;
        public static readonly System.Windows.Input.RoutedCommand CloseTab;
        public static readonly System.Windows.Input.RoutedCommand SwapLeftRight;
        public static readonly System.Windows.Input.RoutedCommand AddManualAlignmentMarker;
        public static readonly System.Windows.Input.RoutedCommand ClearManualAlignmentMarkers;
        public static readonly System.Windows.Input.RoutedCommand DiffSelectedFiles;
    }
}
