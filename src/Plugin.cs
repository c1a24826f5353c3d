/*
 * BepInEx entry point. Awake binds the config entries and then applies every Harmony patch in the
 * assembly. The patches and LoxPack read each entry's Value at the moment they use it, but a
 * pack's name and size are read only once, when it is built. Update polls the shortcuts each frame
 * in a fixed order (spawn, then transform, then open), and at most one action runs per frame.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace MountTweaks;

[BepInPlugin(Guid, Name, Version)]
public class Plugin : BaseUnityPlugin
{
    public const string Guid = "lorvefen.MountTweaks";
    public const string Name = "MountTweaks";
    public const string Version = "1.0.0";
    /// <summary>
    /// Static so that the patch classes and LoxPack can read them without a plugin instance.
    /// </summary>
    internal static ConfigEntry<float> MaxStamina, StaminaRegen, RunStaminaDrain, SwimStaminaDrain;
    internal static ConfigEntry<float> WalkSpeed, RunSpeed, RobotSpeed;
    internal static ConfigEntry<KeyboardShortcut> TransformKey, SpawnKey;
    internal static ConfigEntry<bool> SpawnAsRobot;
    internal static ConfigEntry<bool> EasyMountEnabled;
    internal static ConfigEntry<bool> PackEnabled;
    internal static ConfigEntry<int> PackWidth, PackHeight;
    internal static ConfigEntry<string> PackName;
    internal static ConfigEntry<KeyboardShortcut> OpenPackKey;
    /// <summary>
    /// Set in Awake; nothing in Plugin writes to it after startup.
    /// </summary>
    internal static ManualLogSource Log;

    void Awake()
    {
        // One 0 to 10 range is shared by every multiplier; BepInEx clamps values outside it.
        AcceptableValueRange<float> multiplierRange = new AcceptableValueRange<float>(0f, 10f);
        MaxStamina = Config.Bind("Stamina", "MaxStaminaMultiplier", 2f,
            new ConfigDescription("Multiplier for the mount's max stamina.", multiplierRange));
        StaminaRegen = Config.Bind("Stamina", "RegenMultiplier", 1.5f,
            new ConfigDescription("Multiplier for the mount's stamina regeneration (fed and hungry).", multiplierRange));
        RunStaminaDrain = Config.Bind("Stamina", "RunDrainMultiplier", 0.5f,
            new ConfigDescription("Multiplier for stamina used while running. 0 = infinite sprint.", multiplierRange));
        SwimStaminaDrain = Config.Bind("Stamina", "SwimDrainMultiplier", 0.5f,
            new ConfigDescription("Multiplier for stamina used while swimming. 0 = never drowns.", multiplierRange));
        WalkSpeed = Config.Bind("Speed", "WalkSpeedMultiplier", 1.25f,
            new ConfigDescription("Multiplier for walk/trot speed while ridden.", multiplierRange));
        RunSpeed = Config.Bind("Speed", "RunSpeedMultiplier", 1.5f,
            new ConfigDescription("Multiplier for run speed while ridden.", multiplierRange));
        RobotSpeed = Config.Bind("Ironhauler", "RobotSpeedMultiplier", 1.2f,
            new ConfigDescription("Extra speed multiplier while riding a Lox in Ironhauler (robot) form.", multiplierRange));
        TransformKey = Config.Bind("Ironhauler", "TransformKey",
            new KeyboardShortcut(KeyCode.F9),
            "Toggle robot form on the Lox you ride, or the nearest tamed Lox.");
        SpawnKey = Config.Bind("Ironhauler", "SpawnKey",
            new KeyboardShortcut(KeyCode.F9, KeyCode.LeftControl),
            "Spawn a tamed, saddled Lox in front of you. Only works for the host/single player or server admins.");
        SpawnAsRobot = Config.Bind("Ironhauler", "SpawnAsRobot", true, "Spawned Lox start in Ironhauler form.");
        EasyMountEnabled = Config.Bind("General", "EasyMount", true,
            "E anywhere on a saddled mount rides it, instead of petting it. Shift+E still renames.");
        PackEnabled = Config.Bind("Saddlebags", "Enabled", true,
            "Tamed, saddled Lox carry saddlebags with a cart-like inventory.");
        PackWidth = Config.Bind("Saddlebags", "Width", 6, new ConfigDescription("Inventory columns (cart is 6).",
            new AcceptableValueRange<int>(1, 8)));
        PackHeight = Config.Bind("Saddlebags", "Height", 3, new ConfigDescription("Inventory rows (cart is 3).",
            new AcceptableValueRange<int>(1, 6)));
        PackName = Config.Bind("Saddlebags", "Name", "Saddlebags", "Name shown on hover and in the inventory panel.");
        OpenPackKey = Config.Bind("Saddlebags", "OpenKey", new KeyboardShortcut(KeyCode.G),
            "Open the saddlebags of the Lox you ride, or the nearest one. E on the bags works too.");
        Log = Logger;
        // The Guid is the Harmony id, and PatchAll applies every [HarmonyPatch] class in this
        // assembly.
        new Harmony(Guid).PatchAll();
        Logger.LogInfo(Name + " " + Version + " loaded");
    }

    void Update()
    {
        Player player = Player.m_localPlayer;
        // Nothing runs while dead, chatting, in the console, text input, menu or inventory, so
        // typing G or F9 does not trigger actions.
        if (!player || player.IsDead() || IsTyping())
            return;
        if (SpawnKey.Value.IsDown())
        {
            SpawnLox(player);
            return;
        }
        if (TransformKey.Value.IsDown())
        {
            RobotSkin target = FindTargetLox(player);
            if (target)
                target.Toggle();
            else
                player.Message(MessageHud.MessageType.Center, "No tamed Lox nearby");
            return;
        }
        if (OpenPackKey.Value.IsDown())
        {
            RobotSkin target = FindTargetLox(player);
            // The pack can be missing when Attach returned early, for example when the Lox had no
            // ZDO.
            LoxPack pack = target ? target.GetComponent<LoxPack>() : null;
            if (pack && pack.IsAvailable)
                pack.Open(player);
            else
                player.Message(MessageHud.MessageType.Center, "No saddled Lox nearby");
        }
    }

    static bool IsTyping()
    {
        return (Chat.instance && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible()
               || Menu.IsVisible() || InventoryGui.IsVisible();
    }

    static RobotSkin FindTargetLox(Player player)
    {
        // The Lox being ridden takes priority over any closer tamed Lox nearby.
        if (player.GetDoodadController() is Sadle saddle)
        {
            RobotSkin mine = saddle.GetCharacter().GetComponent<RobotSkin>();
            if (mine)
                return mine;
        }
        RobotSkin best = null;
        // Only targets strictly closer than 8 units qualify, and the nearest one wins; with Lox at
        // 6 and 3 units the result is the one at 3.
        float bestDist = 8f;
        foreach (Character character in Character.GetAllCharacters())
        {
            if (!character.IsTamed())
                continue;
            // The Awake patch adds RobotSkin only to Lox-named tames with a saddle, so this filter
            // narrows the search to those.
            RobotSkin skin = character.GetComponent<RobotSkin>();
            if (!skin)
                continue;
            float dist = Vector3.Distance(character.transform.position, player.transform.position);
            if (dist < bestDist)
            {
                bestDist = dist;
                best = skin;
            }
        }
        return best;
    }

    static void SpawnLox(Player player)
    {
        // Only the host or admins may spawn; everyone else gets a message and nothing spawns.
        if (!ZNet.instance || !ZNet.instance.LocalPlayerIsAdminOrHost())
        {
            player.Message(MessageHud.MessageType.Center, "Lox spawn: only host or admins");
            return;
        }
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Lox") : null;
        if (!prefab)
            return;
        Vector3 forward = player.transform.forward;
        // Placed 5 units ahead and 1 up, turned by LookRotation(-forward) to face the player.
        GameObject go = Object.Instantiate(prefab, player.transform.position + forward * 5f + Vector3.up,
            Quaternion.LookRotation(-forward));
        ZNetView nview = go.GetComponent<ZNetView>();
        go.GetComponent<MonsterAI>().MakeTame();
        // The same ZDO flag that LoxPack.UpdateVisibility reads, so the bags show on its next
        // poll; the SetSaddle RPC goes to every peer.
        nview.GetZDO().Set(ZDOVars.s_haveSaddleHash, true);
        nview.InvokeRPC(ZNetView.Everybody, "SetSaddle", true);
        if (SpawnAsRobot.Value)
            RobotSkin.MarkRobot(nview);
        player.Message(MessageHud.MessageType.Center, "Tamed Lox ready - press E to ride");
    }
}
