// Stand-in for the game's own console variables and commands (RoR2.Console's registered settings, the
// commands transition_command, gamemode, host and pregame_start_run) and the lobby they lead to
// (RoR2.PreGameController): the audio volumes and the damage-number and tutorial toggles as plain text settings;
// "host" leaves the main menu for a lobby of the local users, its character select screen open on the survivor
// the user's profile prefers; "pregame_start_run" starts the chosen game mode's run with each lobby user as a
// player master of the survivor they chose, its body spawned in its preferred pod.
using System.Collections.Generic;
using RoR2.ConVar;
using UnityEngine;

namespace RoR2
{
    public partial class Console
    {
        // A setting of the game's own, held as text.
        sealed class GameConVar : BaseConVar
        {
            string value;
            public GameConVar(string name, string defaultValue) : base(name, ConVarFlags.Archive, defaultValue, "") { value = defaultValue; }
            public override void SetString(string newValue) => value = newValue;
            public override string GetString() => value;
        }

        void RegisterGameConVars()
        {
            foreach (var name in new[] { "volume_master", "volume_sfx", "parent_volume_music" })
                RegisterConVarInternal(new GameConVar(name, "100"));
            foreach (var name in new[] { "enable_damage_numbers", "enable_tutorial" })
                RegisterConVarInternal(new GameConVar(name, "1"));
        }

        static string gameMode = "ClassicRun";

        void RunGameCommand(NetworkUser sender, List<string> tokens)
        {
            switch (tokens[0].ToLowerInvariant())
            {
                // The game runs the command after its screen fade; there is no fade here.
                case "transition_command":
                    if (tokens.Count > 1) SubmitCmd(sender, tokens[1]);
                    break;
                case "gamemode":
                    if (tokens.Count > 1) gameMode = tokens[1];
                    break;
                case "host":
                    PreGameController.Host();
                    break;
                case "pregame_start_run":
                    if (PreGameController.instance) PreGameController.instance.StartRun(gameMode);
                    break;
            }
        }
    }

    public partial class PreGameController
    {
        // The lobby: the main menu goes, the local user gets its network user, picking the survivor its profile
        // prefers (where it has one), and the lobby's controller comes with its character select screen.
        internal static void Host()
        {
            foreach (var menu in FindObjectsOfType<global::RoR2.UI.MainMenu.MainMenuController>()) Destroy(menu.gameObject);
            var user = LocalUserManager.GetFirstLocalUser();
            if (user != null && !user.currentNetworkUser) user.currentNetworkUser = new GameObject("NetworkUser").AddComponent<NetworkUser>();
            if (user != null && user.userProfile.survivorPreference) user.currentNetworkUser.SetSurvivorPreferenceClient(user.userProfile.survivorPreference);
            if (!instance) Stubs.HostContent.CharacterSelect(new GameObject("PreGameController").AddComponent<PreGameController>().gameObject);
        }

        // The run of the mode starts; every lobby user becomes a player master of the survivor it chose, and
        // its body spawns in its preferred pod. The lobby goes, its screen with it.
        internal void StartRun(string mode)
        {
            new GameObject(mode).AddComponent<Run>();
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                var bodyPrefab = BodyCatalog.GetBodyPrefab(user.bodyIndexPreference);
                if (!bodyPrefab) continue;
                var go = new GameObject("PlayerMaster");
                go.AddComponent<Inventory>();
                var master = go.AddComponent<CharacterMaster>();
                master.teamIndex = TeamIndex.Player;
                master.bodyPrefab = bodyPrefab;
                go.AddComponent<PlayerCharacterMasterController>().networkUser = user;
                var body = master.SpawnBody(Vector3.zero, Quaternion.identity);
                // The body arrives seated in its preferred pod, placed where it spawned.
                var pod = body ? body.preferredPodPrefab : null;
                if (pod) Instantiate(pod, body.transform.position, Quaternion.identity).GetComponent<VehicleSeat>()?.AssignPassenger(body.gameObject);
            }
            Destroy(gameObject);
        }
    }
}
