// Stand-in for the game's content: the prefabs that Resources.Load answers with and the extraction
// point a level holds, made of plain boxes, silent clips and named materials, with the components and
// child objects that the plug-in looks up and tells apart.
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace UnityEngine
{
    public static partial class Resources
    {
        /// <summary>
        /// These paths are filled with objects that GameContent builds in code. Unity's Resources
        /// class has no such method, and its Load reads assets stored in the project's Resources
        /// folders.
        /// </summary>
        static partial void FillContent(Dictionary<string, Object> into) => GameContent.Fill(into);
    }
}

internal static class GameContent
{
    private const int PhysGrabObjectLayer = 9;
    private static GameObject holder;

    internal static void Fill(Dictionary<string, Object> into)
    {
        // Prefabs sit under an inactive holder, so none of them wakes up.
        holder = new GameObject("Game Content");
        holder.SetActive(false);
        Object.DontDestroyOnLoad(holder);
        into["Items/Item Health Pack Small"] = HealthPack();
        into["Items/Item Drone Battery"] = Drone();
        into["Items/Item Gun Shotgun"] = Shotgun();
        into["Valuables/03 Medium/Valuable Wizard Power Crystal"] = Crystal();
        into["Enemies/Enemy - Robe"] = Robe();
    }

    private static GameObject HealthPack()
    {
        GameObject go = ItemBase("Item Health Pack Small", "Small Health Pack", SemiFunc.itemType.healthPack, 1000f);
        ItemHealthPack pack = go.AddComponent<ItemHealthPack>();
        pack.soundReject = Sound("health pack reject", 0.4f);
        go.GetComponent<ItemToggle>().onToggle.AddPersistentListener(pack, nameof(ItemHealthPack.ButtonToggle));
        Part(go.transform, "Mesh", new Vector3(0.2f, 0.15f, 0.1f), Vector3.zero, Material("Health Pack", new Color(0.9f, 0.9f, 0.85f)));
        Extras(go.transform);
        BoxCollider box = Part(go.transform, "Collider", null, Vector3.zero, null).AddComponent<BoxCollider>();
        box.size = new Vector3(0.2f, 0.15f, 0.1f);
        box.gameObject.AddComponent<PhysGrabObjectBoxCollider>();
        GrabCollider(go, box);
        return go;
    }

    private static GameObject Drone()
    {
        GameObject go = ItemBase("Item Drone Battery", "Battery Drone", SemiFunc.itemType.drone, 3000f);
        UnityEngine.Events.UnityEvent onToggle = go.GetComponent<ItemToggle>().onToggle;
        onToggle.AddPersistentListener(go.AddComponent<ItemDrone>(), nameof(ItemDrone.ButtonToggle));
        onToggle.AddPersistentListener(go.AddComponent<ItemDroneBattery>(), nameof(ItemDroneBattery.ButtonToggle));
        go.AddComponent<ItemBattery>();
        Part(go.transform, "Drone Mesh", new Vector3(0.2f, 0.08f, 0.2f), Vector3.zero, Material("Drone Shell", new Color(0.3f, 0.35f, 0.4f)));
        Extras(go.transform);
        SphereCollider sphere = Part(go.transform, "Collider", null, Vector3.zero, null).AddComponent<SphereCollider>();
        sphere.radius = 0.12f;
        sphere.gameObject.AddComponent<PhysGrabObjectSphereCollider>();
        GrabCollider(go, sphere);
        return go;
    }

    private static GameObject Shotgun()
    {
        var go = new GameObject("Item Gun Shotgun");
        go.transform.SetParent(holder.transform, false);
        Transform mesh = Part(go.transform, "Mesh", null, Vector3.zero, null).transform;
        Part(mesh, "Shotgun Body", new Vector3(0.08f, 0.1f, 0.9f), Vector3.zero, Material("Shotgun Metal", new Color(0.4f, 0.4f, 0.42f)));
        return go;
    }

