// Stand-in for the game R.E.P.O.: a plain stand-in with the classes and members the plug-in reads,
// and the game's plain behaviour where the plug-in's patches hook it. Level.cs builds its level.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Random = UnityEngine.Random;

public class PrefabRef
{
    public string PrefabName;
    public GameObject Prefab;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new();
    public float rarity = 100f;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new(), enemiesDifficulty2 = new(), enemiesDifficulty3 = new();
    public List<EnemyParent> enemiesSpawned = new();
    public List<string> debugNoVision = new();
    public void Awake() => instance = this;
    // The game picks the level's enemies here; the host spawns them in the stand-in.
    public void Start() { }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }
    public string enemyName;
    public Difficulty difficulty;
    public GameObject EnableObject;
    public bool Spawned;
    public float SpawnedTimer, DespawnedTimer;

    public void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (Spawned)
        {
            SpawnedTimerSet(SpawnedTimer - Time.deltaTime);
            if (SpawnedTimer <= 0f) Despawn();
        }
        else if ((DespawnedTimer -= Time.deltaTime) <= 0f) Spawn();
    }

    public void SpawnedTimerSet(float _time) => SpawnedTimer = _time;

    // With _min, only ever shortens the time away.
    public void DespawnedTimerSet(float _time, bool _min)
    {
        if (!_min || _time < DespawnedTimer) DespawnedTimer = _time;
    }

    public void Spawn()
    {
        Spawned = true;
        SpawnedTimer = Random.Range(60f, 120f);
        EnableObject.SetActive(true);
        // The Thin Man is the only enemy the stand-in has.
        GetComponentInChildren<EnemyThinMan>(true)?.OnSpawn();
    }

    public void Despawn()
    {
        Spawned = false;
        DespawnedTimer = Random.Range(60f, 120f);
        EnableObject.SetActive(false);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyParent EnemyParent;
    public EnemyOnScreen OnScreen;
    public EnemyRigidbody Rigidbody;
    public float stunTimer;
    public bool IsStunned() => stunTimer > 0f;
    public void Update() { if (stunTimer > 0f) stunTimer -= Time.deltaTime; }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public void Hurt(int _damage, Vector3 _hurtDirection)
    {
        health -= _damage;
        if (health <= 0) GetComponentInParent<EnemyParent>(true).Despawn();
    }
}

/// <summary>Sees a player's view: within 60 degrees of where they look, and nothing in between.</summary>
public class EnemyOnScreen : MonoBehaviour
{
    public bool OnScreenLocal => GetOnScreen(PlayerAvatar.instance);

    public bool GetOnScreen(PlayerAvatar p)
    {
        if (!p || p.isDisabled || !gameObject.activeInHierarchy) return false;
        bool local = p == PlayerAvatar.instance && Camera.main;
        Vector3 eye = local ? Camera.main.transform.position : p.transform.position + Vector3.up * 1.5f;
        Vector3 look = local ? Camera.main.transform.forward
            : (SemiFunc.IsMultiplayer() && !p.isLocal ? p.clientRotation : p.transform.rotation) * Vector3.forward;
        Vector3 chest = transform.position + Vector3.up * 1.5f;
        return Vector3.Angle(look, chest - eye) <= 60f
            && !Physics.Linecast(eye, chest, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
    }
}

[Serializable]
public class Sound
{
    public AudioClip[] Sounds = Array.Empty<AudioClip>();
    public float Volume = 1f;
    public bool AudioInfoFetched;
    public AudioSource Source;
}

public class EnemyThinManAnim : MonoBehaviour
{
    public EnemyThinMan controller;
    public float tentacleSpeed = 1f;
    public Sound notice = new(), screamLocal = new(), screamGlobal = new(), zoom = new(), attack = new(), growLoop = new();
    // The notice animation and its sound start here; nothing is drawn in the stand-in.
    public void NoticeSet(int _playerID) { }
}

public class EnemyThinMan : MonoBehaviour
{
    public enum State { Stand, OnScreen, Damage, Dragging }
    public State currentState;
    public Enemy enemy;
    public EnemyThinManAnim anim;
    public PhotonView photonView;
    public PlayerAvatar playerTarget;
    public bool stateImpulse, teleporting;
    public float stateTimer, tentacleLerp, teleportRoamTimer;
    public Vector3 teleportPosition, lastTeleportPosition;
    public List<EnemyRigidbody> otherEnemies = new();

    public void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (teleporting) { teleporting = false; transform.position = teleportPosition; }
        switch (currentState)
        {
            case State.Stand: StateStand(); break;
            case State.OnScreen: StateOnScreen(); break;
            case State.Damage: StateDamage(); break;
            case State.Dragging: StateDragging(); break;
        }
        TentacleLogic();
        if (currentState is State.Stand or State.OnScreen && (teleportRoamTimer -= Time.deltaTime) <= 0f && Teleport(false, false))
            SetRoamTimer();
    }

