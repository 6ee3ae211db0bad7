/*
 * Unity component that registers itself as the static shared instance on Awake and starts an empty
 * player list.
 */
using SideLoader;
using System.Collections.Generic;
using UnityEngine;
namespace HardcoreRebalance
{
    public class PriceManager : MonoBehaviour
    {
        public static PriceManager Instance;
        public static AreaManager areaManager;
        public Character player;
        public List<Character> allPlayers;
        int onlinePlayersNo = 0;

        internal void Awake()
        {
            // A later Awake overwrites this, so the most recently awakened component becomes the
            // shared instance.
            PriceManager.Instance = this;
            allPlayers = new List<Character>();
        }
        private void Fixer()
        {
        }
    }
}