    private static GameObject Crystal()
    {
        var go = new GameObject("Valuable Wizard Power Crystal") { layer = PhysGrabObjectLayer, tag = "Phys Grab Object" };
        go.transform.SetParent(holder.transform, false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>();
        var audio = ScriptableObject.CreateInstance<PhysAudio>();
        audio.name = "Power Crystal Audio";
        audio.destroy = Sound("power crystal break", 0.8f);
        audio.breakHeavy = Sound("power crystal break heavy", 0.6f);
        go.AddComponent<ValuableObject>().audioPreset = audio;
        Part(go.transform, "Crystal Mesh", new Vector3(0.25f, 0.4f, 0.25f), Vector3.zero, Material("Power Crystal", new Color(0.5f, 0.3f, 0.9f)));
        BoxCollider box = Part(go.transform, "Collider", null, Vector3.zero, null).AddComponent<BoxCollider>();
        box.size = new Vector3(0.25f, 0.4f, 0.25f);
        GrabCollider(go, box);
        return go;
    }

    private static GameObject Robe()
    {
        var go = new GameObject("Enemy - Robe") { layer = 10 };
        go.transform.SetParent(holder.transform, false);
        EnemyParent parent = go.AddComponent<EnemyParent>();
        GameObject enemyGo = Part(go.transform, "Enemy", null, Vector3.zero, null);
        Enemy enemy = enemyGo.AddComponent<Enemy>();
        enemy.CenterTransform = Part(enemyGo.transform, "Center", null, new Vector3(0f, 1.1f, 0f), null).transform;
        typeof(Enemy).GetField("Health", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(enemy, enemyGo.AddComponent<EnemyHealth>());
        typeof(EnemyParent).GetField("Enemy", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .SetValue(parent, enemy);
        Transform visuals = Part(enemyGo.transform, "Visuals", null, Vector3.zero, null).transform;
        Material cloth = Material("Robe Cloth", new Color(0.15f, 0.1f, 0.2f));
        var body = Part(visuals, "Robe Body", null, Vector3.zero, null).AddComponent<SkinnedMeshRenderer>();
        body.sharedMesh = Box(new Vector3(0.9f, 2.2f, 0.7f), new Vector3(0f, 1.1f, 0f));
        body.localBounds = body.sharedMesh.bounds;
        body.rootBone = visuals;
        body.bones = new[] { visuals };
        body.sharedMaterials = new[] { cloth };
        Part(visuals, "Robe Hands", new Vector3(0.8f, 0.15f, 0.2f), new Vector3(0f, 1.2f, 0.35f), cloth);
        Part(visuals, "Robe Flashlight", new Vector3(0.05f, 0.05f, 0.2f), new Vector3(0.3f, 1.2f, 0.4f), cloth);
        Part(visuals, "Robe Icon", new Vector3(0.3f, 0.3f, 0.01f), new Vector3(0f, 2.6f, 0f), cloth);
        Part(visuals, "Robe Marker", new Vector3(1f, 0.01f, 1f), Vector3.zero, cloth).layer = 22;
        Part(visuals, "Death Effect", new Vector3(1f, 1f, 1f), new Vector3(0f, 1f, 0f), cloth).SetActive(false);
        Part(visuals, "Hurt Particles", null, new Vector3(0f, 1f, 0f), null).AddComponent<ParticleSystem>();
        return go;
    }

    /// <summary>An extraction point: its two screens with their texts, the machine around them and its moving parts.</summary>
    internal static ExtractionPoint ExtractionPoint(Vector3 at, bool complete, bool shop)
    {
        var go = new GameObject("Extraction Point");
        go.transform.position = at;
        ExtractionPoint ep = go.AddComponent<ExtractionPoint>();
        ep.Setup(complete, shop);
        Material metal = Material("Extraction Metal", new Color(0.35f, 0.35f, 0.3f));
        Transform screen = Part(go.transform, "Screen", null, Vector3.zero, null).transform;
        Part(screen, "Screen Frame", new Vector3(1f, 0.7f, 0.1f), new Vector3(0f, 1.8f, 0f), metal);
        Part(screen, "Counter Backing", new Vector3(0.8f, 0.3f, 0.1f), new Vector3(0f, 1.35f, 0f), metal);
        ep.emojiScreen = ScreenText(screen, "Emoji Screen", new Vector3(0f, 1.9f, -0.06f), complete ? ":D" : ":)");
        ep.haulGoalScreen = ScreenText(screen, "Haul Goal Screen", new Vector3(0f, 1.6f, -0.06f), "$0K");
        Transform lights = Part(go.transform, "Spotlights", null, new Vector3(0f, 2.4f, 0f), null).transform;
        ep.spotlightHead1 = Part(lights, "Spotlight Head 1", new Vector3(0.2f, 0.2f, 0.3f), new Vector3(-0.4f, 0f, 0f), metal).transform;
        ep.spotlightHead2 = Part(lights, "Spotlight Head 2", new Vector3(0.2f, 0.2f, 0.3f), new Vector3(0.4f, 0f, 0f), metal).transform;
        ep.extractionTube = Part(go.transform, "Extraction Tube", new Vector3(1.2f, 3f, 1.2f), new Vector3(0f, 1.5f, 1.5f), metal).transform;
        ep.platform = Part(go.transform, "Platform", new Vector3(2f, 0.1f, 2f), new Vector3(0f, 0.05f, 1.5f), metal).transform;
        ep.ramp = Part(go.transform, "Ramp", new Vector3(1f, 0.05f, 0.6f), new Vector3(0f, 0.02f, 0.2f), metal).transform;
        ep.haulBar = Part(screen, "Haul Bar", new Vector3(0.8f, 0.05f, 0.05f), new Vector3(0f, 1.5f, -0.05f), metal).transform;
        ep.button = Part(go.transform, "Button", new Vector3(0.1f, 0.1f, 0.05f), new Vector3(0.45f, 1.3f, -0.05f), metal);
        ep.hurtColliders = Part(go.transform, "Hurt Colliders", null, new Vector3(0f, 1f, 1.5f), null);
        ep.extractionArea = Part(go.transform, "Extraction Area", null, new Vector3(0f, 1f, 1.5f), null);
        ep.grossUp = ScreenText(screen, "Gross Up", new Vector3(0f, 2.2f, -0.06f), "");
        ep.emojiScreenGlitch = Part(screen, "Emoji Screen Glitch", new Vector3(0.5f, 0.3f, 0.01f), new Vector3(0f, 1.9f, -0.07f), metal);
        ep.roomVolume = Part(go.transform, "Room Volume", null, Vector3.zero, null);
        return ep;
    }

    private static TextMeshPro ScreenText(Transform parent, string name, Vector3 at, string text)
    {
        GameObject go = Part(parent, name, null, at, null);
        go.transform.localScale = Vector3.one * 0.1f;
        var tmp = go.AddComponent<TextMeshPro>();
        tmp.fontSize = 2f;
        tmp.text = text;
        return tmp;
    }

    // An item's common make-up: its grab object, photon view, attributes, use button and inventory part.
    private static GameObject ItemBase(string prefabName, string itemName, SemiFunc.itemType type, float value)
    {
        var go = new GameObject(prefabName) { layer = PhysGrabObjectLayer, tag = "Phys Grab Object" };
        go.transform.SetParent(holder.transform, false);
        go.AddComponent<Rigidbody>();
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        go.AddComponent<NotValuableObject>();
        go.AddComponent<ItemToggle>();
        go.AddComponent<ItemEquippable>();
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = prefabName;
        item.itemName = itemName;
        item.itemNameLocalized = itemName;
        item.description = "The game's own " + itemName.ToLowerInvariant() + ".";
        item.itemType = type;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.valueMin = item.value.valueMax = value;
        go.AddComponent<ItemAttributes>().item = item;
        return go;
    }

    // A glow and a puff that the builders switch off.
    private static void Extras(Transform parent)
    {
        Part(parent, "Light", null, Vector3.up * 0.1f, null).AddComponent<PropLight>().gameObject.AddComponent<Light>();
        Part(parent, "Particles", null, Vector3.zero, null).AddComponent<ParticleSystem>();
    }

    private static void GrabCollider(GameObject item, Collider collider)
    {
        collider.gameObject.tag = "Phys Grab Object";
        collider.gameObject.layer = PhysGrabObjectLayer;
        collider.gameObject.AddComponent<PhysGrabObjectCollider>();
        item.GetComponent<PhysGrabObject>().colliders.Add(collider.transform);
    }

    // A child object, with a box of the given size drawn in the material when there is one.
    private static GameObject Part(Transform parent, string name, Vector3? size, Vector3 at, Material material)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        if (size.HasValue)
        {
            go.AddComponent<MeshFilter>().sharedMesh = Box(size.Value, Vector3.zero);
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
        return go;
    }

    private static Mesh Box(Vector3 size, Vector3 centre)
    {
        var vertices = new List<Vector3>();
        for (int i = 0; i < 8; i++)
            vertices.Add(centre + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
        var mesh = new Mesh { name = "Box" };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 }, 0);
        mesh.RecalculateNormals();
        return mesh;
    }

    private static Material Material(string name, Color color)
    {
        var material = new Material(Shader.Find("Game/Lit")) { name = name };
        material.SetColor("_BaseColor", color);
        return material;
    }

    /// <summary>A game sound with one silent clip of the given length.</summary>
    internal static Sound Sound(string clipName, float seconds)
    {
        AudioClip clip = AudioClip.Create(clipName, Mathf.RoundToInt(44100 * seconds), 1, 44100, false);
        clip.SetData(new float[clip.samples], 0);
        return new Sound { Sounds = new[] { clip } };
    }
}
