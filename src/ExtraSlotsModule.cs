/*
 * Gives the local player 4–6 inventory slots instead of 3 by copying the game's third slot UI.
 * Tick calls Extend once per InventoryUI instance: it pads the Inventory's spot list with null
 * entries, clones the third InventorySpot for each missing index, relabels the clones with the
 * configured keys and reruns the UI layout. On later frames, Tick polls those keys and invokes the
 * private HandleInput on the matching cloned spot. Everything stays off when another loaded
 * plugin's name contains "extraslot".
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace LorraRo
{
    /// <summary>
    /// More slots — 5 instead of 3 (up to 6).
    /// Client-side.
    /// </summary>
    public class ExtraSlotsModule : YuModule
    {
        internal static ExtraSlotsModule I;
        internal ConfigEntry<int> Slots;
        /// <summary>
        /// Keys for indices 3, 4 and 5. A key for a slot that was not created does nothing.
        /// </summary>
        internal ConfigEntry<KeyCode> Key4, Key5, Key6;

        static readonly AccessTools.FieldRef<Inventory, List<InventorySpot>> _spots =
            AccessTools.FieldRefAccess<Inventory, List<InventorySpot>>("inventorySpots");
        static readonly MethodInfo _handleInput = AccessTools.Method(typeof(InventorySpot), "HandleInput");
        static readonly MethodInfo _layoutSetup = AccessTools.Method(typeof(InventoryUI), "LayoutSetup");
        static readonly FieldInfo _slotCenterX = AccessTools.Field(typeof(InventoryUI), "slotCenterX");
        static readonly FieldInfo _itemWidth = AccessTools.Field(typeof(InventoryUI), "itemWidth");

        /// <summary>
        /// The UI instance already extended; a new level's InventoryUI differs, so Extend runs
        /// again with the current Slots value.
        /// </summary>
        static InventoryUI _doneFor;
        /// <summary>
        /// Filled in creation order; Tick pairs _extra[0] with Key4, _extra[1] with Key5, and so
        /// on.
        /// </summary>
        static readonly List<InventorySpot> _extra = new List<InventorySpot>();   // our new spots (to read their input)
        /// <summary>
        /// Cache for OtherSlotsMod: -1 not checked yet, 0 none found, 1 found.
        /// </summary>
        static int _otherMod = -1;
        
        public override string Id => "ExtraSlots";
        public override string Title => "Extra Slots";
        public override bool HostOnly => false;
        protected override bool EnabledByDefault => false;

        public override string Description => "More inventory slots: 5 instead of 3 (or up to 6). Keys 4, 5, 6.";
        public override string Summary => "5 inventory slots instead of 3.";
        public override string[] Details => new[]
        {
            "Adds slots next to your normal 3, keys 4 / 5 / 6 (change them in settings).",
            "The host decides if an item may go into a slot: in your own lobby (or a host with LorraRo + Extra Slots) all slots work.",
            "With a host without it, only the normal 3 slots accept items.",
            "Turn off other 'more slots' mods (like ExtraSlots by ModCrafter) so they don't fight."
        };

        protected override void Setup()
        {
            I = this;
            Slots = Config.Bind(Id, "Slots", 5, new ConfigDescription("Total inventory slots.", new AcceptableValueRange<int>(4, 6)));
            Key4 = Config.Bind(Id, "Slot4Key", KeyCode.Alpha4, "Key for slot 4.");
            Key5 = Config.Bind(Id, "Slot5Key", KeyCode.Alpha5, "Key for slot 5.");
            Key6 = Config.Bind(Id, "Slot6Key", KeyCode.Alpha6, "Key for slot 6.");
        }

        public override void BuildSettings(YuSettings s)
        {
            s.Slider("Slots", () => Slots.Value, v => Slots.Value = Mathf.RoundToInt(v), 4f, 6f, 1f, v => Mathf.RoundToInt(v).ToString());
            s.Note(() => "New slot count applies from the next level.", 16f);
        }

        public override string Status
        {
            get
            {
                var inv = Inventory.instance;
                // The count includes the null entries added to the inventory list, not just filled
                // slots.
                return inv == null ? null : "Slots: " + _spots(inv).Count + (SemiFunc.IsMasterClientOrSingleplayer() ? "" : "  (slots 4+ need the host to run Extra Slots too)");
            }
        }

        internal static bool OtherSlotsMod()
        {
            if (_otherMod < 0)
            {
                _otherMod = 0;
                foreach (var kv in BepInEx.Bootstrap.Chainloader.PluginInfos)
                {
                    string nm = kv.Value.Metadata.Name ?? "";
                    // Names are compared without spaces and in lower case, so "Extra Slots"
                    // matches. This plugin's own GUID is skipped.
                    if (kv.Value.Metadata.GUID != "yu.lorraro" && nm.Replace(" ", "").ToLower().Contains("extraslot"))
                    {
                        _otherMod = 1;
                        Plugin.Log.LogWarning("Extra Slots: another slots mod (" + nm + ") is installed - LorraRo slots are off. Remove that mod to use these.");
                    }
                }
            }
            return _otherMod == 1;
        }

        internal static void Tick(bool menuOpen)
        {
            if (I == null || !I.Enabled.Value) return;
            var ui = InventoryUI.instance;
            var inv = Inventory.instance;
            if (ui == null || inv == null) return;
            if (OtherSlotsMod()) return;
            // Exceptions from these checks are swallowed and the tick continues.
            try { if (SemiFunc.RunIsArena() || SemiFunc.MenuLevel()) return; } catch { }   // no inventory in the menu

            // Extend still runs while a menu is open; only key polling is skipped.
            if (_doneFor != ui) Extend(ui, inv);

            if (menuOpen) return;
            bool typing = false;
            // If the check throws, typing stays false and the keys are polled.
            try { typing = !SemiFunc.NoTextInputsActive(); } catch { }
            if (typing) return;
            var keys = new[] { I.Key4.Value, I.Key5.Value, I.Key6.Value };
            for (int i = 0; i < _extra.Count && i < keys.Length; i++)
                if (_extra[i] != null && YuMenu.KeyPressed(keys[i]))
                    _handleInput.Invoke(_extra[i], null);
        }

        static void Extend(InventoryUI ui, Inventory inv)
        {
            // Set before any early return, so a failed attempt is not retried for the same UI
            // instance.
            _doneFor = ui;
            _extra.Clear();

            int want = Mathf.Clamp(I.Slots.Value, 4, 6);
            var spots = _spots(inv);
            var all = ui.GetComponentsInChildren<InventorySpot>(true);
            InventorySpot second = null, third = null;
            foreach (var spot in all)
            {
                if (spot.inventorySpotIndex == 1) second = spot;
                if (spot.inventorySpotIndex == 2) third = spot;
            }
            // Without a third spot there is nothing to copy, and the inventory list is left
            // unpadded.
            if (third == null) return;                               // UI not built (menu)
            // Example: slots at x=-60 and x=0 give a spacing of 60; 60 is also the fallback when
            // slot 2 is missing.
            float spacing = second != null ? third.transform.localPosition.x - second.transform.localPosition.x : 60f;

            int have = 0;
            // The highest existing index plus one, so only missing slots are created.
            foreach (var spot in all) have = Mathf.Max(have, spot.inventorySpotIndex + 1);

            while (spots.Count < want) spots.Add(null);

            for (int i = have; i < want; i++)
            {
                var go = UnityEngine.Object.Instantiate(third.gameObject, third.transform.parent);
                go.name = "Inventory Spot " + (i + 1) + " (LorraRo)";
                // Offset from the third slot: index 3 sits one spacing to the right, index 4 two.
                go.transform.localPosition = third.transform.localPosition + new Vector3(spacing * (i - 2), 0f, 0f);

                var spot = go.GetComponent<InventorySpot>();
                spot.inventorySpotIndex = i;

                // "press 3" label -> our key
                foreach (var glyph in go.GetComponentsInChildren<InputGlyphText>(true))
                {
                    var txt = glyph.GetComponent<TMP_Text>();
                    if (txt == null || txt == spot.noItem) continue;
                    // The glyph component is turned off so the fixed key label written next is not
                    // replaced; the spot's noItem text is skipped.
                    glyph.enabled = false;
                    txt.text = KeyLabel(i == 3 ? I.Key4.Value : i == 4 ? I.Key5.Value : I.Key6.Value);
                }

                _extra.Add(spot);
            }

            // re-lay out the spots
            try
            {
                // Both fields are zeroed before LayoutSetup runs again over the longer spot set. A
                // failure is only logged at debug level and the slots stay.
                _slotCenterX.SetValue(ui, 0f); _itemWidth.SetValue(ui, 0f);
                _layoutSetup.Invoke(ui, null);
            }
            catch (Exception e) { Plugin.Log.LogDebug("ExtraSlots layout: " + e.Message); }

            Plugin.Log.LogInfo($"Extra Slots: {spots.Count} inventory slots");
        }

        static string KeyLabel(KeyCode k)
        {
            string s = k.ToString();
            // "Alpha4" becomes "4"; other keys keep their enum name, e.g. "F1".
            return s.StartsWith("Alpha") ? s.Substring(5) : s;
        }
    }
}
