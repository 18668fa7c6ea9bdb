// Stand-in for the Seasons mod: the current season.
using BepInEx;

namespace Seasons
{
    public enum Season
    {
        Spring,
        Summer,
        Fall,
        Winter
    }

    public class SeasonState
    {
        public Season current = Season.Spring;

        public Season GetCurrentSeason() { return current; }
    }

    [BepInPlugin("OtherMods.Seasons", "Seasons", "1.0.0")]
    public class Seasons : BaseUnityPlugin
    {
        public static SeasonState seasonState = new SeasonState();
    }
}
