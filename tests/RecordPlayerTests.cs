/*
 * Drives players through the record player with interact presses, slot keys, volume keys and whole
 * frames, then checks slotting, taking back, ejecting, the own record, the volume multiplier with
 * its hover tip, and the guards that ignore presses made too soon. The helpers aim, press and then
 * advance frames, so each step's effects are read only after its frames have run. Expected volumes
 * come from the percentage parsed out of the hover tip, because the stored multiplier carries over
 * from earlier tests.
 */
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using JoJoScrap.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

namespace JoJoScrap.Tests;

// The record player's jobs. The volume multiplier stays loaded for the whole process, as in one
// game session, so expectations start from the percentage that the hover tip shows.
public partial class DiscTests
{
    /// <summary>
    /// Base volume of the record player's source, used for its own record and restored after a disc
    /// is taken; a disc plays at this times the multiplier, so 105% gives 0.8 × 1.05 = 0.84.
    /// </summary>
    private const float OwnVolume = 0.8f;

    private static void PressE(World world, PlayerControllerB player)
    {
        player.LookAt(world.RecordPlayer);
        player.PressInteract();
        world.RunFrames(1);
    }

    // Grabs the disc and by default waits out the grab guard.
    private static VinylDisc Grab(World world, PlayerControllerB player, int disc = 0, int frames = 60)
    {
        player.LookAt(world.Discs[disc].gameObject);
        player.PressInteract();
        world.RunFrames(frames);
        return world.Discs[disc];
    }

    /// <summary>
    /// Only empty slots get a placeholder, so a disc already in a slot stays; a full inventory
    /// makes the record player eject instead of handing the disc back.
    /// </summary>
    private static void FillSlots(PlayerControllerB player)
    {
        for (var i = 0; i < player.ItemSlots.Length; i++)
        {
            player.ItemSlots[i] ??= new GameObject("Shovel").AddComponent<GrabbableObject>();
        }
    }

    private static string Tip(World world) => world.RecordPlayer.GetComponent<InteractTrigger>().hoverTip;

    /// <summary>
    /// Reads the number between "Vol: " and "%", e.g. 105 from "Insert Blue Album : [E]  (Vol: 105%
    /// | +/-)"; if the tip has no volume part the group is empty and int.Parse throws.
    /// </summary>
    private static int Percent(World world) => int.Parse(Regex.Match(Tip(world), @"Vol: (\d+)%").Groups[1].Value);

    /// <summary>
    /// Each press gets its own frame, so two presses of the equals key count as two 5-point steps.
    /// </summary>
    private static void PressKey(World world, KeyControl key, int times = 1)
    {
        for (var i = 0; i < times; i++)
        {
            key.Press();
            world.RunFrames(1);
        }
    }

    [Fact]
    public void InsertingPlaysTheDiscsTrackAtTheMultipliedVolume()
    {
        var world = new World(dataDir);
        var player = world.Players[0];
        var disc = Grab(world, player);
        var percent = Percent(world);

        PressE(world, player);

        var audio = world.RecordPlayer.GetComponent<AudioSource>();
        Assert.True(disc.isSlottedInRecordPlayer);
        Assert.All(player.ItemSlots, Assert.Null);
        Assert.False(player.isHoldingObject);
        Assert.True(audio.isPlaying);
        Assert.Same(disc.GetRolledClip(), audio.clip);
        Assert.Equal(OwnVolume * percent / 100f, audio.volume, 3);
    }

    [Fact]
    public void TakingBackGivesTheDiscToThePressingPlayerAndRestoresTheRecordPlayer()
    {
        var world = new World(dataDir);
        var disc = Grab(world, world.Players[0]);
        PressE(world, world.Players[0]);
        // Waits out the guard after a press so the second player's press is not ignored.
        world.RunFrames(60);

        var other = world.Players[1];
        PressE(world, other);

        var audio = world.RecordPlayer.GetComponent<AudioSource>();
        Assert.False(disc.isSlottedInRecordPlayer);
        Assert.Same(disc, other.ItemSlots[0]);
        Assert.Same(disc, other.currentlyHeldObjectServer);
        Assert.True(disc.isHeld && !disc.isPocketed && disc.playerHeldBy == other);
        Assert.Equal(1ul, disc.NetworkObject.OwnerClientId);
        Assert.False(audio.isPlaying);
        Assert.Equal("Record player's own record", world.RecordPlayer.GetComponent<AnimatedObjectTrigger>().playWhileTrue.name);
        Assert.Equal(OwnVolume, audio.volume);
    }

    [Fact]
    public void TakingBackPrefersTheCurrentSlotAndDropsOntoTheShipWhenFull()
    {
        var world = new World(dataDir);
        var player = world.Players[0];
        var disc = Grab(world, player, 0);
        Grab(world, player, 1);
        player.PressSlotKey(0);
        PressE(world, player);
        player.PressSlotKey(2);
        world.RunFrames(60);

        // Slots 1 and 3 are empty; 3 is current, so the disc lands in hand there.
        PressE(world, player);
        Assert.Null(player.ItemSlots[0]);
        Assert.Same(disc, player.ItemSlots[2]);
        Assert.Same(disc, player.currentlyHeldObjectServer);

        world.RunFrames(60);
        // Reinserts the disc, then fills every empty slot so the last press finds no room and
        // leaves the disc at a fixed spot on the ship, parented to the elevator transform.
        PressE(world, player);
        FillSlots(player);
        world.RunFrames(60);
        PressE(world, player);

        Assert.Null(disc.playerHeldBy);
        Assert.DoesNotContain(disc, player.ItemSlots);
        Assert.Same(StartOfRound.Instance.elevatorTransform, disc.transform.parent);
        Assert.Equal(new Vector3(0f, 0.55f, 0.45f), disc.transform.position);
        Assert.True(disc.isInShipRoom && disc.GetComponent<Collider>().enabled && disc.GetComponent<Renderer>().enabled);
    }

