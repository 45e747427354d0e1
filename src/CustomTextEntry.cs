/*
 * An Entry subclass with no members of its own.
 */
using Xamarin.Forms;

namespace MobileTechnician
{
    public class CustomTextEntry : Entry
    {

    }

}
