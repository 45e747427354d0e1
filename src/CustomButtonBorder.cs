/*
 * Button subclass that sets the same fixed hex background color when constructed.
 */
using Xamarin.Forms;

namespace MobileTechnician
{
    public class CustomButtonBorder : Button
    {
        public CustomButtonBorder()
        {
            this.BackgroundColor = Color.FromHex("#1450b3");
        }

    }
}
