/*
 * Defines a Button subclass whose constructor sets a fixed hex background color.
 */
using Xamarin.Forms;

namespace MobileTechnician
{
    public class CustomButtonBackground : Button
    {
        public CustomButtonBackground()
            : base()
        {
            this.BackgroundColor = Color.FromHex("#1450b3");
        }
    }
}
