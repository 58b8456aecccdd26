/*
 * Moves the local player to the truck safety spawn, the nearest active extraction point or a
 * living teammate, in response to buttons on the settings page. Names rebuilds the parallel lists
 * _targets and _names whenever the teammate buttons ask for them, and the chosen index is looked
 * up in _targets. Every destination goes through Go, which checks that the local avatar exists, is
 * alive and is not tumbling. Go then switches the module on and sets the position on both the
 * rigidbody and the transform.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace LorraRo
{
    // Moves your character somewhere. Plain and simple: puts your avatar at the
    // spot, on your own side. Since your position is what YOUR game sends to
    // everyone else, this works in any lobby with no host mod.
    public class TeleportModule : YuModule
    {
        /// <summary>
        /// Go reads it to switch Enabled on; it is set in Setup.
        /// </summary>
        internal static TeleportModule I;

        public override string Id => "Teleport";
        public override string Title => "Teleport";
        public override bool HostOnly => false;
        protected override bool EnabledByDefault => false;
        public override string Description =>
            "Teleport yourself to the truck, the nearest extraction point or any teammate. Only moves you.";
        public override string Summary => "Teleport to the truck, extraction or a teammate.";
        public override string[] Details => new[]
        {
            "Truck: back to the truck's safe spot.",
            "Extraction: the nearest one that isn't finished yet.",
            "Players: pick a living teammate.",
            "Your position is sent by your own game, so this works in any lobby.",
            "Doesn't work while you're knocked over or dead. Items you hold may get dropped.",
        };

        protected override void Setup()
        {
            I = this;
        }

        public override void BuildSettings(YuSettings s)
        {
            // Index 0 goes to the truck, and any other index goes to the nearest extraction.
            s.Buttons(new[] { "Truck", "Nearest extraction" }, i => { if (i == 0) ToTruck(); else ToExtraction(); }, 170);
            s.Header("Teammates");
            // The bounds check matters because the list may hold only the "(nobody alive)"
            // placeholder while _targets is empty.
            s.DynamicButtons(Names, i => { if (i >= 0 && i < _targets.Count) ToPlayer(_targets[i]); }, i => false, 150, 40);
        }

        /// <summary>
        /// _names[i] is the label for _targets[i], except for the placeholder.
        /// </summary>
        static readonly List<PlayerAvatar> _targets = new List<PlayerAvatar>();
        static readonly List<string> _names = new List<string>();

        /// <summary>
        /// Skips null entries, the local avatar and dead players. If GameDirector.instance is null
        /// the loop throws, and the catch leaves the lists empty apart from the placeholder.
        /// </summary>
        static IList<string> Names()
        {
            _targets.Clear(); _names.Clear();
            try
            {
                var mine = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
                foreach (var p in GameDirector.instance.PlayerList)
                {
                    if (p == null || p == mine || G.Dead(p)) continue;
                    _targets.Add(p);
                    _names.Add(G.Name(p) ?? "Player");
                }
            }
            catch { }
            if (_names.Count == 0) _names.Add("(nobody alive)");
            return _names;
        }

        /// <summary>
        /// Reads the avatar's private tumbling flag by name.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerAvatar, bool> _tumbling = AccessTools.FieldRefAccess<PlayerAvatar, bool>("isTumbling");

        static void ToTruck()
        {
            var t = TruckSafetySpawnPoint.instance;
            if (t == null) { YuMenu.Toast("No truck here", 3); return; }
            Go(t.transform.position, "truck");
        }

        /// <summary>
        /// Picks the closest point by straight-line distance from the controller, skipping
        /// Complete, Closed and Idle states, and lands 1.5 m along the point's forward axis.
        /// </summary>
        static void ToExtraction()
        {
            var pc = PlayerController.instance;
            if (pc == null) { YuMenu.Toast("Not in a level", 3); return; }
            ExtractionPoint best = null; float bestD = float.MaxValue;
            foreach (var ep in UnityEngine.Object.FindObjectsByType<ExtractionPoint>(FindObjectsSortMode.None))
            {
                var state = G.State(ep);
                if (state == ExtractionPoint.State.Complete || state == ExtractionPoint.State.Closed || state == ExtractionPoint.State.Idle) continue;
                float d = Vector3.Distance(pc.transform.position, ep.transform.position);
                if (d < bestD) { bestD = d; best = ep; }
            }
            if (best == null) { YuMenu.Toast("No open extraction point", 3); return; }
            Go(best.transform.position + best.transform.forward * 1.5f, "extraction");
        }

        static void ToPlayer(PlayerAvatar p)
        {
            if (p == null || G.Dead(p)) { YuMenu.Toast("Can't reach them", 3); return; }
            // Lands 1.2 m behind the teammate, opposite their facing.
            Go(p.transform.position - p.transform.forward * 1.2f, G.Name(p) ?? "player");
        }

        static void Go(Vector3 pos, string what)
        {
            var pc = PlayerController.instance;
            var av = pc != null ? pc.playerAvatarScript : null;
            // Every teleport path re-checks the local controller and avatar here, even when the
            // caller already did.
            if (pc == null || av == null) { YuMenu.Toast("Not in a level", 3); return; }
            if (G.Dead(av)) { YuMenu.Toast("You're dead", 3); return; }
            if (_tumbling(av)) { YuMenu.Toast("Get up first", 3); return; }
            // Using any teleport button switches the module on.
            if (!I.Enabled.Value) I.Enabled.Value = true;
            // Lifted 0.3 m above the target point.
            pos += Vector3.up * 0.3f;
            // Velocity is cleared so momentum isn't carried to the new spot. Both the rigidbody
            // and the transform are set so they agree immediately.
            pc.rb.linearVelocity = Vector3.zero;
            pc.rb.position = pos;
            pc.transform.position = pos;
            YuMenu.Toast("Teleported to " + what, 3);
        }
    }
}
