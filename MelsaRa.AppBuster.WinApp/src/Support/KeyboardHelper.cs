/*
 * Reports whether Shift is held right now by reading the Win32 key state for VK_SHIFT and testing
 * the high bit, which GetKeyState sets while the key is down.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.AppBuster.WinApp.UI.Controls;

namespace MelsaRa.AppBuster.WinApp.Support
{
	public class KeyboardHelper
	{
		private const int VK_SHIFT = 0x10;

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern short GetKeyState(int nVirtKey);

		public static bool IsShiftKeyPressed()
		{
			// get the keyboard state and mask out all but the high bit
			return (GetKeyState(VK_SHIFT) & 0x8000) == 0x8000;
		}
	}
}
