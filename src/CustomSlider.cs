/*
 * A Slider that adds TouchDown and TouchUp events, raised by calling the public delegates
 * TouchDownEvent and TouchUpEvent.
 */
using System;
using Xamarin.Forms;

namespace MobileTechnician
{

	public class CustomSlider : Slider
	{
		public EventHandler TouchDownEvent;
		public EventHandler TouchUpEvent;


		public event EventHandler TouchDown;
		public event EventHandler TouchUp;

		public CustomSlider()
		{
			// Does nothing when no handler is attached.
			TouchDownEvent = delegate
			{
				if (TouchDown != null) TouchDown(this, EventArgs.Empty);
			};

			TouchUpEvent = delegate
			{
				if (TouchUp != null) TouchUp(this, EventArgs.Empty);
			};
		}
	}

}