    public void OnSpawn()
    {
        otherEnemies = EnemyDirector.instance.enemiesSpawned.Where(p => p && p != enemy.EnemyParent)
            .Select(p => p.GetComponentInChildren<EnemyRigidbody>(true)).Where(r => r).ToList();
        Teleport(true, false);
        UpdateState(State.Stand);
        SetRoamTimer();
    }

    public void SetRoamTimer() => teleportRoamTimer = Random.Range(20f, 40f);

    public void UpdateState(State state)
    {
        currentState = state;
        stateImpulse = true;
        stateTimer = 0f;
    }

    // Spawn: straight onto a level point outside the start room. Leave: away. Otherwise a roam
    // within 30 m, played through the teleport effect.
    public bool Teleport(bool _spawn, bool _leave)
    {
        if (_leave) { enemy.EnemyParent.Despawn(); return !enemy.EnemyParent.Spawned; }
        List<LevelPoint> points = _spawn ? SemiFunc.LevelPointsGetAll().Where(p => !p.inStartRoom).ToList()
            : SemiFunc.LevelPointGetWithinDistance(transform.position, 3f, 30f);
        if (points.Count == 0) return false;
        Vector3 to = points[Random.Range(0, points.Count)].transform.position;
        if (_spawn) { transform.position = to; return true; }
        lastTeleportPosition = transform.position;
        teleportPosition = to;
        teleporting = true;
        TeleportEffectRPC(lastTeleportPosition, true);
        return true;
    }

    // The vanishing effect, on every machine; nothing is drawn in the stand-in.
    [PunRPC]
    public void TeleportEffectRPC(Vector3 _position, bool intro) { }

    public void StateStand()
    {
        foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
            if (enemy.OnScreen.GetOnScreen(p)) { playerTarget = p; UpdateState(State.OnScreen); return; }
    }

    public void StateOnScreen()
    {
        if (stateImpulse) { stateImpulse = false; anim.NoticeSet(playerTarget ? playerTarget.photonView.ViewID : -1); }
        if (!playerTarget || !enemy.OnScreen.GetOnScreen(playerTarget)) { playerTarget = null; UpdateState(State.Stand); }
    }

    // The meter grows while he is watched; full, it grabs.
    public void TentacleLogic()
    {
        tentacleLerp = currentState == State.OnScreen ? tentacleLerp + Time.deltaTime * anim.tentacleSpeed / 5f
            : Mathf.Max(0f, tentacleLerp - Time.deltaTime);
        if (tentacleLerp >= 1f) { tentacleLerp = 0f; UpdateState(State.Damage); }
    }

    public void StateDamage()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 1f;
            if (playerTarget) playerTarget.playerHealth.HurtOther(50, playerTarget.transform.position, false, SemiFunc.EnemyGetIndex(enemy));
        }
        if ((stateTimer -= Time.deltaTime) <= 0f) { playerTarget = null; UpdateState(State.Stand); }
    }

    public void StateDragging()
    {
        if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
        if ((stateTimer -= Time.deltaTime) <= 0f) enemy.EnemyParent.Despawn();
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public bool isLocal, isDisabled;
    public string steamID, playerName;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public Camera localCamera;
    public Quaternion clientRotation = Quaternion.identity;
    public PlayerVisionTarget PlayerVisionTarget;
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public bool godMode;
    public PlayerAvatar playerAvatar;

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex)
    {
        if (godMode || playerAvatar.isDisabled) return;
        health -= damage;
        if (health > 0) return;
        health = 0;
        playerAvatar.isDisabled = true;
        Console.WriteLine($"[Game] {playerAvatar.playerName} died.");
    }
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public float InputDisableTimer;
    public void Awake() => instance = this;
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public List<PlayerAvatar> PlayerList = new();
    public void Awake() => instance = this;
}

public class LevelPoint : MonoBehaviour
{
    public bool inStartRoom;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new();
    public void Awake() => Instance = this;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public int haulGoalMax, extractionPointsCompleted;
    public bool extractionPointActive;
    public void Awake() => instance = this;
}

public class MissionUI : MonoBehaviour
{
    public static MissionUI instance;
    public TMPro.TextMeshProUGUI Text;
    public void Awake() => instance = this;
}

public class ShopCostUI : MonoBehaviour
{
    public static ShopCostUI instance;
    public int animatedValue;
    public bool shown;
    public void Awake() => instance = this;
    public void Show() => shown = true;
}

public class CurrencyUI : MonoBehaviour
{
    public static CurrencyUI instance;
    public bool shown;
    public void Awake() => instance = this;
    public void Show() => shown = true;
}

public class HaulUI : MonoBehaviour
{
    public static HaulUI instance;
    public bool shown = true;
    public void Awake() => instance = this;
    public void Hide() => shown = false;
}

public class TumbleWingsUI : MonoBehaviour
{
    public static TumbleWingsUI instance;
    public void Awake() => instance = this;
}

public class ItemInfoUI : MonoBehaviour
{
    public static ItemInfoUI instance;
    public string text;
    public void Awake() => instance = this;
    public void ItemInfoText(object itemAttributes, string message, bool enemy) => text = message;
}

