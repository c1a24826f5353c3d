// Stand-in for the game that MountTweaks patches, which can't be had here: only the members that the plugin,
// its example and its tests call, with the game's own behaviour that the patches wrap (taming, saddles,
// riding, stamina, containers) done plainly. Its network is one process: a remote call runs as the peer
// that receives it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The peer that the code runs as: the local one, or the receiver of a remote call.</summary>
    public long m_uid = 1;
    public List<long> m_peers = new() { 1 };
    public bool m_isServer, m_isAdmin;

    void Awake() => instance = this;

    public bool LocalPlayerIsAdminOrHost() => m_isServer || m_isAdmin;

    internal void RunAs(long peer, Action action)
    {
        long self = m_uid;
        m_uid = peer;
        action();
        m_uid = self;
    }
}

public class ZDO
{
    public long m_owner;
    readonly Dictionary<int, bool> m_bools = new();

    /// <summary>
    /// These keys come from string.GetHashCode, which .NET seeds anew in each process, so they
    /// match only within one run. The game's keys stay the same from run to run.
    /// </summary>
    public void Set(string name, bool value) => Set(name.GetHashCode(), value);

    public void Set(int hash, bool value) => m_bools[hash] = value;

    public bool GetBool(string name, bool defaultValue) => GetBool(name.GetHashCode(), defaultValue);

    public bool GetBool(int hash, bool defaultValue) => m_bools.TryGetValue(hash, out bool value) ? value : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetHashCode();
}

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    readonly Dictionary<string, Delegate> m_rpcs = new();
    ZDO m_zdo;

    void Awake() => m_zdo = new ZDO { m_owner = ZNet.instance.m_uid };

    public bool IsValid() => m_zdo != null;

    public bool IsOwner() => m_zdo.m_owner == ZNet.instance.m_uid;

    public ZDO GetZDO() => m_zdo;

    public void Register<T>(string name, Action<long, T> function) => m_rpcs[name] = function;

    /// <summary>Calls the method on the owner of the ZDO.</summary>
    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo.m_owner, method, parameters);

    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        ZNet net = ZNet.instance;
        object[] arguments = parameters.Prepend(net.m_uid).ToArray();
        foreach (long peer in target == Everybody ? net.m_peers.ToArray() : new[] { target })
        {
            if (m_rpcs.TryGetValue(method, out Delegate function))
                net.RunAs(peer, () => function.DynamicInvoke(arguments));
        }
    }
}

/// <summary>Holds the game's prefabs under an inactive root, so that they never wake.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    readonly Dictionary<string, GameObject> m_prefabs = new();
    GameObject m_root;

    void Awake()
    {
        instance = this;
        m_root = new GameObject("_Prefabs");
        m_root.SetActive(false);
        Lox();
        Container cart = Prefab("Cart").AddComponent<Container>();
        cart.m_name = "Cart";
        cart.m_width = 6;
        cart.m_height = 3;
        cart.m_bkg = Child(cart.transform, "CartBkg", Vector3.zero);
        cart.m_openEffects = Child(cart.transform, "sfx_cart_open", Vector3.zero);
        cart.m_closeEffects = Child(cart.transform, "sfx_cart_close", Vector3.zero);
        foreach (string effect in new[] { "fx_GP_Activation", "vfx_spawn", "sfx_spawn" })
            Prefab(effect);
    }

    public GameObject GetPrefab(string name) => m_prefabs.GetValueOrDefault(name);

    GameObject Prefab(string name) => m_prefabs[name] = Child(m_root.transform, name, Vector3.zero);

    static GameObject Child(Transform parent, string name, Vector3 at)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = at;
        return go;
    }

    static Transform Bone(Transform parent, string name, float x, float y, float z) =>
        Child(parent, name, new Vector3(x, y, z)).transform;

    /// <summary>A Lox standing on four legs, facing +z, with a skinned body and an unshown saddle.</summary>
    void Lox()
    {
        GameObject lox = Prefab("Lox");
        lox.AddComponent<ZNetView>();
        lox.AddComponent<Character>().m_name = "$enemy_lox";
        lox.AddComponent<MonsterAI>();
        Tameable tameable = lox.AddComponent<Tameable>();
        var skin = new Material(Shader.Find("Standard")) { name = "lox" };
        Child(lox.transform, "Body", Vector3.zero).AddComponent<SkinnedMeshRenderer>().sharedMaterial = skin;
        Transform hip = Bone(lox.transform, "Hip", 0f, 2.2f, -1f);
        Transform spine1 = Bone(hip, "spine1", 0f, 0.1f, 0.9f);
        Transform spine2 = Bone(spine1, "Spine2", 0f, 0.1f, 0.9f);
        Bone(Bone(spine2, "Neck", 0f, 0.3f, 0.6f), "Head", 0f, 0.3f, 0.6f);
        Bone(spine1, "attachpoint", 0f, 0.8f, 0f);
        foreach ((string side, float x) in new[] { ("l", -0.6f), ("r", 0.6f) })
        {
            foreach ((string end, Transform body) in new[] { ("Front", spine2), ("Back", hip) })
            {
                Transform upper = Bone(body, end + "upperleg." + side, x, -0.3f, 0f);
                Bone(Bone(upper, end + "lowerleg." + side, 0f, -0.9f, 0.1f), end + "foot." + side, 0f, -0.8f, -0.1f);
            }
        }
        GameObject saddle = Child(lox.transform, "Saddle", new Vector3(0f, 3f, -0.1f));
        saddle.SetActive(false);
        saddle.AddComponent<SkinnedMeshRenderer>().sharedMaterial = new Material(skin) { name = "saddle" };
        tameable.m_saddle = saddle.AddComponent<Sadle>();
    }
}

