using System.Windows;
using System.Windows.Interop;

namespace Geode.WPF.Services
{
	// From: https://docs.microsoft.com/en-gb/windows-sdk/develop/ui-input/retrieve-hwnd
	public static class InitializeWithWindowHelper
	{
		/// <summary>
		/// Associates this dialog with another window
		/// </summary>
		/// <param name="picker">This dialog box</param>
		public static void InitializeWithWindow(object picker)
		{
			// Get the current window
			var currentWindow = Application.Current.MainWindow;
			// EnsureHandle creates the window handle if the main window has not been shown yet, so
			// the picker always has an owner.
			var windowHandle = new WindowInteropHelper(currentWindow).EnsureHandle();
			((IInitializeWithWindow) picker).Initialize(windowHandle);
		}
	}
}
