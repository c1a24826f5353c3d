using System;
using System.IO;
using System.Linq;
using MountTweaks;
using UnityEngine;
using Xunit;

// The tests share the game's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The game as the example runs it, started once per test process, as a second Awake would patch twice.</summary>
static class Game
{
    internal static readonly string LoadLog;
    static readonly Plugin s_plugin;

    static Game()
    {
        Plugin plugin = null;
        LoadLog = Output(() => plugin = Program.Start());
        s_plugin = plugin;
    }

    internal static string Output(Action action)
    {
        TextWriter console = System.Console.Out;
        var output = new StringWriter();
        System.Console.SetOut(output);
        action();
        System.Console.SetOut(console);
        return output.ToString();
    }

    /// <summary>Runs the lines through the example, a second each, and returns what it printed.</summary>
    internal static string Run(params string[] lines) => Output(() => Array.ForEach(lines, Program.Second));

    /// <summary>No creature but the player, at the origin, the host, with the settings that the .cfg file gives.</summary>
    internal static Player Reset()
    {
        foreach (Character character in Character.GetAllCharacters().Where(c => !c.IsPlayer()).ToArray())
            UnityEngine.Object.Destroy(character.gameObject);
        s_plugin.Config.Reload();
        ZNet.instance.m_isServer = true;
        ZNet.instance.m_isAdmin = false;
        InventoryGui.Hide();
        TextInput.Hide();
        Player.m_localPlayer.transform.position = Vector3.zero;
        return Player.m_localPlayer;
    }

    /// <summary>A Lox made by Ctrl+F9, a second old.</summary>
    internal static Character Spawn(bool robot = true)
    {
        Plugin.SpawnAsRobot.Value = robot;
        Run("LeftControl+F9");
        Plugin.SpawnAsRobot.Value = true;
        return Character.GetAllCharacters().Last();
    }
}