public class Character : MonoBehaviour
{
    static readonly List<Character> s_characters = new();
    public string m_name = "";
    public float m_walkSpeed = 1f, m_speed = 2f, m_runSpeed = 4f;
    public bool m_tamed, m_dead, m_swimming;
    /// <summary>The controls: the direction to move in, and the gait.</summary>
    public Vector3 m_moveDir;
    public bool m_run;
    public Action m_onDeath;
    internal Humanoid m_rider;

    void Awake() => s_characters.Add(this);

    void OnDestroy() => s_characters.Remove(this);

    protected virtual void Update() => UpdateWalking(Time.deltaTime);

    public static List<Character> GetAllCharacters() => s_characters;

    /// <summary>Moves by the speed of the gait that the controls ask for.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWalking(float dt)
    {
        float speed = m_run ? m_runSpeed : m_speed;
        transform.position += m_moveDir.normalized * (speed * dt);
    }

    public bool IsTamed() => m_tamed;

    public bool IsPlayer() => this is Player;

    public bool HaveRider() => m_rider;

    public bool IsDead() => m_dead;

    /// <summary>Runs m_onDeath, then takes the dead character out of the world.</summary>
    public void OnDeath()
    {
        m_onDeath?.Invoke();
        Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance)
            MessageHud.instance.ShowMessage(type, msg);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal Sadle m_doodadController;

    /// <summary>A rider moves with its mount; otherwise the player walks.</summary>
    protected override void Update()
    {
        if (m_doodadController)
            transform.position = m_doodadController.transform.position;
        else
            base.Update();
    }

    public MonoBehaviour GetDoodadController() => m_doodadController ? m_doodadController : null;
}

public class MonsterAI : MonoBehaviour
{
    public void MakeTame() => GetComponent<Character>().m_tamed = true;
}

public class Tameable : MonoBehaviour
{
    public Sadle m_saddle;
    public bool m_hungry;
    Character m_character;
    ZNetView m_nview;

    void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<bool>("SetSaddle", RPC_SetSaddle);
        if (m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false))
            m_saddle.gameObject.SetActive(true);
    }

    void RPC_SetSaddle(long sender, bool enabled) => m_saddle.gameObject.SetActive(enabled);

    public bool IsTamed() => m_character.IsTamed();

    /// <summary>Hold does nothing, alt renames, and otherwise a tamed animal is petted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
            return false;
        if (alt)
        {
            TextInput.RequestText("$hud_rename");
            return true;
        }
        if (!IsTamed())
            return false;
        user.Message(MessageHud.MessageType.Center, Localization.instance.Localize(m_character.m_name + " $hud_tamelove"));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(IsTamed()
        ? m_character.m_name + " ( $hud_tame )\n[E] $hud_pet\n[Shift+E] $hud_rename"
        : m_character.m_name);
}

public class Sadle : MonoBehaviour
{
    public float m_maxStamina = 100f, m_staminaRegen = 2f, m_staminaRegenHungry = 1f;
    public float m_runStaminaDrain = 10f, m_swimStaminaDrain = 20f;
    Character m_character;
    float m_stamina;
    bool m_staminaUsed;

    void Awake()
    {
        m_character = transform.parent.GetComponent<Character>();
        m_stamina = GetMaxStamina();
    }

    public Character GetCharacter() => m_character;

