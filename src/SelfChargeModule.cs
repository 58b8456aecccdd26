/*
 * When the key is held while the local grab beam holds an object with an ItemBattery, Tick spends
 * the player's HP to add charge, one 2.5-point step at most every 0.15 seconds. On the master
 * client or in singleplayer it charges the battery directly. Otherwise it raises a Photon event to
 * the master client, where OnEvent checks the request before charging: the code, the enabled
 * flags, a clamp on the amount, a per-sender rate limit and that the sender is really grabbing the
 * item. The master client advertises support through a room custom property that HostSupports
 * reads, and Tick must run every frame because it also subscribes OnEvent lazily and keeps that
 * property current. HP cost builds up as fractional debt and is applied only in whole points.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LorraRo
{
    /// <summary>Hold a key with a battery item and turn your own HP into battery charge. Works instantly in your lobby, and on other hosts when they run LorraRo too (detected).</summary>
    public class SelfChargeModule : YuModule
    {
        /// <summary>
        /// Singleton set in Setup; Tick and OnEvent do nothing until it exists.
        /// </summary>
        internal static SelfChargeModule I;
        internal ConfigEntry<KeyCode> Key;
        /// <summary>
        /// At the default 5, one 2.5-point step costs 5 * 2.5 / 10 = 1.25 HP; the config range
        /// keeps it between 1 and 25.
        /// </summary>
        internal ConfigEntry<float> HpPer10;
        internal ConfigEntry<bool> AllowOthers; // as host: let LorraRo players charge their items

        /// <summary>
        /// Harmony field refs for private fields: the object the local grab beam holds, a
        /// PlayerHealth's current HP, and an avatar's PlayerHealth.
        /// </summary>
        static readonly AccessTools.FieldRef<PhysGrabber, PhysGrabObject> _grabbed =
            AccessTools.FieldRefAccess<PhysGrabber, PhysGrabObject>("grabbedPhysGrabObject");
        static readonly AccessTools.FieldRef<PlayerHealth, int> _health =
            AccessTools.FieldRefAccess<PlayerHealth, int>("health");
        static readonly AccessTools.FieldRef<PlayerAvatar, PlayerHealth> _ph =
            AccessTools.FieldRefAccess<PlayerAvatar, PlayerHealth>("playerHealth");

        /// <summary>
        /// Tick sends with this event code and OnEvent filters on it, so both sides must agree on
        /// the value.
        /// </summary>
        const byte EventCode = 188;
        /// <summary>
        /// Room property key that only the master client writes as true or false, and that clients
        /// read in HostSupports.
        /// </summary>
        const string RoomFlag = "yu.selfcharge";
        /// <summary>
        /// Step is the charge requested per tick, and also the toast duration and minimum gap
        /// between toasts in Msg.
        /// </summary>
        const float Step = 2.5f;
        const float StepTime = 0.15f;
        /// <summary>
        /// _next is the earliest unscaled time for the next charge tick, _hpDebt is fractional HP
        /// owed but not yet taken, and _lastMsg is when the last toast was shown.
        /// </summary>
        static float _next, _hpDebt, _lastMsg;
        static bool _hooked;
        /// <summary>
        /// Used on the master client: the last accepted request time for each sender actor number,
        /// only added to or overwritten.
        /// </summary>
        static readonly Dictionary<int, float> _rate = new Dictionary<int, float>();

        public override string Id { get { return "SelfCharge"; } }
        public override string Title { get { return "Self Charge"; } }
        public override bool HostOnly { get { return false; } }
        protected override bool EnabledByDefault { get { return false; } }
        public override string Description
        {
            get
            {
                return "Out of truck energy? Hold a battery item (gun, drone, tool), hold the key and " +
                       "turn your own HP into charge.";
            }
        }
        public override string Summary { get { return "Charge a held weapon with your own HP."; } }

        public override string[] Details
        {
            get
            {
                return new[]
                {
                    "Hold the item with your grab beam, then hold B (change in settings). You never go below 10 HP.",
                    "Batteries live on the HOST's game. Works in your lobby, or when the host also runs LorraRo with Self Charge on (it checks you really hold the item).",
                    "No such host? Game tricks that work anywhere: break a desert Energy Crystal valuable right next to the item (it bursts into a charging cloud), or use a Battery Orb / Recharge Drone."
                };
            }
        }

        protected override void Setup()
        {
            I = this;
            Key = Config.Bind(Id, "Key", KeyCode.B, "Hold to charge the item you hold with your HP.");
            HpPer10 = Config.Bind(Id, "HpPer10Percent", 5f, new ConfigDescription(
                "HP it costs to add 10% battery.", new AcceptableValueRange<float>(1f, 25f)));
            AllowOthers = Config.Bind(Id, "AllowOthers", true,
                "As host: let players who also have LorraRo charge their items with their HP.");
        }

        public override void BuildSettings(YuSettings s)
        {
            s.Slider("HP per 10% charge", () => HpPer10.Value, v => HpPer10.Value = v, 1f, 25f, 1f,
                v => v.ToString("0") + " HP");
            s.Toggle("Let other players charge too (host)", AllowOthers);
            s.Note(() => "Key: " + Key.Value + " (change in yu.lorraro.cfg)", 14f);
        }

        public override string Status
        {
            get
            {
                // Null hides the status when nothing with a battery is held; otherwise shows the
                // rounded percent.
                var b = Held();
                return b == null ? null : "Battery: " + Mathf.RoundToInt(b.batteryLife) + "%";
            }
        }

        static void Hook()
        {
            // If subscribing throws, _hooked stays false and the next Tick tries again.
            if (_hooked) return;
            try
            {
                PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
                _hooked = true;
            }
            catch { }
        }

        static ItemBattery Held()
        {
            var pg = PhysGrabber.instance;
            // Null when there is no grabber, nothing is grabbed, or the grabbed object has no
            // ItemBattery.
            var obj = pg != null ? _grabbed(pg) : null;
            return obj != null ? obj.GetComponent<ItemBattery>() : null;
        }

        static bool HostSupports()
        {
            // The master client or singleplayer can always charge locally; otherwise a missing
            // room, a missing flag or a non-bool value (the cast throws) all give false.
            if (SemiFunc.IsMasterClientOrSingleplayer()) return true;
            try
            {
                var p = PhotonNetwork.CurrentRoom?.CustomProperties;
                return p != null && p.ContainsKey(RoomFlag) && (bool)p[RoomFlag];
            }
            catch { return false; }
        }

        static void Msg(string m)
        {
            // Calls within 2.5 s of the last toast are dropped, so holding the key shows one toast
            // at a time.
            if (Time.unscaledTime - _lastMsg < Step) return; // avoid spam while held
            _lastMsg = Time.unscaledTime;
            YuMenu.Toast(m, Step);
        }

        internal static void Tick(bool menuOpen)
        {
            if (I == null) return;
            Hook();
            // host publishes whether they run this, so players can decide
            try
            {
                // The property is written only when it differs from the wanted value, so no update
                // is sent every frame.
                if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient)
                {
                    bool shouldPublish = I.Enabled.Value && I.AllowOthers.Value;
                    var p = PhotonNetwork.CurrentRoom.CustomProperties;
                    bool cur = p.ContainsKey(RoomFlag) && (bool)p[RoomFlag];
                    if (cur != shouldPublish)
                        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { RoomFlag, shouldPublish } });
                }
            }
            catch { }

            // Releasing the key, opening the menu or disabling the module drops leftover
            // fractional debt from the previous hold.
            if (!I.Enabled.Value || menuOpen || !Input.GetKey(I.Key.Value))
            {
                _hpDebt = 0f;
                return;
            }
            // only while actually playing (not while typing in chat)
            bool typing = false;
            try
            {
                typing = !SemiFunc.NoTextInputsActive();
            }
            catch { }
            // With StepTime 0.15, this allows about 6.7 steps per second.
            if (typing || Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + StepTime;

            var battery = Held();
            if (battery == null)
            {
                Msg("Hold a battery item first (gun, drone...)");
                return;
            }
            // 99.9 and above counts as full, so a rounding remainder is not charged for.
            if (battery.batteryLife >= 99.9f)
            {
                Msg("Battery is full");
                return;
            }
            var avatar = PlayerAvatar.instance;
            var hp = avatar != null ? _ph(avatar) : null;
            if (hp == null) return;
            // The check uses the projected cost: at the default 5 the step is 1.25 HP, so with 11
            // HP and no debt, 11 - 1.25 = 9.75 is below 10 and the step is blocked.
            float costStep = I.HpPer10.Value * Step / 10f;
            if (_health(hp) - (_hpDebt + costStep) < 10f)
            {
                Msg("Not enough HP (min 10)");
                return;
            }
            if (!HostSupports())
            {
                Msg("The host's game controls batteries and doesn't run LorraRo Self Charge - can't charge here.");
                return;
            }
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                // The cost is recomputed from what the battery accepted; for example, 1 point
                // accepted near full costs 0.5 HP at the default 5.
                float given = battery.ReceiveCharge(Step);
                if (given <= 0f) return;
                costStep = I.HpPer10.Value * given / 10f;
            }
            else
            {
                // Clients send the item's view ID and Step to the master client only; here the
                // cost stays at the full-step value computed above.
                var pv = battery.GetComponent<PhotonView>();
                if (pv == null) return;
                PhotonNetwork.RaiseEvent(EventCode, new object[] { pv.ViewID, Step },
                    new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                    SendOptions.SendReliable);
            }
            // Whole points are taken and the fraction is kept: at 1.25 per step, four steps take
            // 1, 1, 1 and 2 HP, which is 5 HP for 10 percent.
            _hpDebt += costStep;
            int whole = Mathf.FloorToInt(_hpDebt);
            if (whole > 0)
            {
                _hpDebt -= whole;
                try
                {
                    hp.Hurt(whole, false, -1, false);
                }
                catch { }
            }
            Msg("Charging...");
        }

        // host receives charge requests from LorraRo players
        static void OnEvent(EventData e)
        {
            // This handler receives every room event, so any other code is ignored.
            if (e.Code != EventCode) return;
            try
            {
                if (I == null || !I.Enabled.Value || !I.AllowOthers.Value || !PhotonNetwork.IsMasterClient) return;
                // A malformed payload makes these casts throw, and the catch drops the request.
                var data = (object[])e.CustomData;
                int viewId = (int)data[0];
                float amount = Mathf.Clamp((float)data[1], 0f, Step); // clamp: a modified sender can't push more
                // rate limit per sender and require the item to really be grabbed by that player (no action at distance)
                if (_rate.TryGetValue(e.Sender, out float last) && Time.unscaledTime - last < StepTime * 0.7f) return;
                // The limit is StepTime * 0.7 = 0.105 s, below the sender's 0.15 s pace, so
                // normally paced requests pass. The time is stored before the view checks, so
                // rejected requests also count toward the limit.
                _rate[e.Sender] = Time.unscaledTime;
                var pv = PhotonView.Find(viewId);
                if (pv == null) return;
                var battery = pv.GetComponent<ItemBattery>();
                var obj = pv.GetComponent<PhysGrabObject>();
                if (battery == null || obj == null) return;
                bool ok = false;
                // The request is accepted only if one of the avatars grabbing this object is owned
                // by the sending actor.
                foreach (var g in obj.playerGrabbing)
                {
                    if (g == null || g.playerAvatar == null || g.playerAvatar.photonView == null) continue;
                    if (g.playerAvatar.photonView.OwnerActorNr == e.Sender) { ok = true; break; }
                }
                if (!ok) return;
                // The amount accepted is not sent back to the requester.
                battery.ReceiveCharge(amount);
            }
            catch { }
        }
    }
}
