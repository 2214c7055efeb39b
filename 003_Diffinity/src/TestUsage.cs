/*
 * Test constructs a new SettingsData and keeps no reference to it.
 */
using Diffinity;
using System.Windows;

namespace Diffinity
{
	public class TestUsage
	{
		public void Test()
		{
			new SettingsData();
		}
	}
}
