/*
 * Builds the encoding menus: one item per SelectableEncodings value (Tag holds its int value),
 * then a submenu with every encoding the system knows (Tag holds its EncodingInfo). Every item
 * gets the same click handler, and CheckMatchingEncodingMenuItem moves the checkmark.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using DiffCore;
using static DiffCore.EncodingsUtils;

namespace Diffinity
{
	public static class EncodingMenuHelper
	{
		public static void AddEncodingMenuItems(ItemsControl menu, RoutedEventHandler clickHandler)
		{
			foreach (SelectableEncodings selectable in Enum.GetValues(typeof(SelectableEncodings)))
			{
				var item = new MenuItem() { Header = selectable.ToString(), Tag = (int)selectable };
				item.Click += clickHandler;
				menu.Items.Add(item);
			}

			var others = new MenuItem() { Header = "Other encodings" };
			foreach (EncodingInfo encInfo in EncodingsUtils.GetAllEncodings())
			{
				var item = new MenuItem() { Header = encInfo.DisplayName + " (" + encInfo.CodePage + ")", Tag = encInfo };
				item.Click += clickHandler;
				others.Items.Add(item);
			}
			menu.Items.Add(others);
		}

		/// <summary>
		/// Checks menuItem and unchecks every other item of the menu and its submenus; a submenu is
		/// checked when it holds the chosen item. A null menu checks only menuItem.
		/// </summary>
		public static void CheckMatchingEncodingMenuItem(ItemsControl menu, MenuItem menuItem)
		{
			if (menu == null)
			{
				menuItem.IsChecked = true;
				return;
			}
			foreach (var obj in menu.Items)
			{
				if (obj is not MenuItem item)
					continue;
				bool containsChosen = false;
				foreach (var sub in item.Items)
				{
					if (sub is MenuItem subItem)
					{
						subItem.IsChecked = subItem == menuItem;
						containsChosen |= subItem.IsChecked;
					}
				}
				item.IsChecked = item == menuItem || containsChosen;
			}
		}

		/// <summary>
		/// The encoding a SelectableEncodings value stands for; AutoDetect gives null, since the
		/// file decides.
		/// </summary>
		public static Encoding GetEncodingFromSelectableEncodings(SelectableEncodings selectable)
		{
			switch (selectable)
			{
				case SelectableEncodings.SystemDefault: return Encoding.Default;
				case SelectableEncodings.UTF8: return new UTF8Encoding(true);
				case SelectableEncodings.UTF8NoBom: return new UTF8Encoding(false);
				case SelectableEncodings.UTF16BE: return new UnicodeEncoding(true, true);
				case SelectableEncodings.UTF16BENoBom: return new UnicodeEncoding(true, false);
				case SelectableEncodings.UTF16LE: return new UnicodeEncoding(false, true);
				case SelectableEncodings.UTF16LENoBom: return new UnicodeEncoding(false, false);
				case SelectableEncodings.UTF32BE: return new UTF32Encoding(true, true);
				case SelectableEncodings.UTF32BENoBom: return new UTF32Encoding(true, false);
				case SelectableEncodings.UTF32LE: return new UTF32Encoding(false, true);
				case SelectableEncodings.UTF32LENoBom: return new UTF32Encoding(false, false);
				default: return null;
			}
		}
	}
}