public class PhysAudio : ScriptableObject { }
public class Durability : ScriptableObject { }
public class PhysAttribute : ScriptableObject { public float mass; }

public class ValuableObject : MonoBehaviour
{
    public PhysAudio audioPreset;
    public Durability durabilityPreset;
}

public class NotValuableObject : MonoBehaviour
{
    public PhysAttribute physAttributePreset;
    public PhysAudio audioPreset;
    public Durability durabilityPreset;
    public bool hasHealth = true;
}

public class PhysGrabObjectCollider : MonoBehaviour { }

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isIndestructible, destroyDisable, indestructibleBreakEffects = true;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new();
    public bool grabbed, grabbedLocal, heldByLocalPlayer;
    public Rigidbody rb;
    private float kinematic;

    public void Awake() => rb = GetComponent<Rigidbody>();

    public void FixedUpdate()
    {
        if (kinematic > 0f && (kinematic -= Time.fixedDeltaTime) <= 0f && rb) rb.isKinematic = false;
    }

    // Kinematic for that long; zero ends it.
    public void OverrideKinematic(float time)
    {
        kinematic = time;
        if (rb) rb.isKinematic = time > 0f;
    }

    internal void Refresh()
    {
        playerGrabbing.RemoveAll(g => !g);
        grabbed = playerGrabbing.Count > 0;
        grabbedLocal = heldByLocalPlayer = playerGrabbing.Any(g => g == PhysGrabber.instance);
    }

    public void DestroyPhysGrabObject()
    {
        foreach (PhysGrabber g in playerGrabbing.ToList()) g.Release();
        Destroy(gameObject);
    }
}

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;

    /// <summary>Host side: this player takes hold of an object.</summary>
    public void Grab(PhysGrabObject o)
    {
        Release();
        grabbed = true;
        grabbedPhysGrabObject = o;
        o.playerGrabbing.Add(this);
        o.Refresh();
    }

    public void Release()
    {
        PhysGrabObject o = grabbedPhysGrabObject;
        grabbed = false;
        grabbedPhysGrabObject = null;
        if (!o) return;
        o.playerGrabbing.Remove(this);
        o.Refresh();
    }
}

public enum InputKey { Interact }

public static class SemiFunc
{
    private static int runCurrency;
    private static readonly Dictionary<InputKey, int> pressed = new();
    /// <summary>The last focus text shown.</summary>
    public static string LastFocusText;

    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClientOrSingleplayer() => PhotonNetwork.IsMasterClient;

    public static List<LevelPoint> LevelPointsGetAll()
        => LevelGenerator.Instance ? LevelGenerator.Instance.LevelPathPoints.Where(p => p).ToList() : new List<LevelPoint>();

    public static List<LevelPoint> LevelPointGetWithinDistance(Vector3 position, float minDistance, float maxDistance)
        => LevelPointsGetAll().Where(p => Vector3.Distance(p.transform.position, position) is var d && d >= minDistance && d <= maxDistance).ToList();

    // True when loose physics objects (or, with _checkDefault, the level) fill an enemy's room there.
    public static bool EnemyPhysObjectBoundingBoxCheck(Vector3 _currentPosition, Vector3 _checkPosition, Rigidbody _rigidbody, bool _checkDefault, float _padding)
    {
        var hits = new Collider[16];
        int n = Physics.OverlapBoxNonAlloc(_checkPosition + Vector3.up * 1.2f, new Vector3(0.5f, 1f, 0.5f) * _padding, hits,
            Quaternion.identity, _checkDefault ? ~0 : ~1, QueryTriggerInteraction.Ignore);
        return hits.Take(n).Any(c => c.attachedRigidbody && c.attachedRigidbody != _rigidbody && !c.attachedRigidbody.isKinematic);
    }

    public static int EnemyGetIndex(Enemy enemy) => EnemyDirector.instance ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent) : -1;

    public static int StatGetRunCurrency() => runCurrency;
    public static void StatSetRunCurrency(int value) => runCurrency = value;
    public static string DollarGetString(int value) => value.ToString("#,0", CultureInfo.InvariantCulture);

    /// <summary>
    /// Only records and prints the message, ignoring both colours and lingerTime, whereas the game
    /// shows the text on the player's screen.
    /// </summary>
    public static void UIFocusText(string message, Color mainColor, Color flashColor, float lingerTime = 3f)
    {
        LastFocusText = message;
        Console.WriteLine("[Focus text] " + message);
    }

    /// <summary>
    /// Always writes E for [interact] and replaces no other tag, whereas the game shows the key the
    /// player has bound.
    /// </summary>
    public static string InputDisplayReplaceTags(string text, string prefix, string suffix) => text.Replace("[interact]", prefix + "E" + suffix);

    /// <summary>Host side: the key goes down in the coming frame.</summary>
    public static void Press(InputKey key) => pressed[key] = Time.frameCount + 1;
    public static bool InputDown(InputKey key) => pressed.TryGetValue(key, out int frame) && frame == Time.frameCount;
}
