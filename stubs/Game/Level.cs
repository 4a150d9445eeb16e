// Stand-in for the game's run, its levels and what a level holds (players, enemies, extraction
// points, valuables and their discovery graphic, the HUD texts), its stats and its shop, written from
// what the plug-in and the host example do with them. RunManager is what the host drives.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using ScopePartitioningLibrary;
using TMPro;
using UnityEngine;

// Private fields such as PlayerAvatar.isDisabled, EnemyParent.Enemy and Enemy.Health are read, and set here, through
// reflection, as the plug-in reads them.
#pragma warning disable CS0169, CS0649

public static class SemiFunc
{
    public enum itemType { drone, healthPack, gun, tracker }

    public static bool IsMultiplayer() => RunManager.Multiplayer;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    public static bool RunIsLevel() => RunManager.InLevel;
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || (info.Sender != null && info.Sender.IsMasterClient);
    public static int PhotonViewIDPlayerAvatarLocal() => PlayerAvatar.instance != null ? PlayerAvatar.instance.photonView.ViewID : -1;
    public static string PlayerGetName(PlayerAvatar player) => player.playerName;

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id)
    {
        foreach (PlayerAvatar p in Object.FindObjectsByType<PlayerAvatar>(FindObjectsSortMode.None))
            if (p.photonView != null && p.photonView.ViewID == id) return p;
        return null;
    }
}

/// <summary>The run: the scene between levels (where the players wait and shop) and the levels.</summary>
public static class RunManager
{
    public static bool InLevel { get; private set; }
    public static bool Multiplayer { get; private set; }
    private static readonly List<Player> joined = new List<Player>();

    /// <summary>The game starts between levels, with its stats kept for the whole run.</summary>
    public static void StartGame()
    {
        Multiplayer = false;
        joined.Clear();
        PhotonNetwork.PlayerList.RemoveAll(p => !p.IsLocal);
        if (StatsManager.instance == null)
        {
            var stats = new GameObject("Stats Manager");
            Object.DontDestroyOnLoad(stats);
            stats.AddComponent<StatsManager>();
        }
        LoadScene(false);
    }

    public static void StartLevel() => LoadScene(true);

    /// <summary>The level ends: one last frame sees it over, then the scene between levels is loaded.</summary>
    public static void EndLevel()
    {
        InLevel = false;
        EngineLoop.Step(1f / 30f);
        LoadScene(false);
    }

    private static void LoadScene(bool level)
    {
        EngineLoop.UnloadScene();
        InLevel = level;
        MakePlayer(PhotonNetwork.LocalPlayer, Vector3.zero);
        for (int i = 0; i < joined.Count; i++) MakePlayer(joined[i], new Vector3(1.5f * (i + 1), 0f, 0f));
        if (!level) return;
        new GameObject("Enemy Director").AddComponent<EnemyDirector>();
        Transform hud = Hud();
        var discover = new GameObject("Valuable Discover", typeof(RectTransform));
        discover.transform.SetParent(hud, false);
        discover.AddComponent<ValuableDiscover>();
    }

    /// <summary>Another player joins: the game is multiplayer from then on, with this client the master.</summary>
    public static PlayerAvatar Join(Vector3 at)
    {
        Multiplayer = true;
        var player = new Player { ActorNumber = PhotonNetwork.PlayerList.Count + 1 };
        player.NickName = "Player " + player.ActorNumber;
        PhotonNetwork.PlayerList.Add(player);
        joined.Add(player);
        return MakePlayer(player, at);
    }

    private static PlayerAvatar MakePlayer(Player owner, Vector3 at)
    {
        var go = new GameObject(owner.IsLocal ? "Player Avatar (local)" : "Player Avatar (" + owner.NickName + ")") { layer = 8 };
        go.transform.position = at;
        PhotonView view = go.AddComponent<PhotonView>();
        view.ViewID = owner.ActorNumber * 1000 + 1;
        var eye = new GameObject("Vision");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        var avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = owner.NickName;
        avatar.photonView = view;
        avatar.PlayerVisionTarget = eye.AddComponent<PlayerVisionTarget>();
        avatar.PlayerVisionTarget.VisionTransform = eye.transform;
        avatar.physGrabber = go.AddComponent<PhysGrabber>();
        avatar.physGrabber.playerAvatar = avatar;
        if (owner.IsLocal)
        {
            PlayerAvatar.instance = avatar;
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.transform.SetParent(eye.transform, false);
            avatar.localCamera = cam.AddComponent<Camera>();
        }
        return avatar;
    }

