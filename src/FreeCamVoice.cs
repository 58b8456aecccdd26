using System.Collections.Generic;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace LorraRo;

// Lets other players hear you from the free cam position instead of your body.
//
// While free camming, the local voice transform is moved to the camera and its
// position is sent to the others as custom event 187:
//     content[0] = speaker's photonView.ViewID
//     content[1] = true while the free cam is active, false when back in the body
//     content[2] = position
// Receivers move that speaker's voice transform there. Entries not refreshed
// for 1.5 seconds are dropped and the voice goes back to the body.
internal static class FreeCamVoice
{
    /// <summary>
    /// Every client running this must use the same code. Photon leaves codes below 200 to custom
    /// events.
    /// </summary>
    private const byte EventCode = 187;

    private static readonly AccessTools.FieldRef<PlayerAvatar, PlayerVoiceChat> _voice =
        AccessTools.FieldRefAccess<PlayerAvatar, PlayerVoiceChat>("voiceChat");

    /// <summary>
    /// Keyed by the speaker's ViewID. Holds the last received position and the unscaled time it
    /// arrived.
    /// </summary>
    private static readonly Dictionary<int, (Vector3 pos, float at)> _remote = new();
    private static bool _hooked;
    private static bool _wasSending;
    private static float _nextSend;

    // Subscribe once. The client lives across rooms, no unsubscribe needed.
    internal static void Hook()
    {
        // _hooked is only set after the subscription succeeds, so a failed attempt is tried again
        // on the next Apply.
        if (_hooked) return;
        try
        {
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            _hooked = true;
        }
        catch
        {
        }
    }

    private static void OnEvent(EventData e)
    {
        if (e.Code != EventCode) return;
        try
        {
            // A payload of another shape with the same code throws on these casts and is dropped
            // by the catch.
            object[] c = (object[])e.CustomData;
            var viewId = (int)c[0];
            bool on = (bool)c[1];
            if (on)
                _remote[viewId] = ((Vector3)c[2], Time.unscaledTime);
            else
                // "Off" marks the entry expired, so the next Apply drops it and puts the voice back at
                // the body.
                _remote[viewId] = (Vector3.zero, float.NegativeInfinity);
        }
        catch
        {
        }
    }

    private static void Send(bool on, Vector3 pos)
    {
        PlayerAvatar me = PlayerAvatar.instance;
        if (me == null || me.photonView == null || !PhotonNetwork.InRoom) return;
        try
        {
            // Position updates go unreliable because a lost one is replaced 0.1 s later. The final
            // "off" goes reliable so receivers don't hold the voice at the camera until it
            // expires.
            PhotonNetwork.RaiseEvent(EventCode,
                new object[] { me.photonView.ViewID, on, pos },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others },
                on ? SendOptions.SendUnreliable : SendOptions.SendReliable);
        }
        catch
        {
        }
    }

    internal static void Apply(bool active, Vector3 camPos)
    {
        Hook();
        // If any of these conditions is false, sending stops and the one-off reset below runs.
        bool send = active && FreeCamModule.VoiceAtCamera != null
                           && FreeCamModule.VoiceAtCamera.Value && !FreeCamModule.Body;
        PlayerAvatar me = PlayerAvatar.instance;

        if (send && me != null)
        {
            PlayerVoiceChat voice = _voice(me);
            if (voice != null) voice.transform.position = camPos;

            if (Time.unscaledTime >= _nextSend)
            {
                // At most 10 sends per second. The local voice still follows the camera every
                // frame.
                _nextSend = Time.unscaledTime + 0.1f;
                Send(true, camPos);
            }

            _wasSending = true;
        }
        else if (_wasSending)
        {
            _wasSending = false;
            // Tell the others we are a body again, then stop moving our own voice.
            Send(false, Vector3.zero);
            if (me != null)
            {
                PlayerVoiceChat voice = _voice(me);
                // A zero local position puts the voice back at its parent's origin.
                if (voice != null) voice.transform.localPosition = Vector3.zero;
            }
        }

        // Re-place every remote speaker that is free camming; drop stale ones.
        if (_remote.Count == 0) return;
        // Expired ids are collected first because removing from _remote inside the foreach would
        // break the enumeration.
        List<int> expire = null;
        foreach (KeyValuePair<int, (Vector3 pos, float at)> kv in _remote)
        {
            // 1.5 s is about 15 missed updates at the 0.1 s send rate.
            if (Time.unscaledTime - kv.Value.at > 1.5f)
            {
                (expire ??= new List<int>()).Add(kv.Key);
                continue;
            }

            PhotonView pv = PhotonView.Find(kv.Key);
            PlayerAvatar spk = pv != null ? pv.GetComponent<PlayerAvatar>() : null;
            // If the view or avatar can't be found, the entry is kept until it expires.
            if (spk == null) continue;
            PlayerVoiceChat voice = _voice(spk);
            if (voice != null) voice.transform.position = kv.Value.pos;
        }

        if (expire == null) return;
        foreach (int view in expire)
        {
            _remote.Remove(view);
            PhotonView pv = PhotonView.Find(view);
            PlayerAvatar spk = pv != null ? pv.GetComponent<PlayerAvatar>() : null;
            if (spk == null) continue;
            PlayerVoiceChat voice = _voice(spk);
            if (voice != null) voice.transform.localPosition = Vector3.zero;
        }
    }
}
