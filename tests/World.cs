using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using SlenderMan;
using UnityEngine;
using Xunit;

// Harmony and the game are global: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SlenderMan.Tests;

/// <summary>The host's part for the tests: BepInEx loads the plug-in once, the game builds levels.</summary>
internal static class World
{
    internal const float Step = 1f / 30f;
    private static readonly StringBuilder log = new();
    private static int mark;
    internal static Plugin Loaded;
    internal static string BootLog;

    private class Capture : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        public override void Write(char value) { lock (log) log.Append(value); }
        public override void WriteLine(string value) { lock (log) log.AppendLine(value); }
    }

    /// <summary>Loads the plug-in as BepInEx does, over a config file with one value set and one out of range.</summary>
    internal static void Boot()
    {
        if (Loaded) return;
        Console.SetOut(new Capture());
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/galletia.slenderman.cfg", "[Spawning]\nDifficultyTier = 7\nRarity = 40\n");
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        Loaded = manager.AddComponent<Plugin>();
        Run(1f);
        BootLog = Log;
    }

    /// <summary>Everything logged since the last call.</summary>
    internal static string Log
    {
        get
        {
            lock (log)
            {
                string text = log.ToString(mark, log.Length - mark);
                mark = log.Length;
                return text;
            }
        }
    }

    internal static void Run(float seconds)
    {
        for (float t = 0f; t < seconds - 0.001f; t += Step) Engine.Frame(Step);
    }

    /// <summary>A fresh level in single player, or in a room where this machine is a client when client is set.</summary>
    internal static PlayerAvatar NewLevel(int roomsX = 3, int roomsZ = 2, int players = 1, bool walls = true, bool client = false)
    {
        Boot();
        UnityEngine.Random.InitState(7);
        PhotonNetwork.InRoom = client;
        PhotonNetwork.MasterClient = PhotonNetwork.LocalPlayer;
        Plugin.PagesEnabled.Value = Plugin.PageMusic.Value = true;
        Level.Build(roomsX, roomsZ, players, walls);
        if (client) PhotonNetwork.MasterClient = GameDirector.instance.PlayerList[1].photonView.Owner;
        Run(Step);
        _ = Log;
        return PlayerAvatar.instance;
    }

    /// <summary>Spawns Slender Man through REPOLib and stands him at a spot.</summary>
    internal static EnemyThinMan Spawn(Vector3? at = null)
    {
        EnemyParent parent = Enemies.SpawnEnemy(SlenderBuilder.Setup, Vector3.zero, Quaternion.identity)[0];
        EnemyThinMan tm = parent.GetComponentInChildren<EnemyThinMan>(true);
        if (at.HasValue) tm.transform.position = at.Value;
        return tm;
    }

    /// <summary>A fresh level with him standing at a spot in this machine's player's view.</summary>
    internal static EnemyThinMan SpawnInView(Vector3 at, bool godMode = true)
    {
        PlayerAvatar player = NewLevel();
        player.playerHealth.godMode = godMode;
        Face(player, at);
        return Spawn(at);
    }

    internal static void Face(PlayerAvatar p, Vector3 target)
    {
        Vector3 d = target - p.transform.position;
        d.y = 0f;
        p.transform.rotation = p.clientRotation = Quaternion.LookRotation(d);
    }

    /// <summary>Delivers an RPC as Photon would from that sender.</summary>
    internal static void Rpc(Component target, string method, Player sender, params object[] args)
        => target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(target, args.Append(new PhotonMessageInfo { Sender = sender }).ToArray());

    internal static SlenderPage[] Pages() => UnityEngine.Object.FindObjectsOfType<SlenderPage>().OrderBy(p => p.index).ToArray();
}
