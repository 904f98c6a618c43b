/*
 * Decides whether a void cell awaiting activation gets a marker and builds its label; both methods
 * apply the same round range, so a cell ShouldMark accepts always gets a non-empty label.
 */
using System.Globalization;

namespace IxvoTec.LocaterFix
{
    internal static class VoidCellRules
    {
        internal static bool ShouldMark(bool hasMission, bool belongsToMission, bool waitingForActivation, bool purchaseAvailable, int clearedRounds, int totalRounds)
        {
            return hasMission && belongsToMission && waitingForActivation && purchaseAvailable && totalRounds > 0 && clearedRounds >= 0 && clearedRounds < totalRounds;
        }

        internal static string Label(int clearedRounds, int totalRounds, int distanceMetres, bool chinese)
        {
            if (totalRounds <= 0 || clearedRounds < 0 || clearedRounds >= totalRounds)
                return string.Empty;

            // Shows the next round counting from one: 2 cleared of 5 gives "3/5".
            var ordinal = (clearedRounds + 1).ToString(CultureInfo.InvariantCulture) + "/" + totalRounds.ToString(CultureInfo.InvariantCulture);
            // A negative distance leaves the distance part out.
            var distance = distanceMetres >= 0 ? " · " + distanceMetres.ToString(CultureInfo.InvariantCulture) + " m" : string.Empty;
            return (chinese ? "下一个牢房 " : "Next cell ") + ordinal + distance;
        }
    }
}