    private static Transform Hud()
    {
        var hud = new GameObject("Game Hud", typeof(RectTransform)) { layer = 5 };
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        hud.AddComponent<UnityEngine.UI.CanvasScaler>();
        HudText<GoalUI>(hud.transform, "Goal", new Vector3(-760f, 500f, 0f), "GOAL $10K");
        HudText<HaulUI>(hud.transform, "Haul", new Vector3(-760f, 455f, 0f), "$0K");
        return hud.transform;
    }

    private static void HudText<T>(Transform hud, string name, Vector3 at, string text) where T : SemiUI
    {
        var go = new GameObject(name, typeof(RectTransform)) { layer = 5 };
        go.transform.SetParent(hud, false);
        go.transform.localPosition = at;
        var label = new GameObject("Text", typeof(RectTransform)) { layer = 5 };
        label.transform.SetParent(go.transform, false);
        var tmp = label.AddComponent<TextMeshProUGUI>();
        tmp.fontSize = 30f;
        tmp.text = text;
        go.AddComponent<T>().uiText = tmp;
    }

    public static EnemyParent AddEnemy(Vector3 at) => EnemyDirector.instance.Spawn(at);

    public static ExtractionPoint AddExtraction(Vector3 at, bool complete, bool shop) => GameContent.ExtractionPoint(at, complete, shop);

    public static ValuableObject AddValuable(Vector3 at)
    {
        var prefab = Resources.Load<GameObject>("Valuables/03 Medium/Valuable Wizard Power Crystal");
        GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
        go.name = "Valuable " + Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).Length;
        return go.GetComponent<ValuableObject>();
    }
}

public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public string playerName;
    public PhotonView photonView;
    public Camera localCamera;
    public PlayerVisionTarget PlayerVisionTarget;
    public PhysGrabber physGrabber;
    private bool isDisabled;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }
}

public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();

    private void Awake() => instance = this;

    public EnemyParent Spawn(Vector3 at)
    {
        GameObject go = Instantiate(Resources.Load<GameObject>("Enemies/Enemy - Robe"), at, Quaternion.identity);
        var parent = go.GetComponent<EnemyParent>();
        parent.Spawn();
        enemiesSpawned.Add(parent);
        return parent;
    }

    /// <summary>Sends every living spawned enemy within the radius to look at the place.</summary>
    public void SetInvestigate(Vector3 position, float radius, bool pathfindOnly = false)
    {
        int sent = 0;
        foreach (EnemyParent parent in enemiesSpawned)
        {
            Enemy enemy = parent != null ? parent.SpawnedEnemy : null;
            if (enemy == null || enemy.Dead || Vector3.Distance(enemy.CenterTransform.position, position) > radius) continue;
            enemy.investigating = true;
            sent++;
        }
        Debug.Log($"Enemy director: {sent} enemy(ies) sent to investigate {position}.");
    }
}

public class EnemyParent : MonoBehaviour
{
    private bool Spawned;
    [SerializeField] private Enemy Enemy;

    internal Enemy SpawnedEnemy => Spawned ? Enemy : null;
    internal void Spawn() => Spawned = true;
}

public class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public bool investigating;
    [SerializeField] private EnemyHealth Health;

    internal bool Dead => Health != null && Health.Dead;

    /// <summary>An attack on its target: the nearest proxy player that enemies see, else the nearest player.</summary>
    public void Attack(int damage)
    {
        int index = EnemyDirector.instance != null ? EnemyDirector.instance.enemiesSpawned.IndexOf(GetComponentInParent<EnemyParent>()) : -1;
        ProxyPlayer target = null;
        foreach (ProxyPlayer p in ProxyPlayer.Active)
            if (p.TargetableBy(PlayerScope.Enemies) && (target == null
                || Vector3.Distance(p.Position, CenterTransform.position) < Vector3.Distance(target.Position, CenterTransform.position)))
                target = p;
        if (target != null) target.TakeDamage(damage, index);
        else Debug.Log($"{name} attacks a player for {damage}.");
    }
}

public class EnemyHealth : MonoBehaviour
{
    private bool dead;

    internal bool Dead => dead;

    public void Death()
    {
        dead = true;
        Debug.Log($"{transform.root.name} dies.");
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Complete }

