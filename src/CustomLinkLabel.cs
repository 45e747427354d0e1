/*
 * A Label with a bindable LinkTextColor property that defaults to Color.Default, read and written
 * through GetValue and SetValue.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace MobileTechnician
{
	public class CustomLinkLabel : Label
	{
		public static readonly BindableProperty LinkTextColorProperty = BindableProperty.Create ("LinkTextColor", typeof(Color), typeof(CustomLinkLabel), Color.Default);

		public Color LinkTextColor
		{
			get { return (Color)GetValue (LinkTextColorProperty); }
			set { SetValue (LinkTextColorProperty, value); }
		}

	}
}
