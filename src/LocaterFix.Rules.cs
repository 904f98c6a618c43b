// Pure configuration and discovery rules used by the Locater integration.
#nullable enable
using System;
using UnityEngine;

namespace IxvoTec.LocaterFix
{
    /// <summary>
    /// Describes one special portal type: the interaction context token that identifies it, the
    /// language token and English fallback for its label, and its marker color in RRGGBBAA hex.
    /// </summary>
    internal sealed class PortalStyle
    {
        internal readonly string ContextToken;
        internal readonly string NameToken;
        internal readonly string Fallback;
        internal readonly string ColorHex;

        internal PortalStyle(string context, string name, string fallback, string color)
        {
            ContextToken = context;
            NameToken = name;
            Fallback = fallback;
            ColorHex = color;
        }
    }

    internal static class ExtendedMarkerRules
    {
        // Ordered identity catalogue matched by context token.
        internal static readonly PortalStyle[] Portals =
        {
            new PortalStyle("PORTAL_SHOP_CONTEXT", "PORTAL_SHOP_NAME", "Blue portal", "60BFFFFF"),
            new PortalStyle("PORTAL_GOLDSHORES_CONTEXT", "PORTAL_GOLDSHORES_NAME", "Gold portal", "FFD34DFF"),
            new PortalStyle("PORTAL_COLOSSUS_CONTEXT", "PORTAL_COLOSSUS_NAME", "Green portal", "70E070FF"),
            new PortalStyle("PORTAL_MYSTERYSPACE_CONTEXT", "PORTAL_MYSTERYSPACE_NAME", "Celestial portal", "9CFFFFFF"),
            new PortalStyle("PORTAL_ARENA_CONTEXT", "PORTAL_ARENA_NAME", "Null portal", "B58AFFFF"),
            new PortalStyle("PORTAL_ARTIFACTWORLD_CONTEXT", "PORTAL_ARTIFACTWORLD_NAME", "Artifact portal", "FFD0A0FF"),
            new PortalStyle("PORTAL_VOID_CONTEXT", "PORTAL_VOID_NAME", "Void portal", "F080FFFF"),
            new PortalStyle("PORTAL_DEEPVOID_CONTEXT", "PORTAL_DEEPVOID_NAME", "Deep void portal", "CC55FFFF"),
            new PortalStyle("PORTAL_VOIDOUTRO_CONTEXT", "PORTAL_VOIDOUTRO_NAME", "Exit portal", "E0C0FFFF"),
            new PortalStyle("PORTAL_TRIAL_ENTRY_CONTEXT", "PORTAL_TRIAL_NAME", "Soul portal", "70FFD0FF"),
            new PortalStyle("PORTAL_TRIAL_EXIT_CONTEXT", "PORTAL_TRIAL_NAME", "Soul portal exit", "70FFD0FF"),
            new PortalStyle("PORTAL_CHAMP_RUSH_CONTEXT", "PORTAL_CHAMP_RUSH_NAME", "Ritual portal", "FFAA55FF"),
            new PortalStyle("PORTAL_CHAMP_RUSH_EXIT_CONTEXT", "PORTAL_CHAMP_RUSH_EXIT_NAME", "Mortal portal", "DDEEFFFF"),
            new PortalStyle("PORTAL_ULTIMA_CONTEXT", "PORTAL_ULTIMA_NAME", "Memory veil", "D0A0FFFF"),
            new PortalStyle("ACCESSCODES_PORTAL_CONTEXT", "ACCESSCODES_PORTAL_CONTEXT", "Encrypted portal", "55E0D0FF"),
            new PortalStyle("PORTAL_SOLUSSHOP_CONTEXT", "PORTAL_SOLUSSHOP_NAME", "Virtual portal", "55DDFFFF"),
            new PortalStyle("PORTAL_SOLUTIONALHAUNT_CONTEXT", "PORTAL_SOLUTIONALHAUNT_NAME", "Solution portal", "80FFB0FF"),
            new PortalStyle("PORTAL_EYEPORTAL_CONTEXT", "PORTAL_EYEPORTAL_NAME", "Mainline portal", "FF8888FF"),
            new PortalStyle("PORTAL_SOLUSWEB_CONTEXT", "PORTAL_SOLUSWEB_NAME", "Decrypted portal", "66FFCCFF"),
            new PortalStyle("PORTAL_INFINITETOWER_CONTEXT", "PORTAL_INFINITETOWER_NAME", "Infinite portal", "E8AAFFFF"),
        };

        /// <summary>
        /// Returns null unless the interaction has a scene exit, is not part of a teleporter and
        /// has a non-empty token. A token that matches no catalogue entry also gives null, so
        /// unknown portals get no marker.
        /// </summary>
        internal static PortalStyle? Portal(string? token, bool hasExit, bool isTeleporter)
        {
            if (!hasExit || isTeleporter || string.IsNullOrEmpty(token)) return null;
            foreach (var style in Portals)
                if (string.Equals(style.ContextToken, token, StringComparison.Ordinal)) return style;
            return null;
        }

        /// <summary>
        /// Wake-only markers (peace flowers, defense targets and the stop dagger) need both a Wake
        /// controller and an ongoing mission. Either one alone gives false.
        /// </summary>
        internal static bool ShowWakeSupport(bool hasWake, bool inProgress) => hasWake && inProgress;
    }

}
