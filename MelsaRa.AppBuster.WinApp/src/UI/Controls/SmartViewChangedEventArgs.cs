/*
 * Carries the SmartView value that an event reports as the new view.
 */
using System;

namespace MelsaRa.AppBuster.WinApp.UI.Controls
{
	public sealed class SmartViewChangedEventArgs : EventArgs
	{
		public SmartViewChangedEventArgs( SmartView view )
		{
			View = view;
		}

		public SmartView View { get; }
	}
}
