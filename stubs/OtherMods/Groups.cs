// Stand-in for the Groups mod: the local player's group, by player name.
using System.Collections.Generic;
using BepInEx;

namespace Groups
{
    [BepInPlugin("OtherMods.Groups", "Groups", "1.0.0")]
    public class GroupsPlugin : BaseUnityPlugin
    {
    }

    public class PlayerReference
    {
        public string name;

        public PlayerReference(string name) { this.name = name; }
    }

    public static class API
    {
        // The group's members; a host or test adds and removes them.
        public static readonly List<PlayerReference> Members = new List<PlayerReference>();

        public static List<PlayerReference> GroupPlayers() { return new List<PlayerReference>(Members); }
    }
}
