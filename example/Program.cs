// The host's part: loads the plug-in as BepInEx would, runs the game's frames, its shop and its
// levels on the stand-ins, and plays a scenario of the player's actions, one command a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BrilaNex;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

internal static class Program
{
    /// <summary>
    /// The item returned by the last buy; use, grab, drop, equip and hit all act on it, and a buy
    /// that finds nothing sets it to null.
    /// </summary>
    private static GameObject item;

    private static int Main(string[] args)
    {
        // Both the default and the current culture are set to invariant, so the vectors and the
        // "0.00" alphas that Console and the tree print always use a dot, whatever the machine's
        // settings.
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // The plug-in is loaded before the run starts, so its Awake has already run when the
        // game's first frame comes.
        Load();
        RunManager.StartGame();
        Console.WriteLine("Shop:");
        foreach (ItemAttributes sold in ShopManager.ItemsForSale)
            Console.WriteLine($"  {sold.item.itemName}  {ShopManager.PriceText(sold.item)}  ({sold.item.itemType})  {sold.item.description}");
        // Without a scenario file, only the shop list is printed.
        if (args.Length == 0) return 0;
        foreach (string raw in File.ReadAllLines(args[0]))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // Runs of spaces give no empty words, so "enemy  1 0  2" reads the same as "enemy 1 0
            // 2".
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries)); }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                Console.WriteLine($"  can't do '{line}': {e.Message}");
            }
        }
        return 0;
    }

    /// <summary>As BepInEx loads a plug-in: added to its kept manager object, whose Awake runs at once.</summary>
    internal static Plugin Load()
    {
        var manager = new GameObject("BepInEx_Manager");
        // Kept across level loads, so the plug-in outlives every level the scenario starts and
        // leaves.
        Object.DontDestroyOnLoad(manager);
        return manager.AddComponent<Plugin>();
    }

    private static void Run(string[] w)
    {
        switch (w[0])
        {
            case "level": RunManager.StartLevel(); break;
            case "leave": RunManager.EndLevel(); break;
            case "player":
                // The optional fifth word is a turn in degrees about the up axis: "player 1 0 2
                // 90" stands at (1, 0, 2) facing +X.
                PlayerAvatar.instance.transform.SetPositionAndRotation(Vector(w, 1), Quaternion.Euler(0f, w.Length > 4 ? Number(w[4]) : 0f, 0f));
                break;
            case "enemy":
                RunManager.AddEnemy(Vector(w, 1));
                // This count is the number that kill and attack take, counting from 1.
                Console.WriteLine($"  enemy {EnemyDirector.instance.enemiesSpawned.Count} spawned.");
                break;
            case "kill": Enemy(w[1]).GetComponentInChildren<EnemyHealth>().Death(); break;
            // The damage is cut to a whole number: "attack 1 2.7" deals 2.
            case "attack": Enemy(w[1]).GetComponentInChildren<Enemy>().Attack((int)Number(w[2])); break;
            case "extraction":
                // "complete" and "shop" may come anywhere after the command word, which sits at
                // index 0: "extraction 0 0 5 shop" makes a shop point that is not complete.
                RunManager.AddExtraction(Vector(w, 1), Array.IndexOf(w, "complete") > 0, Array.IndexOf(w, "shop") > 0);
                break;
            case "valuable": Console.WriteLine($"  {RunManager.AddValuable(Vector(w, 1)).name} placed."); break;
            case "join": Console.WriteLine($"  {RunManager.Join(Vector(w, 1)).playerName} joined."); break;
            case "buy":
                // The rest of the line is the item's name, spaces included: "buy Small Health
                // Pack".
                item = ShopManager.Buy(string.Join(" ", w, 1, w.Length - 1));
                Console.WriteLine(item != null ? $"  {item.name} bought." : "  not for sale here.");
                break;
            case "use": item.GetComponent<ItemToggle>().ButtonPress(Player(w).photonView.ViewID); break;
            case "grab": item.GetComponent<PhysGrabObject>().playerGrabbing.Add(Player(w).physGrabber); break;
            case "drop": item.GetComponent<PhysGrabObject>().playerGrabbing.Remove(Player(w).physGrabber); break;
            // The item always asks for slot 1.
            case "equip": item.GetComponent<ItemEquippable>().RequestEquip(1, Player(w).photonView.ViewID); break;
            case "hit":
                // A hurt collider made for this one touch, one unit toward +Z from the item. The
                // first word is the impact name, matched in any case, and an optional second word
                // makes it hurt players too, for that many points.
                var hurt = new GameObject("Hurt Collider").AddComponent<HurtCollider>();
                hurt.transform.position = item.transform.position + Vector3.forward;
                hurt.physImpact = Enum.Parse<HurtCollider.BreakImpact>(w[1], true);
                hurt.playerLogic = w.Length > 2;
                hurt.playerDamage = w.Length > 2 ? (int)Number(w[2]) : 0;
                hurt.OnTouch(item.GetComponent<PhysGrabObject>());
                Object.Destroy(hurt.gameObject);
                break;
            case "wait": EngineLoop.Run(Number(w[1])); break;
            case "screen": Screen(w.Length > 1 ? string.Join(" ", w, 1, w.Length - 1) : null); break;
            default: Console.WriteLine($"  unknown command '{w[0]}'."); break;
        }
    }

    private static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    private static Vector3 Vector(string[] w, int at) => new Vector3(Number(w[at]), Number(w[at + 1]), Number(w[at + 2]));
    /// <summary>
    /// Enemies are counted from 1 in spawn order, so "kill 1" takes the first one spawned.
    /// </summary>
    private static EnemyParent Enemy(string n) => EnemyDirector.instance.enemiesSpawned[int.Parse(n) - 1];

    // Player 1 is this client's; 2 and on joined later, in order.
    private static PlayerAvatar Player(string[] w)
    {
        int n = w.Length > 1 ? int.Parse(w[1]) : 1;
        // Player 2 is found by the view ID 2001, player 3 by 3001.
        return n == 1 ? PlayerAvatar.instance : SemiFunc.PlayerAvatarGetFromPhotonID(n * 1000 + 1);
    }

    /// <summary>The active objects as a tree, or only those under objects whose name holds the filter.</summary>
    private static void Screen(string filter)
    {
        // Only active roots are found, in no set order, so the trees can come out in any order.
        foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None))
            if (t.parent == null) Tree(t, 1, filter);
    }

    private static void Tree(Transform t, int depth, string filter)
    {
        // Once an object's name matches, it and everything below it are printed, because the
        // filter goes down as null. An object that does not match keeps its children at its own
        // depth: with "Screen", a root "Extraction Point" is not printed, and its child "Screen"
        // is printed at depth 1.
        bool shown = filter == null || t.name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;
        if (shown)
        {
            var line = new StringBuilder(new string(' ', depth * 2) + t.name);
            // UI elements show their 2D position in their parent, and other objects show their
            // world position.
            line.Append(t is RectTransform ? $" ui {(Vector2)t.localPosition}" : $" at {t.position}");
            if (t.localRotation != Quaternion.identity) line.Append($" facing {t.forward}");
            TMP_Text text = t.GetComponent<TMP_Text>();
            if (text != null) line.Append($" \"{text.text}\"");
            CanvasGroup group = t.GetComponent<CanvasGroup>();
            if (group != null) line.Append($" alpha {group.alpha:0.00}");
            Graphic graphic = t.GetComponent<Graphic>();
            // TMP_Text is also a Graphic, so it is left out here to keep a text from being
            // reported twice.
            if (graphic != null && !(graphic is TMP_Text)) line.Append($" image alpha {graphic.color.a:0.00}" + (graphic.enabled ? "" : " (off)"));
            Renderer renderer = t.GetComponent<Renderer>();
            if (renderer != null && !renderer.enabled) line.Append(" (hidden)");
            ItemBattery battery = t.GetComponent<ItemBattery>();
            if (battery != null) line.Append($" battery {battery.BarsShown}/{battery.batteryBars}");
            Console.WriteLine(line);
        }
        foreach (Transform child in t)
            if (child.gameObject.activeSelf) Tree(child, shown ? depth + 1 : depth, shown ? null : filter);
    }
}
