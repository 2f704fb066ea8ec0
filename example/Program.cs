/*
 * Runs a console session against a World built in the app's base directory. Each input line is
 * split into words: the first word picks a command, and the second, parsed as a number, picks a
 * disc, slot or player by its 1-based index. A valid command acts through the current actor, which
 * is player 1 at the start. Then 60 frames run and Print shows the discs, every player's slots and
 * the record player. Out-of-range numbers and unknown words print a message and skip both the
 * frames and the print.
 */
using System;
using System.Linq;
using JoJoScrap;
using JoJoScrap.Example;
using UnityEngine;
using UnityEngine.InputSystem;

var world = new World(AppContext.BaseDirectory);
// Player 1 is also the game's local player, so the + and - keys and the hover tip read below
// belong to it.
var actor = world.Players[0];
Print();

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    Console.WriteLine("> " + string.Join(' ', words));
    // n stays 0 when there is no second word or it does not parse, and every guard below rejects
    // 0; "grab 3" with two discs fails the first guard and lands in the plain grab case.
    var n = words.Length > 1 && int.TryParse(words[1], out var parsed) ? parsed : 0;
    switch (words[0])
    {
        // The guarded cases must stay ahead of the plain grab, slot and player labels further
        // down, which catch the same words once the number is out of range.
        case "grab" when n >= 1 && n <= world.Discs.Count:
            actor.LookAt(world.Discs[n - 1].gameObject);
            actor.PressInteract();
            break;
        case "slot" when n >= 1 && n <= actor.ItemSlots.Length:
            actor.PressSlotKey(n - 1);
            break;
        case "player" when n >= 1 && n <= world.Players.Length:
            actor = world.Players[n - 1];
            break;
        case "e":
            // The record player has no GrabbableObject, so the grab in PressInteract finds nothing
            // and the press goes on to its InteractTrigger.
            actor.LookAt(world.RecordPlayer);
            actor.PressInteract();
            break;
        // The keys belong to this machine's player, whoever acts.
        case "+":
            Keyboard.current.equalsKey.Press();
            break;
        case "-":
            Keyboard.current.minusKey.Press();
            break;
        case "save":
            world.Save();
            Console.WriteLine("Saved to " + world.SavePath);
            break;
        case "grab":
        case "slot":
        case "player":
            Console.WriteLine("There is no " + words[0] + " " + (words.Length > 1 ? words[1] : "(no number given)") + "; nothing changed.");
            // continue rather than break, so a rejected command runs no frames and prints no
            // state.
            continue;
        default:
            Console.WriteLine("Commands: grab N, slot N, player N, e, +, -, save.");
            continue;
    }

    // One second of frames.
    world.RunFrames(60);
    Print();
}

void Print()
{
    for (var i = 0; i < world.Discs.Count; i++)
    {
        var disc = world.Discs[i];
        var item = disc.itemProperties;
        Console.WriteLine("disc " + (i + 1) + ": " + item.itemName + " (value " + item.minValue + "-" + item.maxValue + "), track \"" +
            disc.GetRolledClip()?.name + "\", " + Where(disc) + ", owned by client " + disc.NetworkObject.OwnerClientId);
    }
    foreach (var player in world.Players)
    {
        // A star marks the player's selected slot; the numbers printed are 1-based, as the slot
        // command takes them.
        var slots = player.ItemSlots.Select((item, k) => (k == player.currentItemSlot ? "*" : "") + (k + 1) + ": " + (item != null ? item.itemProperties.itemName : "empty"));
        Console.WriteLine("player " + (player.playerClientId + 1) + (player == actor ? " (acting)" : "") + ": " + string.Join(" | ", slots));
    }
    var audio = world.RecordPlayer.GetComponent<AudioSource>();
    Console.WriteLine("record player: " + (audio.isPlaying ? "on, playing \"" + audio.clip?.name + "\"" : "off") + ", volume " +
        audio.volume.ToString("0.###") + ", player 1 sees \"" + world.RecordPlayer.GetComponent<InteractTrigger>().hoverTip + "\"");
}

// Being slotted in the record player wins over everything else; otherwise the holder, if any,
// decides between held and pocketed, and the slot is the disc's 1-based index in the holder's
// ItemSlots.
static string Where(VinylDisc disc)
{
    if (disc.isSlottedInRecordPlayer)
    {
        return "in the record player";
    }
    var holder = disc.playerHeldBy;
    if (holder == null)
    {
        return disc.isInShipRoom ? "on the ship floor" : "outside the ship";
    }
    return (disc.isPocketed ? "pocketed by player " : "held by player ") + (holder.playerClientId + 1) + " in slot " + (Array.IndexOf(holder.ItemSlots, disc) + 1);
}
