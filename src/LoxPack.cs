/*
 * Puts a saddlebag inventory on a Lox that can carry a saddle. Attach adds at most one component
 * per networked creature, and Build then sizes two bag colliders with cube visuals from the
 * creature's bones. It also adds a Container that borrows the cart's panel art and sounds. A poll
 * once a second turns the bags on or off from the config, the tamed state and the networked saddle
 * flag, and IsAvailable and the open key follow that state. When the Lox dies, only the client
 * that owns its network view drops the contents.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MountTweaks;

/// Gives a saddled, tamed Lox a cart-like inventory, modelled as saddlebags.
/// The container is a child of the Lox and uses the Lox's network view, so it
/// lives with the Lox. Opening and closing is Container's job.
public class LoxPack : MonoBehaviour
{
    static readonly Color Leather = new Color(0.58f, 0.38f, 0.2f);
    static readonly Color Strap = new Color(0.18f, 0.11f, 0.06f);
    static readonly Color Buckle = new Color(0.78f, 0.8f, 0.84f);
    /// <summary>
    /// Looked up by reflection with no parameters; if the lookup yields null, DropContents skips
    /// the call through the null-conditional Invoke.
    /// </summary>
    static readonly MethodInfo s_dropAll = AccessTools.Method(typeof(Container), "DropAllItems", System.Type.EmptyTypes);

    ZNetView m_nview;
    Character m_character;
    Container m_container;
    readonly List<Collider> m_colliders = new List<Collider>();
    readonly List<Renderer> m_renderers = new List<Renderer>();
    /// <summary>
    /// Starts true because the pieces are built enabled, so the first poll hides them when the Lox
    /// does not qualify.
    /// </summary>
    bool m_shown = true;

    internal static void Attach(Tameable tameable)
    {
        ZNetView nview = tameable.GetComponent<ZNetView>();
        // A ZDO is required because the container works through this view, and the
        // existing-component check stops a second Awake from stacking another pack.
        if (!nview || nview.GetZDO() == null || tameable.GetComponent<LoxPack>())
            return;
        tameable.gameObject.AddComponent<LoxPack>().Build(nview);
    }

    void Build(ZNetView nview)
    {
        m_nview = nview;
        m_character = GetComponent<Character>();

        Transform hip = null, chest = null, attach = null;
        foreach (Transform t in GetComponentsInChildren<Transform>(true))
        {
            if (t.name == "Hip")
                hip = t;
            else if (t.name == "Spine2")
                chest = t;
            else if (t.name == "attachpoint")
                attach = t;
        }
        SkinnedMeshRenderer smr = GetComponentInChildren<SkinnedMeshRenderer>(true);
        Material material = smr ? smr.sharedMaterial : null;

        Transform self = transform;
        // Hip-to-chest distance floored at 0.5, or 1.5 when either bone is missing; for a distance
        // of 1.2, sideOffset is 0.38*1.2+0.3 = 0.756.
        float torso = hip && chest ? Mathf.Max(0.5f, Vector3.Distance(hip.position, chest.position)) : 1.5f;
        Vector3 anchor = attach ? attach.position : self.position + self.up * 2.5f;

        GameObject root = new GameObject("MountTweaks_Pack");
        // Unity defers Awake on an inactive object, so the Container added below starts only at
        // SetActive(true), after its name, size and override are set.
        root.SetActive(false);
        root.layer = gameObject.layer;
        root.transform.SetParent(self, false);
        // Half a unit behind and 0.7 below the anchor, which is the attachpoint bone or 2.5 above
        // the Lox's origin.
        root.transform.position = anchor - self.forward * 0.5f - self.up * 0.7f;
        root.transform.rotation = self.rotation;

        float sideOffset = 0.38f * torso + 0.3f;
        // -1 is one flank and +1 the other; side also mirrors the bag offset and the buckle x.
        foreach (float side in new float[] { -1f, 1f })
        {
            GameObject bag = new GameObject("Saddlebag");
            bag.layer = root.layer;
            bag.transform.SetParent(root.transform, false);
            bag.transform.localPosition = new Vector3(side * sideOffset, 0f, 0f);

            BoxCollider box = bag.AddComponent<BoxCollider>();
            // Same size as the leather block drawn at the bag's centre, so the clickable area
            // matches what is seen.
            box.size = new Vector3(0.5f, 0.7f, 0.9f);
            m_colliders.Add(box);

            Visual(bag.transform, Vector3.zero, new Vector3(0.5f, 0.7f, 0.9f), Leather, material);
            Visual(bag.transform, new Vector3(0f, 0.38f, 0f), new Vector3(0.54f, 0.08f, 0.94f), Strap, material);
            foreach (float z in new float[] { -0.25f, 0.25f })
            {
                Visual(bag.transform, new Vector3(0f, 0f, z), new Vector3(0.53f, 0.72f, 0.07f), Strap, material);
                Visual(bag.transform, new Vector3(side * 0.27f, 0.1f, z), new Vector3(0.03f, 0.08f, 0.08f), Buckle, material);
            }
        }

        m_container = root.AddComponent<Container>();
        m_container.m_name = Plugin.PackName.Value;
        m_container.m_width = Plugin.PackWidth.Value;
        m_container.m_height = Plugin.PackHeight.Value;
        m_container.m_privacy = Container.PrivacySetting.Public;
        m_container.m_rootObjectOverride = nview;
        // Cart background and sounds, so the panel reads as a cart's.
        GameObject cart = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Cart") : null;
        // If the cart prefab or its container is not found, the pack keeps the Container's default
        // background and effects.
        Container donor = cart ? cart.GetComponentInChildren<Container>(true) : null;
        if (donor)
        {
            m_container.m_bkg = donor.m_bkg;
            m_container.m_openEffects = donor.m_openEffects;
            m_container.m_closeEffects = donor.m_closeEffects;
        }
        root.SetActive(true);

        if (m_character)
            m_character.m_onDeath += DropContents;
        // Runs at once and then every second; visibility follows polled state rather than events.
        InvokeRepeating(nameof(UpdateVisibility), 0f, 1f);
    }

    void Visual(Transform parent, Vector3 localPos, Vector3 size, Color color, Material fallback)
    {
        GameObject block = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The cube's own collider is removed at once so that only the BoxColliders in m_colliders,
        // which are toggled with visibility, take hits or interaction.
        Object.DestroyImmediate(block.GetComponent<Collider>());
        block.layer = parent.gameObject.layer;
        block.transform.SetParent(parent, false);
        block.transform.localPosition = localPos;
        block.transform.localScale = size;
        Renderer r = block.GetComponent<Renderer>();
        r.sharedMaterial = RobotSkin.MakeMaterial(color, false, fallback);
        m_renderers.Add(r);
    }

    void UpdateVisibility()
    {
        // The saddle check reads the bool in the Lox's ZDO, so it tracks the networked value
        // rather than a local object.
        bool show = Plugin.PackEnabled.Value && m_nview && m_nview.IsValid() && m_character
                    && m_character.IsTamed() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false);
        // Components are touched only on a change of state, and destroyed pieces are skipped by
        // the null checks.
        if (show == m_shown)
            return;
        m_shown = show;
        foreach (Collider c in m_colliders)
        {
            if (c)
                c.enabled = show;
        }
        foreach (Renderer r in m_renderers)
        {
            if (r)
                r.enabled = show;
        }
    }

    /// <summary>
    /// The open key in Plugin requires this; a hidden or missing container cannot be opened.
    /// </summary>
    public bool IsAvailable => m_shown && m_container;

    public void Open(Player player)
    {
        // Same call as pressing E on the bags, with hold and alt both false.
        m_container.Interact(player, false, false);
    }

    void DropContents()
    {
        // Clients that do not own the Lox's network view return here, so the owner's client does
        // the drop.
        if (!m_container || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        Inventory inventory = m_container.GetInventory();
        // An empty or missing inventory skips the reflected call.
        if (inventory != null && inventory.NrOfItems() > 0)
            s_dropAll?.Invoke(m_container, null);
    }
}
