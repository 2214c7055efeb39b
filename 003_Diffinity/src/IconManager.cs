/*
 * Holds every shared image as a static property: each initializer builds a bitmap from a pack URI
 * into the application's compiled resources and freezes it through LoadFrozen. All initializers
 * run once, in declaration order, the first time any member of the class is used, so every image
 * is decoded together at that point rather than when it is first shown. Frozen images are
 * immutable, so one instance can be bound from any number of controls and read from any thread.
 */
using System;
using System.Windows.Media;

namespace Diffinity
{
    public static class IconManager
    {
        public static ImageSource DiskIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/disk.png");
        /// <summary>
        /// The setters are public, so a caller may swap an icon at run time; such a replacement
        /// does not pass through LoadFrozen and is only as frozen as the caller made it.
        /// </summary>
        public static ImageSource DiskLockedIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/disk-locked.png");
        public static ImageSource ReloadIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/reload.png");
        public static ImageSource CopyLeftToRight { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/copy-right.png");
        public static ImageSource CopyRightToLeft { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/copy-left.png");
        public static ImageSource CutIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/cut.png");
        public static ImageSource PasteIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/paste_plain.png");
        public static ImageSource CopyIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/page_copy.png");
        public static ImageSource DeleteIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/delete.png");

        /// <summary>
        /// Property names and file names differ in several places, for example here and in the two
        /// FolderOnlyIn icons, so find an image by the path in its initializer.
        /// </summary>
        public static ImageSource Folder16x16Icon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/folder-horizontal-open.png");

        public static ImageSource Plus9x9Icon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/Plus9x9.png");

        public static ImageSource Minus9x9Icon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/Minus9x9.png");
        public static ImageSource Document16x16Icon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/Document16x16.png");

        public static ImageSource TextDocument16x16Icon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/TextDocument16x16.png");

        public static ImageSource DocumentOnlyInLeft16x16Icon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/DocOnlyInLeft16x16v3.png");
        public static ImageSource DocumentOnlyInRight16x16Icon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/DocOnlyInRight16x16v3.png");

        public static ImageSource DocumentDifferent16x16Icon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/DocumentDifferent16x16.png");

        public static ImageSource DocumentWSDifferent16x16Icon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/DocumentWSDifferent16x16.png");

        public static ImageSource FolderOnlyInRight16x16Icon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/FolderRightOnlyv2.png");

        public static ImageSource FolderOnlyInLeft16x16Icon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/FolderLeftOnlyv2.png");

        public static ImageSource ExpandAllIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/ExpandAll.png");
        public static ImageSource ExpandDiffIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/ExpandAllDiff.png");

        public static ImageSource CollapseAllIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/CollapseAll.png");

        /// <summary>
        /// An exception from any one initializer fails the type's static initialization, after
        /// which every IconManager member throws TypeInitializationException, not just the one
        /// whose image failed.
        /// </summary>
        public static ImageSource InvisibleIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/InvisibleIcon.png");
        public static ImageSource EnqueuedIcon { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/Enqueued.png");

        public static ImageSource TabIconDocument15x15 { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/tabIconDoc15x15.png");

        public static ImageSource TabIconDocumentCheck15x15 { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/tabIconDocCheck15x15.png");

        public static ImageSource TabIconDocumentInfo15x15 { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/tabIconDocInfo15x15.png");

        public static ImageSource TabIconDocumentWarn15x15 { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/tabIconDocWarn15x15.png");

        public static ImageSource TabIconFolder15x15 { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/tabIconFolder15x15.png");

        public static ImageSource AlignmentMarker { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/alignmentMarker.png");

        public static ImageSource AlignmentMarkerClear { get; set; } =
            LoadFrozen(@"pack://application:,,,/Images/alignmentMarkerClear.png");

        private static ImageSource LoadFrozen(string uri)
        {
            System.Windows.Media.Imaging.BitmapImage image = new System.Windows.Media.Imaging.BitmapImage(new Uri(uri, UriKind.Absolute));
            image.Freeze();
            return image;
        }
    }
}
