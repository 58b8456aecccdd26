// Stand-in for the game's grab beam, grabbable objects, valuables, guns, batteries and inventory.
// Each method does the plain thing its name says, only as far as the mod's jobs need.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

/// <summary>The local player's grab beam; held too long it overcharges.</summary>
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public bool grabbed;
    public float grabRange = 4f, maxDistanceFromPlayer = 2.5f;
    public float physGrabBeamOverChargeFloat;
    public PhysGrabObject grabbedPhysGrabObject;

    private void Update()
    {
        if (!grabbed) return;
        PlayerController pc = PlayerController.instance;
        if (pc == null || !pc.DebugDisableOvercharge) physGrabBeamOverChargeFloat += 0.1f * Time.deltaTime;
    }

    /// <summary>Grabs an object with the beam: the grab goes to everyone.</summary>
    public void Grab(PhysGrabObject obj)
    {
        PhotonView me = GetComponent<PhotonView>();
        if (GameManager.Multiplayer()) PhotonView.Get(obj).RPC("GrabPlayerAddRPC", RpcTarget.All, me.ViewID);
        else obj.GrabPlayerAddRPC(me.ViewID);
    }

    public void Release()
    {
        if (grabbedPhysGrabObject != null)
        {
            grabbedPhysGrabObject.playerGrabbing.Remove(this);
            grabbedPhysGrabObject.grabbed = grabbedPhysGrabObject.playerGrabbing.Count > 0;
        }
        grabbedPhysGrabObject = null;
        grabbed = false;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool grabbed;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    /// <summary>Adds the grabber (found by its view) to the ones holding this object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabPlayerAddRPC(int photonViewID)
    {
        PhotonView pv = PhotonView.Find(photonViewID);
        PhysGrabber g = pv != null ? pv.GetComponent<PhysGrabber>() : null;
        if (g == null) return;
        if (!playerGrabbing.Contains(g)) playerGrabbing.Add(g);
        grabbed = true;
        g.grabbed = true;
        g.grabbedPhysGrabObject = this;
    }
}

public class ValuableObject : MonoBehaviour
{
    public bool discovered, dollarValueSet;
    public float dollarValueOriginal, dollarValueCurrent;
}

public class ItemGun : MonoBehaviour
{
    public Transform gunMuzzle;
    public float gunRange = 50f, gunRandomSpread = 10f;
}

public class ItemBattery : MonoBehaviour
{
    public float batteryLife = 100f;

    /// <summary>Takes up to the amount of charge the battery has room for; returns what it took.</summary>
    public float ReceiveCharge(float amount)
    {
        float given = Mathf.Clamp(amount, 0f, 100f - batteryLife);
        batteryLife += given;
        return given;
    }
}

public class Inventory : MonoBehaviour
{
    public static Inventory instance;
    public List<InventorySpot> inventorySpots = new List<InventorySpot>();
    private void Awake() { instance = this; }
}

/// <summary>One slot of the inventory bar; its key uses it (equips or puts away its item).</summary>
public class InventorySpot : MonoBehaviour
{
    public int inventorySpotIndex;
    public TextMeshProUGUI noItem;
    public int timesUsed;

    private void Start()
    {
        List<InventorySpot> spots = Inventory.instance != null ? Inventory.instance.inventorySpots : null;
        if (spots == null) return;
        while (spots.Count <= inventorySpotIndex) spots.Add(null);
        spots[inventorySpotIndex] = this;
    }

    private void HandleInput() { timesUsed++; }
}

/// <summary>Lays the slots out in a row centred on slotCenterX, itemWidth apart (both measured when 0).</summary>
public class InventoryUI : MonoBehaviour
{
    public static InventoryUI instance;
    public float slotCenterX, itemWidth;
    private void Awake() { instance = this; }

    private void LayoutSetup()
    {
        InventorySpot[] spots = GetComponentsInChildren<InventorySpot>(true).OrderBy(s => s.inventorySpotIndex).ToArray();
        if (spots.Length == 0) return;
        if (itemWidth == 0f) itemWidth = spots.Length > 1 ? spots[1].transform.localPosition.x - spots[0].transform.localPosition.x : 60f;
        foreach (InventorySpot s in spots)
        {
            Vector3 p = s.transform.localPosition;
            p.x = slotCenterX + (s.inventorySpotIndex - (spots.Length - 1) / 2f) * itemWidth;
            s.transform.localPosition = p;
        }
    }
}

/// <summary>Writes the key bound to its input on its text each frame.</summary>
public class InputGlyphText : MonoBehaviour
{
    public string glyph;
    private void Update() { TMP_Text t = GetComponent<TMP_Text>(); if (t != null) t.text = glyph; }
}
