// Stand-in for the farming mod: grow lamps, under which crops ignore the season.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace DraravoFarming
{
    [BepInPlugin("OtherMods.DraravoFarming", "DraravoFarming", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static readonly List<Vector3> GrowLamps = new List<Vector3>();
        public static float LampRange = 8f;

        // A grow lamp where the player stands, as the console command "growlamp".
        private void Awake()
        {
            new Terminal.ConsoleCommand("growlamp", "a grow lamp where you stand", args =>
            {
                if (Player.m_localPlayer != null) GrowLamps.Add(Player.m_localPlayer.transform.position);
            });
        }

        public static bool InGreenhouse(Vector3 pos)
        {
            foreach (Vector3 lamp in GrowLamps)
                if ((pos - lamp).magnitude <= LampRange) return true;
            return false;
        }
    }
}
