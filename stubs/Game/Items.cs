// Stand-in for the game's item classes (item assets, attributes, the use button, the battery,
// equipping, sounds), written from what the plug-in and the host example do with them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public SemiFunc.itemType itemType;
    public Value value;
}

public class ItemAttributes : MonoBehaviour
{
    public Item item;
    public Sprite icon;
    private string instanceName;

    // The shop names each bought copy, so the stats can tell them apart.
    internal void SetInstanceName(string name) => instanceName = name;
}

public class ItemToggle : MonoBehaviour
{
    public bool toggleState;
    public bool autoTurnOffWhenEquipped;
    public UnityEvent onToggle = new UnityEvent();
    private int playerTogglePhotonID = -1;
    private bool disabled;

    public void ToggleItem(bool toggle, int player = -1)
    {
        if (toggleState == toggle) return;
        toggleState = toggle;
        playerTogglePhotonID = player;
        onToggle.Invoke();
    }

    public void ToggleDisable(bool disable) => disabled = disable;

    /// <summary>A player presses use: the button flips unless the item has disabled it.</summary>
    public void ButtonPress(int playerPhotonID)
    {
        if (!disabled) ToggleItem(!toggleState, playerPhotonID);
    }
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;
    public int batteryBars = 6;
    public bool autoDrain = true;
    public float batteryDrainRate = 1f;
    public bool onlyShowWhenItemToggleIsOn = true;
    private ItemToggle toggle;

    private void Awake() => toggle = GetComponent<ItemToggle>();

    private void Update()
    {
        if (autoDrain && toggle != null && toggle.toggleState)
            batteryLife = Mathf.Max(0f, batteryLife - batteryDrainRate * Time.deltaTime);
    }

    public void RemoveFullBar(int bars)
    {
        if (batteryBars > 0) batteryLife = Mathf.Max(0f, batteryLife - bars * (100f / batteryBars));
    }

    /// <summary>The bars left, as the battery shows them.</summary>
    public int BarsShown => batteryBars <= 0 ? 0 : Mathf.CeilToInt(batteryLife / (100f / batteryBars) - 0.001f);
}

public class ItemEquippable : MonoBehaviour
{
    private const float EquipSeconds = 0.25f;
    private bool isEquipped;
    private bool isEquipping;
    private float equippingFor;

    /// <summary>The holder asks to put the item in an inventory slot; the master decides.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestEquip(int spot, int requestingPlayerId)
    {
        if (SemiFunc.IsMultiplayer())
            GetComponent<PhotonView>().RPC(nameof(RPC_RequestEquip), RpcTarget.MasterClient, spot, requestingPlayerId);
        else
            RPC_RequestEquip(spot, requestingPlayerId);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestEquip(int spot, int requestingPlayerId)
    {
        if (isEquipped || isEquipping) return;
        isEquipping = true;
        equippingFor = 0f;
    }

    private void Update()
    {
        if (!isEquipping) return;
        equippingFor += Time.deltaTime;
        if (equippingFor < EquipSeconds) return;
        isEquipping = false;
        isEquipped = true;
        // In the slot it is no longer held, and a button that asks for it switches off.
        GetComponent<PhysGrabObject>()?.playerGrabbing.Clear();
        ItemToggle toggle = GetComponent<ItemToggle>();
        if (toggle != null && toggle.autoTurnOffWhenEquipped) toggle.ToggleItem(false);
        Debug.Log($"{name} is in an inventory slot.");
    }
}

public class ItemHealthPack : MonoBehaviour
{
    public Sound soundReject;
    public int healAmount = 25;

    public void ButtonToggle()
    {
        Debug.Log($"{name}: heals {healAmount}.");
    }
}

public class ItemDrone : MonoBehaviour
{
    public void ButtonToggle() => Debug.Log($"{name}: the drone takes off.");
}

public class ItemDroneBattery : MonoBehaviour
{
    public void ButtonToggle() => Debug.Log($"{name}: the drone charges the nearest battery.");
}

public class NotValuableObject : MonoBehaviour
{
    public bool hasHealth = true;
}

public class PropLight : MonoBehaviour { }

public class PhysAudio : ScriptableObject
{
    public Sound destroy;
    public Sound breakHeavy;
}

/// <summary>A game sound: one of its clips played at a place or on an object, at its volume.</summary>
[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public float Volume = 0.5f;
    public float Pitch = 1f;
    public float SpatialBlend = 1f;

    public static void CopySound(Sound from, Sound to)
    {
        to.Sounds = (AudioClip[])from.Sounds.Clone();
        to.Volume = from.Volume;
        to.Pitch = from.Pitch;
        to.SpatialBlend = from.SpatialBlend;
    }

    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
                            float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
        => Spawn(null, position, volumeMultiplier);

    public AudioSource Play(Transform follow, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
                            float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
        => Spawn(follow, follow.position, volumeMultiplier);

    private AudioSource Spawn(Transform follow, Vector3 position, float volumeMultiplier)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        AudioClip clip = Sounds[0];
        var go = new GameObject("Sound: " + (clip != null ? clip.name : "none"));
        go.transform.position = position;
        if (follow != null) go.transform.SetParent(follow, true);
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = Volume * volumeMultiplier;
        source.pitch = Pitch;
        source.spatialBlend = SpatialBlend;
        source.Play();
        UnityEngine.Object.Destroy(go, clip != null ? clip.length / Mathf.Max(0.01f, Mathf.Abs(Pitch)) : 0f);
        return source;
    }
}
