// Stand-in for the game's grab beam, grabbable objects, valuables, guns and batteries.
// Each method does the plain thing its name says, only as far as the mod's jobs need.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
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
