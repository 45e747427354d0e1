/*
 * A WebView with an extra Uri string held as a bindable property, so it can be data-bound.
 */
using System;
using Xamarin.Forms;

namespace MobileTechnician
{

    public class CustomWebView : WebView
    {


        /// <summary>
        /// Defaults to null.
        /// </summary>
        public static readonly BindableProperty UriProperty = BindableProperty.Create<CustomWebView, string> (p => p.Uri, default (string));

        public string Uri
        {
            get { return (string)GetValue(UriProperty); }
            set { SetValue(UriProperty, value); }
        }
    }

}
