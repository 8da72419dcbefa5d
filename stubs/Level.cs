// Stand-in for the game's level generation and shipped assets: the host side that builds a plain
// level of square rooms (floors and walls are BoxColliders on layer Default), its level points,
// walkable floor, players, singletons and the vanilla prefabs the plug-in builds on.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

public static class Level
{
    public const float Room = 10f, WallHeight = 3f;
    private static GameObject vanilla;
    public static EnemySetup ThinMan;

    /// <summary>
    /// Unloads the last level and builds a new one: rooms by roomsX x roomsZ (room 0,0 is the
    /// start room), players standing in the start room (the first is this machine's), the
    /// singletons, then the EnemyDirector wakes and generation finishes.
    /// </summary>
    public static void Build(int roomsX = 3, int roomsZ = 2, int players = 1, bool walls = true)
    {
        Engine.UnloadScene();
        LoadVanilla();
        NavMesh.Floors.Clear();

        var gen = Inactive("Level Generator", typeof(PhotonView), typeof(LevelGenerator));
        gen.GetComponent<PhotonView>().ViewID = 1;
        gen.GetComponent<PhotonView>().Owner = PhotonNetwork.MasterClient;
        gen.SetActive(true);
        var level = gen.GetComponent<LevelGenerator>();

        for (int i = 0; i < roomsX; i++)
            for (int j = 0; j < roomsZ; j++)
            {
                var corner = new Vector3(i * Room, 0f, j * Room);
                Box("Floor", corner + new Vector3(Room / 2, -0.1f, Room / 2), new Vector3(Room, 0.2f, Room));
                NavMesh.Floors.Add(new Bounds(corner + new Vector3(Room / 2, 0f, Room / 2), new Vector3(Room - 0.2f, 0f, Room - 0.2f)));
                foreach (var (x, z) in new[] { (2.5f, 2.5f), (7.5f, 2.5f), (2.5f, 7.5f), (7.5f, 7.5f), (5f, 5f) })
                {
                    var point = new GameObject("Level Point").AddComponent<LevelPoint>();
                    point.transform.position = corner + new Vector3(x, 0f, z);
                    point.inStartRoom = i == 0 && j == 0;
                    level.LevelPathPoints.Add(point);
                }
            }
        // Outer walls are whole; walls between rooms have a 2 m doorway in the middle.
        for (int i = 0; walls && i <= roomsX; i++)
            for (int j = 0; j < roomsZ; j++)
                Wall(new Vector3(i * Room, 0f, j * Room), Vector3.forward, i > 0 && i < roomsX);
        for (int j = 0; walls && j <= roomsZ; j++)
            for (int i = 0; i < roomsX; i++)
                Wall(new Vector3(i * Room, 0f, j * Room), Vector3.right, j > 0 && j < roomsZ);

        new GameObject("Game Director", typeof(GameDirector));
        new GameObject("Player Controller", typeof(PlayerController));
        new GameObject("Round Director", typeof(RoundDirector)).GetComponent<RoundDirector>().haulGoalMax = 150000;
        var hud = new GameObject("HUD", typeof(Canvas));
        foreach (System.Type ui in new[] { typeof(MissionUI), typeof(ShopCostUI), typeof(CurrencyUI), typeof(HaulUI), typeof(TumbleWingsUI), typeof(ItemInfoUI) })
            new GameObject(ui.Name, typeof(RectTransform), ui).transform.SetParent(hud.transform, false);
        MissionUI.instance.Text = MissionUI.instance.gameObject.AddComponent<TMPro.TextMeshProUGUI>();

        for (int k = 0; k < players; k++) Player(k);

        var director = Inactive("Enemy Director", typeof(EnemyDirector));
        director.GetComponent<EnemyDirector>().enemiesDifficulty2.Add(ThinMan);
        director.SetActive(true);
        level.Generated = true;
    }