    [Fact]
    public void VolumeKeysStepTheMultiplierKeptAcrossRestartsAndApplyToThePlayingDisc()
    {
        var world = new World(dataDir);
        var player = world.Players[0];
        Grab(world, player);
        var percent = Percent(world);

        // Two presses of equals add 10 points; one minus while the disc plays takes 5 back and
        // changes the live volume as well.
        PressKey(world, Keyboard.current.equalsKey, 2);
        Assert.Equal(percent + 10, Percent(world));
        PressE(world, player);
        PressKey(world, Keyboard.current.minusKey);

        Assert.Equal(percent + 5, Percent(world));
        Assert.Equal(OwnVolume * (percent + 5) / 100f, world.RecordPlayer.GetComponent<AudioSource>().volume, 3);
        // Once a new World is built, PlayerPrefs must hold the multiplier as a fraction, e.g. 105%
        // as 1.05; the fallback of 0 makes a missing key fail.
        new World(dataDir);
        Assert.Equal((percent + 5) / 100f, PlayerPrefs.GetFloat("JoJoScrap_DiscVolumeMultiplier", 0f), 3);
    }

    [Fact]
    public void VolumeStaysWithinItsBoundsAndNeedsTheRecordPlayerNearWithADisc()
    {
        var world = new World(dataDir);
        var player = world.Players[0];
        var keyboard = Keyboard.current;
        Grab(world, player);

        // Forty 5-point steps pass either end from any starting value, so these show the clamp at
        // 150% and at 5%.
        PressKey(world, keyboard.equalsKey, 40);
        Assert.Equal(150, Percent(world));
        PressKey(world, keyboard.numpadMinusKey, 40);
        Assert.Equal(5, Percent(world));

        // At (6, 0, 0) the key is ignored; back near the record player it is ignored again once
        // the hand is empty, so the stored value stays at 5%.
        player.transform.position = new Vector3(6f, 0f, 0f);
        PressKey(world, keyboard.numpadPlusKey);
        Assert.Equal(5, Percent(world));

        player.transform.position = Vector3.up;
        player.DiscardHeldObject();
        PressKey(world, keyboard.equalsKey);
        Assert.Equal(5f, PlayerPrefs.GetFloat("JoJoScrap_DiscVolumeMultiplier", 0f) * 100f, 3);
    }

    [Fact]
    public void HoverTipNamesTheDiscActionWithTheVolume()
    {
        var world = new World(dataDir);
        var player = world.Players[0];
        Assert.Equal("Toggle record : [E]", Tip(world));

        Grab(world, player);
        var volume = "  (Vol: " + Percent(world) + "% | +/-)";
        Assert.Equal("Insert Blue Album : [E]" + volume, Tip(world));

        PressE(world, player);
        Assert.Equal("Take Blue Album : [E]" + volume, Tip(world));

        FillSlots(player);
        world.RunFrames(1);
        Assert.Equal("Eject Blue Album : [E]" + volume, Tip(world));
    }

    [Fact]
    public void PressesRightAfterAGrabOrAnotherPressDoNothing()
    {
        var world = new World(dataDir);
        var player = world.Players[0];
        // Grabbing with only 10 frames leaves the next press inside the grab guard, so the disc
        // stays in hand and nothing plays.
        var disc = Grab(world, player, frames: 10);

        PressE(world, player);
        Assert.Same(disc, player.currentlyHeldObjectServer);
        Assert.False(world.RecordPlayer.GetComponent<AudioSource>().isPlaying);

        // Ten more frames let the insert through; a press 10 frames after that is ignored, and one
        // 10 frames later takes the disc back.
        world.RunFrames(10);
        PressE(world, player);
        Assert.True(disc.isSlottedInRecordPlayer);

        world.RunFrames(10);
        PressE(world, player);
        Assert.True(disc.isSlottedInRecordPlayer);

        world.RunFrames(10);
        PressE(world, player);
        Assert.Same(disc, player.currentlyHeldObjectServer);
    }

    [Fact]
    public void APressWithADiscKeepsOutGrabsForTheRestOfItsFrame()
    {
        var world = new World(dataDir);
        Grab(world, world.Players[0]);
        var other = world.Players[1];

        // Both presses fall in one frame: the record player press with a disc blocks the other
        // player's grab until a frame has run.
        world.Players[0].LookAt(world.RecordPlayer);
        world.Players[0].PressInteract();
        other.LookAt(world.Discs[1].gameObject);
        other.PressInteract();
        Assert.Null(other.ItemSlots[0]);

        world.RunFrames(1);
        other.PressInteract();
        Assert.Same(world.Discs[1], other.ItemSlots[0]);
        world.RunFrames(1);
    }

    [Fact]
    public void WithoutADiscTheRecordPlayerTogglesItsOwnRecord()
    {
        var world = new World(dataDir);
        var player = world.Players[0];

        // With no disc held, the first press starts the own record at the base volume and a press
        // one frame later stops it.
        PressE(world, player);

        var audio = world.RecordPlayer.GetComponent<AudioSource>();
        Assert.True(audio.isPlaying);
        Assert.Equal("Record player's own record", audio.clip.name);
        Assert.Equal(OwnVolume, audio.volume);

        PressE(world, player);
        Assert.False(audio.isPlaying);
    }
}
