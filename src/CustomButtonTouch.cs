/*
 * A Button that can raise separate TouchDown and TouchUp events when outside code calls
 * OnTouchDown or OnTouchUp.
 */
using System;
using Xamarin.Forms;

namespace MobileTechnician
{

	public class CustomButtonTouch : Button
	{

		public event EventHandler TouchDown;
		public event EventHandler TouchUp;

		/// <summary>
		/// Does nothing when no handler is attached.
		/// </summary>
		public void OnTouchDown()
		{
			if (TouchDown != null) TouchDown(this, new EventArgs());
		}

		public void OnTouchUp()
		{
			if (TouchUp != null) TouchUp(this, new EventArgs());
		}

	}

}
