// Stand-in for the game's character select and run start (RoR2): the lobby's survivor display, a flat stage, the local player's master and body, the camera, monsters. Host entry points for the example and the tests.
using System;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static partial class GameHost
    {
        private static GameObject lobby;

        // Picking a survivor in the lobby shows its display prefab there, in place of the last pick's; returns the display.
        public static GameObject PickSurvivor(string survivorName)
        {
            SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef(survivorName);
            if (!survivor) throw new InvalidOperationException("No survivor named " + survivorName);
            if (!lobby) lobby = new GameObject("Lobby");
            foreach (Transform shown in lobby.transform) UnityEngine.Object.Destroy(shown.gameObject);
            GameObject display = UnityEngine.Object.Instantiate(survivor.displayPrefab, lobby.transform, false);
            Debug.Log($"Lobby: {survivorName} picked, display {survivor.displayPrefab.name}");
            return display;
        }

        // Builds a flat stage, starts a solo host run with the local player on the given body, and returns the player's master.
        // The lobby is left.
        public static CharacterMaster StartRun(string bodyName)
        {
            if (lobby) UnityEngine.Object.Destroy(lobby);
            Templates.Ensure();
            NetworkServer.active = true;
            NetworkClient.active = true;

            GameObject stage = new GameObject("Stage");
            GameObject ground = new GameObject("Ground");
            ground.transform.SetParent(stage.transform, false);
            ground.layer = LayerIndex.world.intVal;
            BoxCollider groundCollider = ground.AddComponent<BoxCollider>();
            groundCollider.center = new Vector3(0f, -0.5f, 0f);
            groundCollider.size = new Vector3(400f, 1f, 400f);

            GameObject runObject = new GameObject("Run");
            Run run = runObject.AddComponent<Run>();
            runObject.AddComponent<ProjectileManager>();
            GlobalEventManager manager = GlobalEventManager.instance;

            GameObject masterPrefab = FindMasterPrefab(bodyName);
            if (!masterPrefab) throw new InvalidOperationException("No master spawns the body " + bodyName);
            GameObject masterObject = UnityEngine.Object.Instantiate(masterPrefab);
            masterObject.name = masterPrefab.name;
            CharacterMaster master = masterObject.GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            masterObject.AddComponent<PlayerCharacterMasterController>();
            LocalUser user = LocalUserManager.GetFirstLocalUser() ?? LocalUserManager.AddLocalUser();
            user.cachedMaster = master;
            CharacterBody body = master.SpawnBody(Vector3.up, Quaternion.identity);

            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            Camera camera = cameraObject.AddComponent<Camera>();
            CameraRigController rig = cameraObject.AddComponent<CameraRigController>();
            rig.sceneCam = camera;
            rig.target = body ? body.gameObject : null;

            run.BeginRun();
            CreateHud(master);
            return master;
        }

        // Spawns a body on the monster team with its feet at the given position; a name no catalog knows gets a plain monster body.
        public static CharacterBody SpawnMonster(string bodyName, Vector3 position)
        {
            Templates.Ensure();
            GameObject bodyPrefab = BodyCatalog.FindBodyPrefab(bodyName) ?? LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/" + bodyName)
                ?? Templates.MonsterBody(bodyName);
            GameObject masterObject = new GameObject(bodyName.Replace("Body", "") + "MonsterMaster");
            CharacterMaster master = masterObject.AddComponent<CharacterMaster>();
            masterObject.AddComponent<Inventory>();
            master.bodyPrefab = bodyPrefab;
            master.teamIndex = TeamIndex.Monster;
            return master.SpawnBody(position + Vector3.up, Quaternion.identity);
        }

        private static GameObject FindMasterPrefab(string bodyName)
        {
            foreach (GameObject prefab in MasterCatalog.allMasters)
            {
                CharacterMaster master = prefab ? prefab.GetComponent<CharacterMaster>() : null;
                if (master && master.bodyPrefab && master.bodyPrefab.name == bodyName) return prefab;
            }
            GameObject commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMaster");
            return bodyName == "CommandoBody" ? commando : null;
        }
    }
}
