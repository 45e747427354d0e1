/*
 * Declares a Label subclass that adds no members or behavior.
 */
using Xamarin.Forms;

namespace MobileTechnician
{
    public class CustomAjustableLabel : Label
    {
    }
}
