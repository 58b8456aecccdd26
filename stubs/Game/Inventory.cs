// Stand-in for the game's inventory bar (slots, their layout and key labels). Each method does the plain
// thing its name says, only as far as the mod's jobs need.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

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