    private static GameObject Inactive(string name, params System.Type[] components)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        foreach (System.Type t in components) go.AddComponent(t);
        return go;
    }

    private static void Box(string name, Vector3 centre, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = centre;
        go.AddComponent<BoxCollider>().size = size;
    }

    private static void Wall(Vector3 from, Vector3 along, bool doorway)
    {
        Vector3 thick = Vector3.Cross(Vector3.up, along) * 0.2f + Vector3.up * WallHeight;
        Vector3 Size(float length) => new Vector3(System.Math.Abs(along.x * length + thick.x), thick.y, System.Math.Abs(along.z * length + thick.z));
        Vector3 up = Vector3.up * (WallHeight / 2);
        if (!doorway) { Box("Wall", from + along * (Room / 2) + up, Size(Room)); return; }
        Box("Wall", from + along * 2f + up, Size(4f));
        Box("Wall", from + along * 8f + up, Size(4f));
    }

    private static void Player(int k)
    {
        var go = new GameObject(k == 0 ? "Local Player" : "Player " + (k + 1));
        go.transform.position = new Vector3(5f + 1.5f * k, 0f, 5f);
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.isLocal = k == 0;
        avatar.playerName = k == 0 ? PhotonNetwork.LocalPlayer.NickName : "Player " + (k + 1);
        avatar.steamID = "7656" + k;
        avatar.photonView = go.AddComponent<PhotonView>();
        avatar.photonView.ViewID = 100 + k;
        avatar.photonView.Owner = k == 0 ? PhotonNetwork.LocalPlayer : new Player { ActorNumber = 10 + k, NickName = avatar.playerName };
        avatar.playerHealth = go.AddComponent<PlayerHealth>();
        avatar.playerHealth.playerAvatar = avatar;
        var grabber = go.AddComponent<PhysGrabber>();
        grabber.playerAvatar = avatar;
        grabber.photonView = avatar.photonView;
        GameDirector.instance.PlayerList.Add(avatar);
        if (k > 0) return;
        PlayerAvatar.instance = avatar;
        PhysGrabber.instance = grabber;
        var cam = new GameObject("Camera", typeof(Camera)) { tag = "MainCamera" };
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = Vector3.up * 1.5f;
        avatar.localCamera = cam.GetComponent<Camera>();
    }

    // What the game ships: a small valuable, the Thin Man, their presets.
    private static void LoadVanilla()
    {
        if (vanilla) return;
        vanilla = new GameObject("Vanilla Prefabs");
        vanilla.SetActive(false);
        Object.DontDestroyOnLoad(vanilla);
        var paper = ScriptableObject.CreateInstance<PhysAudio>();
        paper.name = "Phys Audio Paper";
        Resources.Register(null, paper);

        var car = Child(vanilla, "Valuable Museum Car", typeof(PhotonView), typeof(Rigidbody), typeof(ValuableObject), typeof(PhysGrabObject),
            typeof(PhysGrabObjectImpactDetector), typeof(ValuableMuseumCar), typeof(AudioSource), typeof(AudioLowPassFilter), typeof(Light));
        car.layer = LayerMask.NameToLayer("PhysGrabObject");
        var valuable = car.GetComponent<ValuableObject>();
        valuable.audioPreset = ScriptableObject.CreateInstance<PhysAudio>();
        valuable.audioPreset.name = "Phys Audio Car";
        valuable.durabilityPreset = ScriptableObject.CreateInstance<Durability>();
        var collider = Child(car, "Collider", typeof(PhysGrabObjectCollider), typeof(BoxCollider));
        collider.layer = car.layer;
        collider.GetComponent<BoxCollider>().size = new Vector3(0.3f, 0.15f, 0.15f);
        var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
        Object.DestroyImmediate(mesh.GetComponent<Collider>());
        mesh.transform.SetParent(car.transform, false);
        mesh.transform.localScale = new Vector3(0.3f, 0.15f, 0.15f);
        Child(car, "Center of Mass");
        Resources.Register("Valuables/02 Small/Valuable Museum Car", car);

        var thin = Child(vanilla, "Enemy - Thin Man", typeof(EnemyParent));
        var parent = thin.GetComponent<EnemyParent>();
        parent.enemyName = "Thin Man";
        parent.difficulty = EnemyParent.Difficulty.Difficulty2;
        parent.EnableObject = Child(thin, "Enable");
        var body = Child(parent.EnableObject, "Enemy", typeof(Enemy), typeof(EnemyThinMan), typeof(EnemyOnScreen), typeof(EnemyHealth),
            typeof(EnemyRigidbody), typeof(Rigidbody), typeof(PhotonView), typeof(AudioSource));
        var enemy = body.GetComponent<Enemy>();
        enemy.EnemyParent = parent;
        enemy.OnScreen = body.GetComponent<EnemyOnScreen>();
        enemy.Rigidbody = body.GetComponent<EnemyRigidbody>();
        enemy.Rigidbody.rb = body.GetComponent<Rigidbody>();
        enemy.Rigidbody.rb.isKinematic = true;
        var audio = body.GetComponent<AudioSource>();
        audio.outputAudioMixerGroup = new UnityEngine.Audio.AudioMixerGroup { name = "Sound Effects" };
        var tm = body.GetComponent<EnemyThinMan>();
        tm.enemy = enemy;
        tm.photonView = body.GetComponent<PhotonView>();
        var visual = Child(body, "Visual", typeof(EnemyThinManAnim), typeof(MeshFilter), typeof(MeshRenderer));
        visual.GetComponent<MeshFilter>().sharedMesh = Mesh.Cube;
        // His body here is a cube with a plain material and one placeholder clip per sound, unlike
        // the game's Thin Man prefab, which carries its own model, animation and audio.
        visual.GetComponent<MeshRenderer>().sharedMaterial = new Material(new Shader("Hurtable/Lit", "_AlbedoTexture", "_Color", "_EmissionTexture", "_NormalTexture", "_MetallicTexture")) { name = "Thin Man" };
        tm.anim = visual.GetComponent<EnemyThinManAnim>();
        tm.anim.controller = tm;
        foreach (Sound s in new[] { tm.anim.notice, tm.anim.screamLocal, tm.anim.screamGlobal, tm.anim.zoom, tm.anim.attack, tm.anim.growLoop })
            s.Sounds = new[] { new AudioClip { name = "Thin Man sound" } };
        tm.anim.growLoop.Source = audio;

        ThinMan = ScriptableObject.CreateInstance<EnemySetup>();
        ThinMan.name = "Enemy - Thin Man";
        ThinMan.spawnObjects.Add(new PrefabRef { PrefabName = thin.name, Prefab = thin });
    }

    private static GameObject Child(GameObject parent, string name, params System.Type[] components)
    {
        var go = new GameObject(name, components);
        go.transform.SetParent(parent.transform, false);
        return go;
    }
}

/// <summary>The car's own script, which a page built on it strips.</summary>
public class ValuableMuseumCar : MonoBehaviour { }
