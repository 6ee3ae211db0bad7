// The host's part for one short session: the loader creates the plug-in, the stand-in game builds a
// lobby with a local host player and a hostile AI beside it, ends a load and runs a few seconds of frames.
using HardcoreRebalance;
using UnityEngine;

new GameObject("BepInEx").AddComponent<HardcoreRebalanceBase>();

AreaManager.Instance.CurrentArea = new Area { ID = 300, SceneName = "Levant" };
Character player = new GameObject("Player").AddComponent<Character>();
player.IsLocalPlayer = player.IsWorldHost = true;
Global.Lobby.PlayersInLobby.Add(new PlayerSystem { ControlledCharacter = player });
Character bandit = new GameObject("Bandit").AddComponent<Character>();
bandit.IsAI = true;
bandit.Faction = 1;
bandit.transform.position = new Vector3(6f, 0f, 0f);
bandit.Stats.CurrentHealth = 40f;

NetworkLevelLoader.Instance.UnPauseGameplay("Loading");
for (int frame = 0; frame < 30; frame++)
    Time.RunFrame(0.1f);

Debug.Log("Player's base stability regen: " + player.Stats.m_stabilityRegen.BaseValue);
Debug.Log("Bandit's health 3 s after the load: " + bandit.Stats.CurrentHealth);
Debug.Log("First-load quest event dlMPJtXDWU6R1YEfsezlSA: " + QuestEventManager.Instance.GetEventCurrentStack("dlMPJtXDWU6R1YEfsezlSA"));
