/*
 * Shared routing effect that Xamarin.Forms resolves to the platform effect named
 * MobileTechnician.EffectHelpers.UnderlineEffect.
 */
using Xamarin.Forms;

namespace MobileTechnician.EffectHelpers
{
    public class UnderlineEffect : RoutingEffect
    {
        public const string EffectNamespace = "MobileTechnician.EffectHelpers";

        public UnderlineEffect()
            : base($"{EffectNamespace}.UnderlineEffect")
        {
        }
    }
}