    public float GetStamina() => m_stamina;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxStamina() => m_maxStamina;

    /// <summary>The user rides the mount.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold)
            return false;
        m_character.m_rider = user;
        if (user is Player player)
            player.m_doodadController = this;
        return true;
    }

    void Update()
    {
        if (m_character.HaveRider())
            UpdateRiding(Time.deltaTime);
        UpdateStamina(Time.deltaTime);
    }

    /// <summary>Hands the rider's controls to the mount, which can't run with no stamina left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRiding(float dt)
    {
        Character rider = m_character.m_rider;
        m_character.m_moveDir = rider.m_moveDir;
        m_character.m_run = rider.m_run && m_stamina > 0f;
        float drain = m_character.m_swimming ? m_swimStaminaDrain
            : m_character.m_run && m_character.m_moveDir.sqrMagnitude > 0f ? m_runStaminaDrain : 0f;
        if (drain <= 0f)
            return;
        m_stamina = MathF.Max(0f, m_stamina - drain * dt);
        m_staminaUsed = true;
    }

    /// <summary>Regains stamina in a frame in which none was used.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStamina(float dt)
    {
        if (m_staminaUsed)
        {
            m_staminaUsed = false;
            return;
        }
        float regen = m_character.GetComponent<Tameable>().m_hungry ? m_staminaRegenHungry : m_staminaRegen;
        m_stamina = MathF.Min(GetMaxStamina(), m_stamina + regen * dt);
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "Container";
    public int m_width = 3, m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public ZNetView m_rootObjectOverride;
    public GameObject m_bkg, m_openEffects, m_closeEffects;
    Inventory m_inventory;

    /// <summary>The inventory lives on the override's network view where one is set, else on its own.</summary>
    void Awake()
    {
        ZNetView nview = m_rootObjectOverride ? m_rootObjectOverride : GetComponent<ZNetView>();
        if (nview && nview.GetZDO() != null)
            m_inventory = new Inventory(m_width, m_height);
    }

    public Inventory GetInventory() => m_inventory;

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_inventory == null)
            return false;
        InventoryGui.Show(this);
        return true;
    }

    /// <summary>Takes every item out and leaves it in the world where the container stands.</summary>
    void DropAllItems()
    {
        foreach (GameObject item in m_inventory.m_items)
        {
            item.transform.position = transform.position;
            item.SetActive(true);
        }
        m_inventory.m_items.Clear();
    }
}

public class Inventory
{
    internal readonly int m_width, m_height;
    internal readonly List<GameObject> m_items = new();

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int NrOfItems() => m_items.Count;

    /// <summary>Takes the item out of the world while a slot is free.</summary>
    public bool AddItem(GameObject item)
    {
        if (m_items.Count >= m_width * m_height)
            return false;
        item.SetActive(false);
        m_items.Add(item);
        return true;
    }
}

public static class InventoryGui
{
    static Container s_container;

    public static bool IsVisible() => s_container;

    public static void Show(Container container)
    {
        s_container = container;
        Inventory inventory = container.GetInventory();
        string items = inventory.NrOfItems() == 0 ? "no items" : string.Join(", ", inventory.m_items.Select(item => item.name));
        System.Console.WriteLine($"[Inventory] {container.m_name} {inventory.m_width} x {inventory.m_height} "
            + $"({container.m_bkg?.name ?? "plain"} background): {items}");
    }

    public static void Hide()
    {
        if (s_container)
            System.Console.WriteLine("[Inventory] closed");
        s_container = null;
    }
}

public static class TextInput
{
    static string s_topic;

    public static bool IsVisible() => s_topic != null;

    public static void RequestText(string topic)
    {
        s_topic = topic;
        System.Console.WriteLine("[TextInput] " + Localization.instance.Localize(topic));
    }

    public static void Hide() => s_topic = null;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_hasFocus;

    void Awake() => instance = this;

    public bool HasFocus() => m_hasFocus;
}

public static class Console
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public static class Menu
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center }

    public static MessageHud instance;

    void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine("[HUD] " + text);
}

public class Localization
{
    public static readonly Localization instance = new();
    static readonly Dictionary<string, string> s_english = new()
    {
        ["$enemy_lox"] = "Lox", ["$hud_tame"] = "Tame", ["$hud_pet"] = "Pet",
        ["$hud_rename"] = "Rename", ["$hud_tamelove"] = "is happy",
    };

    /// <summary>Puts the English for each $word of the game's texts.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$\w+", word => s_english.GetValueOrDefault(word.Value, word.Value));
}