    private State currentState;
    private bool isShop;
    public TextMeshPro emojiScreen;
    public TextMeshPro haulGoalScreen;
    public TextMeshPro grossUp;
    public Transform spotlightHead1, spotlightHead2, extractionTube, platform, ramp, haulBar;
    public GameObject button, hurtColliders, extractionArea, emojiScreenGlitch, roomVolume;

    internal void Setup(bool complete, bool shop)
    {
        currentState = complete ? State.Complete : State.Idle;
        isShop = shop;
    }
}

public class ValuableObject : MonoBehaviour
{
    public PhysAudio audioPreset;
}

/// <summary>Makes the highlights that mark valuables on screen.</summary>
public class ValuableDiscover : MonoBehaviour
{
    public static ValuableDiscover instance;
    public Sound discoverSound = GameContent.Sound("valuable discover", 0.6f);

    private void Awake() => instance = this;

    public void New(PhysGrabObject _target, ValuableDiscoverGraphic.State _state, Transform _parent)
    {
        var go = new GameObject("Discover Graphic: " + _target.name, typeof(RectTransform));
        go.transform.SetParent(_parent != null ? _parent : transform, false);
        go.AddComponent<CanvasGroup>();
        var graphic = go.AddComponent<ValuableDiscoverGraphic>();
        graphic.target = _target;
        graphic.state = _state;
        graphic.sound = discoverSound;
    }
}

/// <summary>One highlight: shown while its timer runs, then it fades out and is gone.</summary>
public class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State { Discover, Reminder }

    private const float FadeSeconds = 0.5f;
    public State state;
    public PhysGrabObject target;
    public Sound sound;
    private float waitTime;
    private float waitTimer;
    private CanvasGroup group;

    private void Start()
    {
        group = GetComponent<CanvasGroup>();
        waitTime = state == State.Discover ? 2f : 1f;
        waitTimer = waitTime;
        if (sound != null && target != null) sound.Play(target.transform.position);
    }

    private void Update()
    {
        waitTimer -= Time.deltaTime;
        if (target == null) waitTimer = Mathf.Min(waitTimer, 0f);
        if (group != null) group.alpha = Mathf.Clamp01(1f + waitTimer / FadeSeconds);
        if (waitTimer <= -FadeSeconds) Destroy(gameObject);
    }
}

public class SemiUI : MonoBehaviour
{
    public TMP_Text uiText;
    public bool isHidden;
}

public class HaulUI : SemiUI
{
    public static HaulUI instance;
    private TMP_Text Text;

    private void Awake()
    {
        instance = this;
        Text = GetComponentInChildren<TMP_Text>();
    }
}

public class GoalUI : SemiUI
{
    public static GoalUI instance;
    private TMP_Text Text;

    private void Awake()
    {
        instance = this;
        Text = GetComponentInChildren<TMP_Text>();
    }
}

/// <summary>The run's stats, among them the items the players own.</summary>
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public readonly List<string> itemsOwned = new List<string>();
    private int bought;

    private void Awake() => instance = this;

    public string ItemAdd(string itemName)
    {
        string instanceName = itemName + "/" + ++bought;
        itemsOwned.Add(instanceName);
        return instanceName;
    }

    public void ItemRemove(string instanceName) => itemsOwned.Remove(instanceName);
}

/// <summary>The shop: what is for sale, at the item's value times the shop's multiplier.</summary>
public static class ShopManager
{
    public const float itemValueMultiplier = 4f;
    public static readonly List<ItemAttributes> ItemsForSale = new List<ItemAttributes>();

    public static int Price(Item item) => Mathf.RoundToInt((item.value.valueMin + item.value.valueMax) / 2f * itemValueMultiplier);

    public static string PriceText(Item item) => "$" + (Price(item) / 1000f).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + "K";

    /// <summary>The item bought: owned in the stats, spawned before the local player and held by them.</summary>
    public static GameObject Buy(string itemName)
    {
        ItemAttributes sold = ItemsForSale.Find(a => a.item.itemName == itemName);
        PlayerAvatar player = PlayerAvatar.instance;
        if (sold == null || player == null) return null;
        Vector3 at = player.transform.position + player.transform.forward * 0.8f + Vector3.up;
        GameObject go = Object.Instantiate(sold.gameObject, at, player.transform.rotation);
        go.GetComponent<ItemAttributes>().SetInstanceName(StatsManager.instance.ItemAdd(itemName));
        go.GetComponent<PhysGrabObject>()?.playerGrabbing.Add(player.physGrabber);
        return go;
    }
}
