/*
 * Draws a bottom-right HUD list of dead players plus fading notices for players who left the room.
 * Tick drives the whole cycle. Outside gameplay it hides the label and clears the roster snapshot.
 * Otherwise it creates the label on first use and, at most every 0.25 seconds, runs CheckRoster
 * and CheckDead. It then drops expired notices and renders on every call. CheckRoster spots
 * leavers by comparing the current Photon player list with the previous snapshot in RoomPlayers.
 * CheckDead counts only avatars whose owner is still in the room. Its Dead, _alive and _total
 * values feed both Render and Status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace LorraRo;

// Bottom-right list of who's dead, plus "left the lobby" notices for leavers.
// Leavers are NOT counted as dead.
public class DeadPlayersModule : YuModule
{
    internal static DeadPlayersModule I;
    internal static ConfigEntry<bool> LeaveNotices;
    internal static ConfigEntry<float> TextSize;

    /// <summary>
    /// Stays null until EnsureLabel creates it under the HUD canvas during gameplay.
    /// </summary>
    private static TextMeshProUGUI _label;
    /// <summary>
    /// Unscaled time when the next roster and death check is due, so pausing or a changed time
    /// scale does not stall the check.
    /// </summary>
    private static float _tickAt;
    private static readonly Dictionary<int, string> RoomPlayers = new();   // actor -> name
    /// <summary>
    /// Each entry pairs a player name with the unscaled time the notice was added. Tick removes it
    /// after NoticeTime seconds.
    /// </summary>
    private static readonly List<KeyValuePair<string, float>> Notices = new();
    private static readonly List<string> Dead = new();
    private static int _alive, _total;
    private const float NoticeTime = 7f;

    public override string Id => "DeadPlayers";
    public override string Title => "Dead Players List";
    public override bool HostOnly => false;
    protected override bool EnabledByDefault => false;
    public override string Description => "Bottom-right list of who is dead. Players who leave aren't counted as dead: you get a \"left the lobby\" notice instead.";
    public override string Summary => "See who is dead.";
    public override string[] Details => new[]
    {
        "Bottom-right list of dead teammates with \"Dead: X/Y\".",
        "Players who LEAVE aren't counted as dead - you get a \"[name] left the lobby\" notice instead.",
        "Replaces the ListDeadPlayers mod if you have it."
    };

    protected override void Setup()
    {
        I = this;
        LeaveNotices = Config.Bind(Id, "LeaveNotices", true, "Show \"<name> left the lobby\" when someone leaves.");
        TextSize = Config.Bind(Id, "TextSize", 22f, new ConfigDescription("Text size.", new AcceptableValueRange<float>(14f, 36f)));
    }

    protected override void OnToggled(bool on)
    {
        if (on)
        {
            ConflictGuard.Run();
        }
        else if (_label != null) _label.gameObject.SetActive(false);
    }

    /// <summary>
    /// Shown only while enabled and while at least one avatar still in the room was counted.
    /// </summary>
    public override string Status => Enabled.Value && _total > 0
        ? string.Format("Alive: {0}/{1}", _alive, _total) : null;

    public override void BuildSettings(YuSettings s)
    {
        s.Toggle("\"Left the lobby\" notices", LeaveNotices);
        s.Slider("Text size", () => TextSize.Value, v => TextSize.Value = v, 14f, 36f, 1f, v => Mathf.RoundToInt(v).ToString());
        // The test entry goes into the same list as real notices, so it renders and fades like
        // one.
        s.Button("Test notice", () => Notices.Add(new KeyValuePair<string, float>("Test player", Time.unscaledTime)), 160f);
    }

    internal static void Tick()
    {
        if (I == null || !I.Enabled.Value) return;
        bool gameplay = GameDirector.instance != null && HUDCanvas.instance != null && !SafeMenuLevel();
        if (!gameplay)
        {
            if (_label != null) _label.gameObject.SetActive(false);
            // Clearing the snapshot here means the first check after returning to gameplay has
            // nothing to compare against. Players who left in the meantime get no notice.
            RoomPlayers.Clear();
            return;
        }
        if (!EnsureLabel()) return;
        // Roster and death checks are throttled to four per second, while rendering still happens
        // every call so notice fades stay smooth.
        if (Time.unscaledTime >= _tickAt)
        {
            _tickAt = Time.unscaledTime + 0.25f;
            CheckRoster();
            CheckDead();
        }
        // drop old notices
        Notices.RemoveAll(n => Time.unscaledTime - n.Value > NoticeTime);
        Render();
    }

    private static bool SafeMenuLevel()
    {
        // Any exception counts as being in a menu, which hides the label.
        try { return SemiFunc.MenuLevel(); } catch { return true; }
    }

    private static void CheckRoster()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
        {
            RoomPlayers.Clear();
            return;
        }
        var now = new Dictionary<int, string>();
        foreach (var p in PhotonNetwork.PlayerList)
            now[p.ActorNumber] = string.IsNullOrEmpty(p.NickName) ? "Player " + p.ActorNumber : p.NickName;
        // A fresh snapshot with no previous entries produces no notices. With notices turned off,
        // the snapshot is still refreshed below.
        if (RoomPlayers.Count > 0 && LeaveNotices.Value)
        {
            foreach (var kv in RoomPlayers)
                if (!now.ContainsKey(kv.Key))
                {
                    Notices.Add(new KeyValuePair<string, float>(kv.Value, Time.unscaledTime));
                    Plugin.Log.LogInfo(kv.Value + " left the lobby.");
                }
        }
        RoomPlayers.Clear();
        foreach (var kv in now) RoomPlayers[kv.Key] = kv.Value;
    }

    private static bool StillInRoom(PlayerAvatar p)
    {
        // Outside a Photon room, every avatar counts as present.
        if (!PhotonNetwork.InRoom) return true;
        var owner = p.photonView != null ? p.photonView.Owner : null;
        // Avatars with no photon view, no owner, or an owner gone from the room are skipped by
        // CheckDead.
        return owner != null && PhotonNetwork.CurrentRoom.Players.ContainsKey(owner.ActorNumber);
    }

    private static void CheckDead()
    {
        Dead.Clear();
        _alive = 0;
        _total = 0;
        // leavers don't count as dead: only count players still in the room
        foreach (var p in GameDirector.instance.PlayerList.ToList())
        {
            if (p == null || !StillInRoom(p)) continue;
            _total++;
            if (G.Dead(p))
            {
                var n = G.Name(p);
                // Blank names are shown as "?".
                string s = string.IsNullOrWhiteSpace(n) ? "?" : n.Trim();
                Dead.Add(s);
            }
            else _alive++;
        }
    }

    private static void Render()
    {
        var sb = new StringBuilder();
        // leave notices first, fading out at the end of NoticeTime
        foreach (var n in Notices)
        {
            float age = Time.unscaledTime - n.Value;
            // Alpha fades over the last 1.5 s. At age 6.25 the value is 0.75/1.5 = 0.5, giving
            // 127, or "7F". At any age up to 5.5 it clamps to "FF". The two hex digits extend the
            // color to #RRGGBBAA.
            string a = ((int)(Mathf.Clamp01((NoticeTime - age) / 1.5f) * 255f)).ToString("X2");
            sb.Append("<color=#ffb347" + a + "><size=85%>" + Escape(n.Key) + " left the lobby</size></color>\n");
        }
        if (Dead.Count > 0)
        {
            // For example, 2 dead out of 5 counted players renders "Dead: 2/5".
            sb.Append(string.Format("<color=#ff4040>Dead: {0}/{1}</color>\n", Dead.Count, _total));
            foreach (var d in Dead) sb.Append("<color=#ff8080>" + Escape(d) + "</color>\n");
        }
        // Trimming the final newline leaves an empty string when there is nothing to show, and
        // then the label is hidden.
        string text = sb.ToString().TrimEnd('\n');
        _label.gameObject.SetActive(text.Length > 0);
        _label.fontSize = TextSize.Value;
        if (_label.text != text) _label.text = text;
    }

    /// <summary>
    /// Names are wrapped in noparse so any tags in them show as text. Removing "&lt;/noparse&gt;"
    /// stops a name from closing the block early.
    /// </summary>
    private static string Escape(string s) => "<noparse>" + s.Replace("</noparse>", "") + "</noparse>";

    private static bool EnsureLabel()
    {
        if (_label != null) return true;
        var canvas = HUDCanvas.instance;
        if (canvas == null) return false;
        var go = new GameObject("LorraRo.DeadPlayers", typeof(RectTransform));
        go.transform.SetParent(canvas.transform, false);
        _label = go.AddComponent<TextMeshProUGUI>();
        // Reuses the first non-null font found on existing HUD texts, including inactive ones.
        // Otherwise the TextMeshPro default stays.
        var font = canvas.GetComponentsInChildren<TextMeshProUGUI>(true).Select(t => t.font).FirstOrDefault(f => f != null);
        if (font != null) _label.font = font;
        _label.richText = true;
        _label.enableWordWrapping = false;
        _label.alignment = TextAlignmentOptions.BottomRight;
        _label.raycastTarget = false;
        var rt = (RectTransform)go.transform;
        // Anchored and pivoted at the canvas's bottom-right corner, inset 14 units on each axis,
        // in a 420 by 500 box.
        rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
        rt.pivot = new Vector2(1f, 0f);
        rt.anchoredPosition = new Vector2(-14f, 14f);
        rt.sizeDelta = new Vector2(420f, 500f);
        return true;
    }
}
