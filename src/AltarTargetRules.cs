/*
 * Sorts purchasable altars into newt, gold or other kinds using their portal kind, gold-shrine
 * flag and display-name token, then allows a newt marker only when that kind is Newt and all three
 * caller flags hold.
 */
namespace IxvoTec.LocaterFix
{
    internal enum AltarKind
    {
        Other,
        Newt,
        Gold
    }

    internal enum AltarPortalKind
    {
        None,
        Shop,
        Goldshores,
        CoinSlot
    }

    internal static class AltarTargetRules
    {
        internal static AltarKind Classify(AltarPortalKind portal, bool hasPurchase, string displayNameToken, bool isGoldShrine)
        {
            if (!hasPurchase) return AltarKind.Other;
            // Gold is tested before Shop, so a gold shrine with a Shop portal still classifies as
            // Gold.
            if (portal == AltarPortalKind.Goldshores || isGoldShrine || string.Equals(displayNameToken, "SHRINE_GOLDSHORES_NAME", System.StringComparison.Ordinal)) return AltarKind.Gold;
            return portal == AltarPortalKind.Shop ? AltarKind.Newt : AltarKind.Other;
        }

        internal static bool ShowNewt(AltarKind kind, bool categoryEnabled, bool active, bool available)
        {
            return kind == AltarKind.Newt && categoryEnabled && active && available;
        }
    }
}
