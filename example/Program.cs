// The start: plays the game's part, its world and keyboard, and loads MountTweaks as BepInEx does. Each line
// of standard input names the keys held for one second of game time, KeyCode names joined by '+'.
using System;
using System.Linq;
using MountTweaks;
using UnityEngine;

static class Program
{
    const int FramesPerSecond = 10;
    /// <summary>How far away the player can interact with a creature.</summary>
    const float Reach = 6f;
    static string s_hover;

    static void Main()
    {
        Start();
        for (string line; (line = System.Console.ReadLine()) != null;)
            Second(line);
    }

    /// <summary>The network with the local peer as its host, the prefabs, the HUD, the player, then the plugin.</summary>
    internal static Plugin Start()
    {
        new GameObject("_ZNet").AddComponent<ZNet>().m_isServer = true;
        new GameObject("_ZNetScene").AddComponent<ZNetScene>();
        var hud = new GameObject("_GameMain");
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Chat>();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>
    /// Holds the line's keys for a second, routing the game's own keys as the game does: E and Shift+E
    /// interact with the creature faced, W walks and Shift+W runs, Escape closes a panel or text input.
    /// </summary>
    internal static void Second(string line)
    {
        KeyCode[] keys = line.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Enum.Parse<KeyCode>).ToArray();
        Player player = Player.m_localPlayer;
        bool shift = keys.Contains(KeyCode.LeftShift);
        Input.Hold(keys);
        Tameable faced = Facing(player);
        if (keys.Contains(KeyCode.E) && faced)
            faced.Interact(player, false, shift);
        if (keys.Contains(KeyCode.Escape))
        {
            InventoryGui.Hide();
            TextInput.Hide();
        }
        player.m_moveDir = keys.Contains(KeyCode.W) ? player.transform.forward : Vector3.zero;
        player.m_run = shift;
        for (int frame = 0; frame < FramesPerSecond; frame++)
        {
            Time.Step(1f / FramesPerSecond);
            faced = Facing(player);
            string hover = faced ? faced.GetHoverText() : null;
            if (hover != null && hover != s_hover)
                System.Console.WriteLine("[Hover] " + hover.Replace("\n", " | "));
            s_hover = hover;
        }
        if (player.GetDoodadController() is Sadle saddle)
            System.Console.WriteLine($"[Riding] stamina {saddle.GetStamina():0.0} of {saddle.GetMaxStamina():0.0}, "
                + $"position {saddle.GetCharacter().transform.position}");
    }

    /// <summary>The creature in front of the player within reach.</summary>
    static Tameable Facing(Player player)
    {
        Vector3 eye = player.transform.position;
        return Character.GetAllCharacters().Select(character => character.GetComponent<Tameable>())
            .FirstOrDefault(tameable => tameable && Vector3.Distance(tameable.transform.position, eye) < Reach
                && Vector3.Dot(tameable.transform.position - eye, player.transform.forward) > 0f);
    }
}
