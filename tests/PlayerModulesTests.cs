/*
 * Tests the modules that act on the local player. Each test builds a fresh level scene, sets the
 * module's config entries, turns it on through its card's box or its Enabled entry, and then
 * advances frames or simulated time. It then checks the game components the module changes.
 * Switching a module off is checked to put the game's values back. Each test resets the entries it
 * changed so they do not carry into later tests. The SelfCharge tests also cover the network side:
 * a room property through which the host advertises support, and event 188, which carries a
 * battery's view ID and a charge amount.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace LorraRo.Tests;

/// <summary>The modules for the local player, each ticked on in a level as a user would.</summary>
public class PlayerModulesTests
{
    /// <summary>Opens the module's card and clicks its on/off box.</summary>
    private static Image Switch(YuModule m)
    {
        // The same call turns the module on or off depending on its state. It returns the card so
        // tests can read the card's status lines.
        Image card = Ui.OpenCard(m);
        Ui.Click(card.transform.Find("Head/Check"));
        return card;
    }

    /// <summary>
    /// This returns null when there is no toast object or it is inactive, so a toast that has faded
    /// out reads as no toast.
    /// </summary>
    private static string Toast()
    {
        Transform t = Ui.Canvas.Find("LorraRo.Toast");
        return t != null && t.gameObject.activeSelf ? t.GetComponentInChildren<TextMeshProUGUI>().GetParsedText() : null;
    }

    /// <summary>
    /// The vectors are compared within a thousandth, and both are printed if the check fails.
    /// </summary>
    private static void Near(Vector3 want, Vector3 got) => Assert.True(Vector3.Distance(want, got) < 1e-3f, want + " != " + got);

    /// <summary>A grabbable item with a battery, as the game's guns and drones are.</summary>
    private static ItemBattery Battery(float life)
    {
        // A PhotonView with a freshly allocated ID is added, and the charge events later name the
        // battery by that ViewID.
        var go = new GameObject("Gun", typeof(PhysGrabObject), typeof(ItemBattery));
        go.AddComponent<PhotonView>().ViewID = PhotonNetwork.AllocateViewID();
        ItemBattery b = go.GetComponent<ItemBattery>();
        b.batteryLife = life;
        return b;
    }

    [Fact]
    public void MovementTweaksScaleTheLocalPlayerFromItsOriginals()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<MovementModule>();
        PlayerController pc = s.Controller;
        // A second player gets its own controller, which shows that only the local player is
        // scaled.
        PlayerController other = s.AddPlayer("Other", Vector3.one).gameObject.AddComponent<PlayerController>();
        m.Walk.Value = 2f; m.Sprint.Value = 1.5f; m.Crouch.Value = 2f; m.Jump.Value = 1.5f; m.Gravity.Value = 0.5f;
        Switch(m);
        Ui.Close();
        World.Frames(5);
        // The local values are the originals times their factors: walk 2×2=4, sprint 5×1.5=7.5,
        // gravity 30×0.5=15 and jump 17×1.5=25.5. The other player keeps 2, 5, 30 and 17.
        Assert.Equal(new[] { 4f, 7.5f, 15f, 25.5f }, new[] { pc.MoveSpeed, pc.SprintSpeed, pc.CustomGravity, pc.JumpForce });
        Assert.Equal(new[] { 2f, 5f, 30f, 17f }, new[] { other.MoveSpeed, other.SprintSpeed, other.CustomGravity, other.JumpForce });

        pc.JumpForce = 20f; // an upgrade changes it: the new base
        World.Frames(3);
        // 20 is taken as the new base, so a few frames later the jump reads 20×1.5=30.
        Assert.Equal(30f, pc.JumpForce, 3);
        // While the game's override from OverrideSpeed(0.5f, 0.3f) is in force, the speed reads 1.
        // By 0.4 seconds later the scaled 4 is back.
        pc.OverrideSpeed(0.5f, 0.3f);
        World.Frames(2);
        Assert.Equal(1f, pc.MoveSpeed, 3);
        Engine.Run(0.4f);
        Assert.Equal(4f, pc.MoveSpeed, 3);

        // "Reset to normal" sets every factor to 1 and leaves the module on. The jump returns to
        // the upgraded base of 20, not to 17.
        Ui.Click(Ui.Button(Ui.OpenCard(m), "Reset to normal"));
        Assert.True(new[] { m.Walk, m.Sprint, m.Crouch, m.Jump, m.Gravity }.All(e => e.Value == 1f));
        Assert.Equal(20f, pc.JumpForce, 3);
        // Still on: what it scaled goes back to the originals.
        Assert.Equal(new[] { 2f, 5f, 1f, 30f }, new[] { pc.MoveSpeed, pc.SprintSpeed, pc.CrouchSpeed, pc.CustomGravity });
        Assert.True(m.Enabled.Value);
        // The factors are raised again before switching off, to show that switching off restores
        // walk 2 and the upgraded jump 20 rather than keeping the scaled values.
        m.Walk.Value = 2f; m.Jump.Value = 1.5f;
        World.Frames(2);
        Switch(m);
        Assert.False(m.Enabled.Value);
        Assert.Equal(new[] { 2f, 20f }, new[] { pc.MoveSpeed, pc.JumpForce });
        // The factors are put back to 1 so later tests start unscaled.
        m.Walk.Value = m.Jump.Value = 1f;
        Ui.Close();
    }

    [Fact]
    public void NoTumbleEndsOnlyTumblesThePlayerDidNotAskFor()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<MovementModule>();
        PlayerTumble tb = s.Player.tumble;
        m.NoTumble.Value = true;
        m.Enabled.Value = true;
        // A TumbleRequest with false as its second argument is one the module ends. It is still
        // tumbling after 0.1 seconds and up by 0.2 seconds.
        tb.TumbleRequest(true, false);
        Engine.Run(0.1f);
        Assert.True(tb.isTumbling);
        Engine.Run(0.1f);
        Assert.False(tb.isTumbling);
        tb.TumbleRequest(true, false); // again at once: at most one get-up every 0.6 s
        // Because get-ups are at most 0.6 seconds apart, the repeat tumble is still going at 0.4
        // seconds and is ended by 0.7 seconds.
        Engine.Run(0.4f);
        Assert.True(tb.isTumbling);
        Engine.Run(0.3f);
        Assert.False(tb.isTumbling);

        // A tumble requested with true as the second argument is left alone for the full second.
        tb.TumbleRequest(true, true);
        Engine.Run(1f);
        Assert.True(tb.isTumbling);
        // With tumbleOverride set, even a tumble the module would otherwise end is kept.
        tb.tumbleOverride = true;
        tb.TumbleRequest(true, false);
        Engine.Run(1f);
        Assert.True(tb.isTumbling);
        m.Enabled.Value = m.NoTumble.Value = false;
    }

    [Fact]
    public void DoubleJumpAddsExtraJumpsToTheBoughtUpgrades()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<DoubleJumpModule>();
        // Two bought jumps plus one extra make 3. Turning the module off leaves the bought 2.
        StatsManager.instance.playerUpgradeExtraJump[s.Player.steamID] = 2;
        m.Extra.Value = 1;
        Image card = Switch(m);
        World.Frames(2);
        Assert.Equal(3, s.Controller.JumpExtra);
        Assert.NotNull(Ui.Text("Extra jumps: 3", card.transform));
        Switch(m);
        Assert.Equal(2, s.Controller.JumpExtra);

        // The shop is no generated level: nothing is written there.
        s = World.NewScene("Level - Shop");
        // Even when switched on directly in the shop scene, JumpExtra stays 0.
        m.Enabled.Value = true;
        World.Frames(3);
        Assert.Equal(0, s.Controller.JumpExtra);
        m.Enabled.Value = false;
        Ui.Close();
    }

    [Fact]
    public void LongArmsScalesTheGrabRangeAndStopsOvercharge()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<GrabTweaksModule>();
        PhysGrabber g = s.Grabber;
        m.Range.Value = 1.5f;
        m.NoOvercharge.Value = true;
        Switch(m);
        Ui.Close();
        World.Frames(3);
        // At a factor of 1.5 the range is 6 and the distance 3.75, which are bases of 4 and 2.5.
        Assert.Equal(new[] { 6f, 3.75f }, new[] { g.grabRange, g.maxDistanceFromPlayer });
        g.grabRange = 5f; // a Range upgrade: the new base
        g.grabbed = true;
        g.physGrabBeamOverChargeFloat = 0.5f;
        Engine.Run(1f);
        // With 5 as the new base the range becomes 7.5 and the distance stays 3.75. The overcharge
        // is held at 0 while grabbing.
        Assert.Equal(new[] { 7.5f, 3.75f, 0f }, new[] { g.grabRange, g.maxDistanceFromPlayer, g.physGrabBeamOverChargeFloat });
        Assert.True(s.Controller.DebugDisableOvercharge);

        // Switching off restores the upgraded range of 5 and the distance of 2.5 and clears the
        // controller's flag, so overcharge builds up again.
        m.Enabled.Value = false;
        Assert.Equal(new[] { 5f, 2.5f }, new[] { g.grabRange, g.maxDistanceFromPlayer });
        Assert.False(s.Controller.DebugDisableOvercharge);
        Engine.Run(1f);
        Assert.True(g.physGrabBeamOverChargeFloat > 0f);
    }

    [Fact]
    public void PlotArmorScalesTheLocalPlayersDamageByItsSource()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<PlotArmorModule>();
        PlayerHealth h = s.Player.playerHealth;
        // Monster damage is taken at 50% and other damage at 100%. NeverDie and regen are off for
        // the first checks.
        m.MonsterDmg.Value = 50f; m.OtherDmg.Value = 100f; m.NeverDie.Value = false; m.Regen.Value = 0f;
        Image card = Switch(m);
        // A Hurt call given the extra 0 argument is scaled as monster damage: 20 at 50% costs 10,
        // leaving 90.
        h.Hurt(20, false, 0);
        Assert.Equal(90, h.health);
        // A hurt collider parented under an enemy's object also counts as monster damage, so its
        // 20 costs 10 (from 90 to 80).
        HurtCollider claw = new GameObject("Claw", typeof(HurtCollider)).GetComponent<HurtCollider>();
        claw.transform.SetParent(s.AddEnemy("Huntsman", new Vector3(0f, 0f, 3f)).EnableObject.transform);
        claw.playerDamage = 20;
        claw.PlayerHurt(s.Player);
        Assert.Equal(80, h.health);
        // Hurt without the extra argument is other damage at 100%, so health goes from 80 to 60.
        h.Hurt(20, false);
        Assert.Equal(60, h.health);
        // With other damage at 0%, the hit costs nothing.
        m.OtherDmg.Value = 0f;
        h.Hurt(20, false);
        Assert.Equal(60, h.health);
        // At 5%, a 1-point hit still costs 1 (from 60 to 59), so a hit is not scaled down to
        // nothing.
        m.MonsterDmg.Value = 5f;
        h.Hurt(1, false, 0);
        Assert.Equal(59, h.health);

        m.MonsterDmg.Value = 100f;
        // With NeverDie on, health stops at 1 however large the hit, and the player is not marked
        // dead.
        m.NeverDie.Value = true;
        h.Hurt(500, false, 0);
        h.Hurt(50, false, 0);
        Assert.Equal(1, h.health);
        Assert.False(s.Player.deadSet);
        // A teammate's damage is not scaled, so their 30 costs the full 30.
        PlayerHealth mate = s.AddPlayer("Mate", Vector3.right).playerHealth;
        mate.Hurt(30, false, 0);
        Assert.Equal(70, mate.health);
        World.Frames(2);
        // After two frames the card's status reads the current health against the maximum.
        Assert.NotNull(Ui.Text("HP: 1/100", card.transform));

        // Once the module is switched off, a 5-point hit on 1 HP kills the player.
        Switch(m);
        h.Hurt(5, false);
        Assert.True(s.Player.deadSet);
        m.NeverDie.Value = false;
        m.OtherDmg.Value = 100f;
        m.MonsterDmg.Value = 50f;
        Ui.Close();
    }

    [Fact]
    public void PlotArmorHealsOnlyInTheTruckWhenAskedTo()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<PlotArmorModule>();
        PlayerHealth h = s.Player.playerHealth;
        m.Regen.Value = 10f;
        m.TruckOnly.Value = true;
        h.health = 50;
        Image healFull = Ui.Button(Ui.OpenCard(m), "Heal Full");
        Ui.Click(healFull);
        // The click leaves the module on even though outside the truck it refuses with a toast.
        Assert.True(m.Enabled.Value);
        Assert.Equal("Get in the truck first", Toast());
        Ui.Close();
        // With TruckOnly set, a second outside the truck heals nothing.
        Engine.Run(1f);
        Assert.Equal(50, h.health);
        s.Player.RoomVolumeCheck.inTruck = true;
        Engine.Run(1f);
        // Inside the truck at 10 per second, one second brings health from 50 to 59 or 60. The
        // range allows for frame timing.
        Assert.InRange(h.health, 59, 60);
        Ui.Open();
        Ui.Click(healFull);
        // Inside the truck, Heal Full sets health straight to 100.
        Assert.Equal(100, h.health);
        Assert.Equal("Healed to full", Toast());

        // Once the player object is destroyed, the same button reports that there is no level.
        UnityEngine.Object.Destroy(s.Player.gameObject);
        World.Frames(1);
        Ui.Click(healFull);
        Assert.Equal("Not in a level", Toast());
        m.Enabled.Value = m.TruckOnly.Value = false;
        m.Regen.Value = 0f;
        Ui.Close();
    }

    [Fact]
    public void InfiniteStaminaKeepsStaminaFullWhileSprinting()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<InfiniteStaminaModule>();
        PlayerController pc = s.Controller;
        // Sprinting is held on so energy would drain if the module did nothing.
        pc.sprinting = true;
        Switch(m);
        Ui.Close();
        Engine.Run(2f);
        // After 2 seconds of sprinting with the module on, energy still equals its starting value.
        Assert.Equal(pc.EnergyStart, pc.EnergyCurrent);
        Assert.NotNull(Ui.Text("Stamina: 40 (no stamina drain)", Ui.OpenCard(m).transform));
        Switch(m);
        Ui.Close();
        Engine.Run(1f);
        // Switched off, one second of sprinting drains energy to between 30 and 36 from the 40
        // shown on the card.
        Assert.InRange(pc.EnergyCurrent, 30f, 36f);
        pc.sprinting = false;
    }

    [Fact]
    public void InfiniteDeadHeadKeepsTheDeadPlayersHeadEnergyFull()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<InfiniteHeadModule>();
        SpectateCamera spec = SpectateCamera.instance;
        Image card = Switch(m);
        // While the player is alive, the card shows no head energy line.
        Assert.Null(Ui.Text("Head energy", card.transform));
        Ui.Close();
        // A 200-point hit kills the player. After 3 seconds the head energy is held at 1 and
        // marked as enough.
        s.Player.playerHealth.Hurt(200, false);
        Engine.Run(3f);
        Assert.True(s.Player.isDisabled);
        Assert.Equal(1f, spec.headEnergy);
        Assert.True(spec.headEnergyEnough);
        Assert.NotNull(Ui.Text("Head energy: full", Ui.OpenCard(m).transform));
        Switch(m);
        Ui.Close();
        Engine.Run(3f);
        // Switched off, the head energy drains to between 0.6 and 0.8 over 3 seconds.
        Assert.InRange(spec.headEnergy, 0.6f, 0.8f);
    }

    [Fact]
    public void SelfReviveGuideShowsTheDeadHeadTheWayToAnExtraction()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<SelfReviveModule>();
        Switch(m);
        Ui.Close();
        // While the player is alive, the status says so and no guide text is on screen.
        Assert.Equal("You're alive - nothing to do.", m.Status);
        Assert.Null(Ui.Text("revive"));

        s.Player.playerHealth.Hurt(200, false);
        // The head energy is set low, and within 1.2 seconds the module has filled it.
        SpectateCamera.instance.headEnergy = 0.3f;
        Engine.Run(1.2f);
        Assert.True(SpectateCamera.instance.headEnergy >= 1f && SpectateCamera.instance.headEnergyEnough);
        // With no extraction points yet, both the screen and the status say there is none.
        Assert.NotNull(Ui.Text("No unfinished extraction points left."));
        Assert.Equal("No unfinished extraction points.", m.Status);

        s.AddExtractionPoint(new Vector3(0f, 0f, 5f), ExtractionPoint.State.Complete);
        s.AddExtractionPoint(new Vector3(0f, 0f, 30f));
        // The Complete point is skipped. The Warning point counts at 0.6 of its 45 m, which is 27
        // against the other open point's 30, so it is the one shown with its real 45 m. It lies at
        // x 45 and 4 below, so the guide reads RIGHT and downstairs.
        s.AddExtractionPoint(new Vector3(45f, -4f, 0f), ExtractionPoint.State.Warning); // worked on: 0.6 of 45 m
        Engine.Run(1.2f);
        Assert.Equal("RIGHT  >>>\nExtraction (open)  45 m  (downstairs)\nWalk your head inside to get revived (hold Jump to hop)",
            Ui.Text("Walk your head").GetParsedText());
        Assert.Equal("Nearest extraction: 45 m", m.Status);
        // Once the head is inside a point, the guide changes to the arrival message.
        s.Player.playerDeathHead.inExtractionPoint = true;
        World.Frames(1);
        Assert.NotNull(Ui.Text("Your head is in the extraction point!"));

        // With the shop as the current level, the arrival message is removed.
        RunManager.instance.levelCurrent = RunManager.instance.levelShop;
        World.Frames(1);
        Assert.Null(Ui.Text("Your head is in"));
        RunManager.instance.levelCurrent = s.Manor;
        // With the head object inactive, the status waits for it and shows no arrival message.
        s.Player.playerDeathHead.gameObject.SetActive(false);
        World.Frames(1);
        Assert.Equal("Waiting for your head...", m.Status);
        Assert.Null(Ui.Text("Your head is in"));
        m.Enabled.Value = false;
    }

    [Fact]
    public void TeleportMovesThePlayerToTheTruckAnExtractionOrATeammate()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<TeleportModule>();
        Image card = Ui.OpenCard(m);
        // With no living teammate, the teammate list shows a placeholder.
        Assert.NotNull(Ui.Text("(nobody alive)", card.transform));
        // A velocity is set first to check that teleporting zeroes it. The Truck button also turns
        // the module on.
        s.Controller.rb.linearVelocity = new Vector3(3f, 0f, 0f);
        Ui.Click(Ui.Button(card, "Truck"));
        Assert.True(m.Enabled.Value);
        Near(new Vector3(0f, 0.3f, -22f), s.Player.transform.position);
        Assert.Equal(Vector3.zero, s.Controller.rb.linearVelocity);
        Assert.Equal("Teleported to truck", Toast());

        s.AddExtractionPoint(new Vector3(0f, 0f, -18f));
        s.AddExtractionPoint(new Vector3(0f, 0f, -16f), ExtractionPoint.State.Complete);
        s.AddExtractionPoint(new Vector3(0f, 0f, -60f), ExtractionPoint.State.Warning);
        s.AddExtractionPoint(new Vector3(10f, 0f, -10f), ExtractionPoint.State.Active).transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Ui.Click(Ui.Button(card, "Nearest extraction"));
        // Only the Active point is used, though the others are nearer. The player lands 1.5 along
        // its forward, which the 90 degree turn points to +x, and 0.3 up: (11.5, 0.3, -10).
        Near(new Vector3(11.5f, 0.3f, -10f), s.Player.transform.position);

        s.AddPlayer("Mate", new Vector3(5f, 0f, 5f));
        s.AddPlayer("Ghost", new Vector3(9f, 0f, 9f)).isDisabled = true;
        World.Frames(2);
        Assert.Null(Ui.Text("(nobody alive)", card.transform));
        Assert.Null(Ui.Text("Ghost", card.transform));
        Ui.Click(Ui.Button(card, "Mate"));
        // The disabled "Ghost" is left off the list. "Mate" at (5, 0, 5) puts the player at (5,
        // 0.3, 3.8), which is 1.2 back along z and 0.3 up.
        Near(new Vector3(5f, 0.3f, 3.8f), s.Player.transform.position);
        m.Enabled.Value = false;
        Ui.Close();
    }

    [Fact]
    public void TeleportRefusesWithAReason()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<TeleportModule>();
        Image card = Ui.OpenCard(m);
        (string button, Action before, string toast)[] cases =
        {
            ("Truck", () => s.Player.isTumbling = true, "Get up first"),
            ("Truck", () => { s.Player.isTumbling = false; s.Player.playerHealth.Hurt(200, false); }, "You're dead"),
            ("Nearest extraction", () => s.Player.ReviveRPC(false), "No open extraction point"),
            ("Truck", () => UnityEngine.Object.Destroy(TruckSafetySpawnPoint.instance.gameObject), "No truck here"),
            ("Nearest extraction", () => UnityEngine.Object.Destroy(s.Player.gameObject), "Not in a level"),
        };
        // The cases build on each other in order: tumbling, then dead, then revived with no open
        // point, then no truck, then no player. Each case waits a frame before its click.
        foreach (var c in cases)
        {
            c.before();
            World.Frames(1);
            Ui.Click(Ui.Button(card, c.button));
            Assert.Equal(c.toast, Toast());
        }
        // Every teleport was refused, and the module is still off, unlike after the successful
        // Truck click in the previous test.
        Assert.False(m.Enabled.Value);
        Ui.Close();
    }

    [Fact]
    public void SelfChargeAsHostTurnsHpIntoChargeForItselfAndForHoldersWhoAsk()
    {
        LevelScene s = World.NewScene();
        // This makes a room in which the local player is the host.
        Room room = LevelScene.Multiplayer(true);
        var m = World.Module<SelfChargeModule>();
        m.HpPer10.Value = 5f;
        m.AllowOthers.Value = true;
        Switch(m);
        Ui.Close();
        // With AllowOthers on, the host advertises yu.selfcharge = true in the room properties.
        Assert.Equal(true, room.CustomProperties["yu.selfcharge"]);

        ItemBattery b = Battery(50f);
        s.Grabber.Grab(b.GetComponent<PhysGrabObject>());
        // Holding B for a second charges in steps of 2.5. With 5 HP per 10 charge, each step costs
        // 1.25 HP.
        InputState.Press(Key.B);
        Engine.Run(1f);
        InputState.Release(Key.B);
        // Between 5 and 8 steps are accepted to allow for timing. HP drops by the floor of 1.25 ×
        // steps, so 6 steps cost 7.
        int steps = Mathf.RoundToInt((b.batteryLife - 50f) / 2.5f);
        Assert.InRange(steps, 5, 8);
        Assert.Equal(100 - Mathf.FloorToInt(1.25f * steps), s.Player.playerHealth.health);

        Player friend = PhotonNetwork.AddRemotePlayer("Friend"), stranger = PhotonNetwork.AddRemotePlayer("Stranger");
        PlayerAvatar fa = s.AddPlayer("Friend", new Vector3(2f, 0f, 0f), false, friend);
        ItemBattery fb = Battery(40f);
        fa.GetComponent<PhysGrabber>().Grab(fb.GetComponent<PhysGrabObject>());
        int id = fb.GetComponent<PhotonView>().ViewID;
        // The friend holds a battery at 40 and asks for 10 with event 188, but the battery rises
        // by only 2.5, to 42.5.
        PhotonNetwork.ReceiveEvent(188, new object[] { id, 10f }, friend);
        Assert.Equal(42.5f, fb.batteryLife);
        PhotonNetwork.ReceiveEvent(188, new object[] { id, 2.5f }, friend); // too soon after the last
        World.Frames(10);
        PhotonNetwork.ReceiveEvent(188, new object[] { id, 2.5f }, stranger); // doesn't hold it
        Assert.Equal(42.5f, fb.batteryLife);
        // After 10 frames, the same holder's next request is accepted and the battery reaches 45.
        PhotonNetwork.ReceiveEvent(188, new object[] { id, 2.5f }, friend);
        Assert.Equal(45f, fb.batteryLife);

        // Switching the module off flips the room property back to false on the next frame.
        m.Enabled.Value = false;
        World.Frames(1);
        Assert.Equal(false, room.CustomProperties["yu.selfcharge"]);
    }

    [Fact]
    public void SelfChargeAsClientAsksTheHostOnlyWhenItRunsSelfCharge()
    {
        LevelScene s = World.NewScene();
        // This makes a client room in which the host has not yet advertised yu.selfcharge.
        Room room = LevelScene.Multiplayer(false);
        var m = World.Module<SelfChargeModule>();
        m.HpPer10.Value = 5f;
        m.Enabled.Value = true;
        ItemBattery b = Battery(50f);
        s.Grabber.Grab(b.GetComponent<PhysGrabObject>());
        int sent = PhotonNetwork.SentEvents.Count;
        InputState.Press(Key.B);
        Engine.Run(3f);
        // Without the host's property, three seconds of holding B send nothing and a toast
        // explains why.
        Assert.Contains("can't charge here", Toast());
        Assert.Equal(sent, PhotonNetwork.SentEvents.Count);

        // Once the host advertises support, B is held for half a second more.
        room.SetCustomProperties(new Hashtable { { "yu.selfcharge", true } });
        Engine.Run(0.5f);
        InputState.Release(Key.B);
        var asks = PhotonNetwork.SentEvents.Skip(sent).ToList();
        // Three or four requests go out in that half second. Each one goes to the master client on
        // code 188 with the battery's view ID and 2.5.
        Assert.InRange(asks.Count, 3, 4);
        Assert.All(asks, e =>
        {
            Assert.Equal((byte)188, e.code);
            Assert.Equal(new object[] { b.GetComponent<PhotonView>().ViewID, 2.5f }, (object[])e.content);
            Assert.Equal(ReceiverGroup.MasterClient, e.options.Receivers);
        });
        // HP is paid locally at 1.25 per request, floored, while the local battery stays at 50.
        Assert.Equal(100 - Mathf.FloorToInt(1.25f * asks.Count), s.Player.playerHealth.health);
        Assert.Equal(50f, b.batteryLife);
        m.Enabled.Value = false;
    }

    [Fact]
    public void SelfChargeSaysWhyItCannotCharge()
    {
        LevelScene s = World.NewScene();
        var m = World.Module<SelfChargeModule>();
        m.HpPer10.Value = 5f;
        m.Enabled.Value = true;
        ItemBattery b = Battery(99f);
        PlayerHealth h = s.Player.playerHealth;
        InputState.Press(Key.B);
        // With nothing held, the toast asks the player to hold a battery item.
        Engine.Run(3f);
        Assert.Equal("Hold a battery item first (gun, drone...)", Toast());
        s.Grabber.Grab(b.GetComponent<PhysGrabObject>());
        Engine.Run(3f);
        // A battery at 99 ends at 100, and health stays 100, when the toast reports it full.
        Assert.Equal("Battery is full", Toast());
        Assert.Equal((100f, 100), (b.batteryLife, h.health));
        b.batteryLife = 50f;
        // With 11 HP against the minimum of 10, nothing is charged or paid.
        h.health = 11;
        Engine.Run(3f);
        Assert.Equal("Not enough HP (min 10)", Toast());
        Assert.Equal((50f, 11), (b.batteryLife, h.health));
        InputState.Release(Key.B);
        m.Enabled.Value = false;
    }
}
