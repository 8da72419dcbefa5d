// Stand-in for REPOLib (version 3's API): a small working replacement that registers network
// prefabs and enemies and spawns them.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using REPOLib.Extensions;
using REPOLib.Objects.Sdk;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> prefabs = new();
        private static int viewIds = 1000;

        public static PrefabRef RegisterNetworkPrefab(string path, GameObject prefab)
        {
            if (!prefab || prefabs.ContainsKey(path)) return null;
            return prefabs[path] = new PrefabRef { PrefabName = prefab.name, Prefab = prefab };
        }

        // Single player: a plain copy. In a room: the copy's view carries the instantiation data.
        public static GameObject SpawnNetworkPrefab(PrefabRef prefab, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (prefab == null || !prefab.Prefab) return null;
            // This stub makes the copy only in this process and numbers its views from a local
            // counter starting at 1001, the owner always set to the master client, whereas a
            // networked spawn in a real Photon room is instantiated on every machine, with view
            // IDs allocated by Photon.
            GameObject go = Object.Instantiate(prefab.Prefab, position, rotation);
            foreach (PhotonView view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = ++viewIds;
                view.Owner = PhotonNetwork.MasterClient;
                if (PhotonNetwork.InRoom) view.InstantiationData = data;
            }
            return go;
        }
    }

    public static class Enemies
    {
        private static readonly List<EnemySetup> registered = new();

        // Registers the spawn objects as network prefabs and adds the setup to the directors' list
        // for his difficulty: the one waking now, and each one after it.
        public static void RegisterEnemy(EnemyContent content)
        {
            if (!content || !content.Setup || registered.Contains(content.Setup)) return;
            if (registered.Count == 0)
                new Harmony("REPOLib").Patch(AccessTools.Method(typeof(EnemyDirector), nameof(EnemyDirector.Start)),
                    postfix: new HarmonyMethod(typeof(Enemies), nameof(AddRegistered)));
            content.Setup.spawnObjects = content.SpawnObjects
                .Select(go => NetworkPrefabs.RegisterNetworkPrefab("Enemies/" + go.name, go)).Where(r => r != null).ToList();
            registered.Add(content.Setup);
            foreach (EnemyDirector director in Object.FindObjectsOfType<EnemyDirector>()) AddRegistered(director);
        }

        private static void AddRegistered(EnemyDirector __instance)
        {
            foreach (EnemySetup setup in registered)
            {
                if (!setup.TryGetEnemyParent(out EnemyParent parent)) continue;
                List<EnemySetup> list = parent.difficulty switch
                {
                    EnemyParent.Difficulty.Difficulty1 => __instance.enemiesDifficulty1,
                    EnemyParent.Difficulty.Difficulty2 => __instance.enemiesDifficulty2,
                    _ => __instance.enemiesDifficulty3,
                };
                if (!list.Contains(setup)) list.Add(setup);
            }
        }

        /// <summary>Spawns the setup's enemies into the level, out at once.</summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup setup, Vector3 position, Quaternion rotation)
        {
            var spawned = new List<EnemyParent>();
            foreach (PrefabRef prefab in setup.spawnObjects)
            {
                EnemyParent parent = NetworkPrefabs.SpawnNetworkPrefab(prefab, position, rotation)?.GetComponent<EnemyParent>();
                if (!parent) continue;
                EnemyDirector.instance.enemiesSpawned.Add(parent);
                parent.Spawn();
                spawned.Add(parent);
            }
            return spawned;
        }
    }
}

namespace REPOLib.Objects.Sdk
{
    public class EnemyContent : ScriptableObject
    {
        private EnemySetup _setup;
        private List<GameObject> _spawnObjects = new();
        public EnemySetup Setup => _setup;
        public IReadOnlyList<GameObject> SpawnObjects => _spawnObjects;
    }
}

namespace REPOLib.Extensions
{
    public static class EnemySetupExtensions
    {
        public static bool TryGetEnemyParent(this EnemySetup setup, out EnemyParent parent)
        {
            parent = setup.spawnObjects.Select(r => r?.Prefab ? r.Prefab.GetComponent<EnemyParent>() : null).FirstOrDefault(p => p);
            return parent;
        }
    }
}
