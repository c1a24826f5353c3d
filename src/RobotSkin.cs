/*
 * Turns a tamed mount into a robot built from primitives, with the on/off state stored as a bool
 * in the object's ZDO. RequestSet writes that flag directly when this client owns the object, or
 * sends an RPC so the owner writes it. A Sync poll every half second compares the flag with
 * m_active and calls Build or Teardown to match. Build hides the mount's skinned meshes, sizes the
 * robot from bone positions, and spawns collider-free cubes and cylinders parented to bones so
 * they follow the animation. Materials come from a static cache keyed by colour and glow that all
 * instances share.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MountTweaks
{
    /// <summary>
    /// A tame Lox (the Ironhauler) transforms into a robot form: red jet-nosed truck body
    /// on blue legs, built from primitives.
    ///
    /// The Lox's SkinnedMeshRenderers are disabled and replaced with a primitive
    /// assembly parented to the original bones, so it animates with the real gait.
    /// </summary>
    public class RobotSkin : MonoBehaviour
    {
        /// <summary>
        /// ZDO flag read by WantsRobot and written by RequestSet, RPC_SetRobot and MarkRobot; the
        /// RPC name is registered in Awake.
        /// </summary>
        const string ZdoKey = "MountTweaks_Robot";
        const string RpcName = "MountTweaks_SetRobot";

        static readonly Color Red = new Color(0.88f, 0.10f, 0.10f);
        static readonly Color Blue = new Color(0.12f, 0.30f, 0.80f);
        static readonly Color Silver = new Color(0.78f, 0.80f, 0.84f);
        static readonly Color Dark = new Color(0.10f, 0.10f, 0.12f);
        static readonly Color Glass = new Color(0.45f, 0.75f, 1.00f);
        static readonly Color Lamp = new Color(1.00f, 0.85f, 0.30f);
        static readonly Color Eye = new Color(0.30f, 0.90f, 1.00f);

        /// <summary>
        /// A cached material is reused only while it still exists; a destroyed one is rebuilt and
        /// overwrites its entry.
        /// </summary>
        static readonly Dictionary<(Color, bool), Material> s_materials = new();
        static Shader s_shader;
        static Shader s_glowShader;
        /// <summary>
        /// Set on the first MakeMaterial call so Shader.Find runs once per process, even when every
        /// search fails and the fallback path is used from then on.
        /// </summary>
        static bool s_shaderSearched;

        ZNetView m_nview;
        Character m_character;
        Tameable m_tameable;

        /// <summary>
        /// m_parts holds every spawned primitive for Teardown to destroy; m_hidden holds the
        /// renderers Build disabled so they can be re-enabled.
        /// </summary>
        readonly List<GameObject> m_parts = new();
        readonly List<Renderer> m_hidden = new();

        bool m_active;
        /// <summary>
        /// Stays false until the first Sync pass ends, so a mount that loads already flagged as a
        /// robot builds without effects or a message.
        /// </summary>
        bool m_synced;
        /// <summary>
        /// First non-saddle skinned material and its layer; Teardown does not clear them, so a
        /// rebuild keeps the values found the first time.
        /// </summary>
        Material m_fallbackBase;
        int m_layer;

        public bool IsRobot => m_active;

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_character = GetComponent<Character>();
            m_tameable = GetComponent<Tameable>();
            // Without a valid view the RPC is not registered and no polling starts, so the skin
            // never builds on this instance.
            if (m_nview == null || !m_nview.IsValid()) return;

            m_nview.Register<bool>(RpcName, RPC_SetRobot);
            // State changes are picked up by polling, so a toggle can take up to half a second to
            // show.
            InvokeRepeating(nameof(Sync), 0.5f, 0.5f);
        }

        bool WantsRobot => m_nview != null && m_nview.IsValid()
            && m_nview.GetZDO().GetBool(ZdoKey, false);

        public void RequestSet(bool on)
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            // Non-owners do not write the ZDO; their request goes to RPC_SetRobot, which writes it
            // on the owner.
            if (m_nview.IsOwner())
                m_nview.GetZDO().Set(ZdoKey, on);
            else
                m_nview.InvokeRPC(RpcName, on);
        }

        /// <summary>
        /// Reads the ZDO flag rather than m_active, so a toggle already written but not yet built
        /// flips back correctly.
        /// </summary>
        public void Toggle() => RequestSet(!WantsRobot);

        /// <summary>
        /// Writes true straight to the given view's ZDO, without RequestSet's owner check or RPC.
        /// </summary>
        public static void MarkRobot(ZNetView nview) => nview.GetZDO().Set(ZdoKey, true);

        void RPC_SetRobot(long sender, bool on)
        {
            // An RPC that reaches a non-owner is ignored; the sender id is not used.
            if (m_nview.IsOwner())
                m_nview.GetZDO().Set(ZdoKey, on);
        }

        void Sync()
        {
            var want = WantsRobot;
            // Only a change between the flag and m_active triggers Build or Teardown; effects play
            // only after the first pass.
            if (want && !m_active)
            {
                Build();
                if (m_synced) PlayTransformFx(true);
            }
            else if (!want && m_active)
            {
                Teardown();
                if (m_synced) PlayTransformFx(false);
            }
            else if (m_active)
            {
                // Keep the Lox meshes hidden if something re-enabled them.
                foreach (var r in m_hidden)
                    if (r) r.enabled = false;
            }
            m_synced = true;
        }

        /// <summary>
        /// Destroying the component restores the mount's renderers and removes the spawned parts.
        /// </summary>
        void OnDestroy() => Teardown();

        /// <summary>Spawns the transform effects above the mount and tells a nearby local player.</summary>
        void PlayTransformFx(bool on)
        {
            // Each effect prefab is looked up by name and skipped if missing; all spawn one unit
            // above the mount's origin.
            foreach (var effectName in new[] { "fx_GP_Activation", "vfx_spawn", "sfx_spawn" })
            {
                var prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(effectName) : null;
                if (prefab) Instantiate(prefab, transform.position + Vector3.up, Quaternion.identity);
            }

            var local = Player.m_localPlayer;
            // The message appears only for a local player within 20 units of the mount.
            if (local && Vector3.Distance(local.transform.position, transform.position) < 20f)
                local.Message(MessageHud.MessageType.Center,
                    on ? "IRONHAULER: TRANSFORM!" : "Ironhauler: back to Lox");
        }

        void Teardown()
        {
            // Null checks skip parts already destroyed, for example together with their parent
            // bone.
            foreach (var p in m_parts)
                if (p) Destroy(p);
            m_parts.Clear();
            foreach (var r in m_hidden)
                if (r) r.enabled = true;
            m_hidden.Clear();
            m_active = false;
        }

        void Build()
        {
            // Clearing first means a rebuild never doubles parts or loses track of hidden
            // renderers.
            Teardown();

            var bones = new Dictionary<string, Transform>();
            // Includes inactive children; when names repeat, the first transform found keeps the
            // name.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (!bones.ContainsKey(t.name)) bones[t.name] = t;
            Transform Bone(string n) => bones.TryGetValue(n, out var t) ? t : null;

            var hip = Bone("Hip");
            var spine1 = Bone("spine1");
            var spine2 = Bone("Spine2");
            var neck = Bone("Neck");
            var head = Bone("Head");
            var attach = Bone("attachpoint");

            // Neck and attachpoint are optional; all four checked bones are required. On failure
            // m_active stays false, so the next Sync tries again and logs again.
            if (!hip || !spine1 || !spine2 || !head)
            {
                Plugin.Log.LogWarning("Ironhauler: Lox skeleton not recognised, skipping robot skin");
                return;
            }

            // The saddle's material is not used as the fallback base.
            var saddle = m_tameable && m_tameable.m_saddle ? m_tameable.m_saddle.transform : null;

            // Hide the Lox body meshes.
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // Saddle renderers are hidden too but are skipped when picking the fallback
                // material and layer.
                bool isSaddle = saddle && r.transform.IsChildOf(saddle);
                if (!m_fallbackBase && !isSaddle)
                {
                    m_fallbackBase = r.sharedMaterial;
                    m_layer = r.gameObject.layer;
                }
                r.enabled = false;
                m_hidden.Add(r);
            }

            Vector3 up = transform.up;

            // Body geometry derived from the bones: length along hip→spine2, height between belly and spine.
            float span = Mathf.Max(0.5f, Vector3.Distance(hip.position, spine2.position));
            Vector3 mid = (hip.position + spine2.position) * 0.5f;
            float top = attach ? attach.position.y - 0.05f : mid.y + 0.35f * span;
            float bottom = mid.y - 0.3f * span;
            // If the attach point sits low, height is held at 0.4 × span.
            float height = Mathf.Max(0.4f * span, top - bottom);
            float width = 0.7f * span;
            float length = 1.35f * span;

            var bodyCenter = new Vector3(mid.x, (top + bottom) * 0.5f, mid.z);
            // Body axis follows the torso (hip→spine2).
            var bodyRot = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(spine2.position - hip.position, up), up);
            // Taken from the projected torso direction, so the body stays level while facing along
            // the spine.
            var bodyFwd = bodyRot * Vector3.forward;
            var bodyRight = bodyRot * Vector3.right;

            // ---- red/blue torso (on the chest bone so it sways with it) ----
            Box(spine1, bodyCenter, bodyRot, new Vector3(width, height, length), Red);
            // The blue skirt's centre is 0.42 × height below the body centre and it is 0.18 ×
            // height tall, so its lower edge reaches 0.51 × height below, just past the red box.
            Box(spine1, bodyCenter - up * (height * 0.42f), bodyRot,
                new Vector3(width * 1.04f, height * 0.18f, length * 1.03f), Blue);

            // ---- jet nose / cab ----
            var nose = bodyCenter + bodyFwd * (length * 0.5f + 0.02f);
            Box(spine1, nose + up * (height * 0.25f), bodyRot, // windshield
                new Vector3(width * 0.85f, height * 0.25f, 0.05f), Glass, glow: true);
            Box(spine1, nose - up * (height * 0.12f), bodyRot, // front panel
                new Vector3(width * 0.75f, height * 0.38f, 0.06f), Silver);
            // The three slats sit at -0.22, -0.12 and -0.02 × height, three centimetres in front
            // of the front panel.
            for (int i = -1; i <= 1; i++) // grille slats
                Box(spine1, nose + bodyFwd * 0.03f + up * (-height * 0.12f + i * height * 0.10f), bodyRot,
                    new Vector3(width * 0.7f, height * 0.03f, 0.04f), Dark);
            foreach (var side in new[] { -1f, 1f }) // headlamps
                Box(spine1, nose + bodyRight * (side * width * 0.4f) - up * (height * 0.30f), bodyRot,
                    new Vector3(width * 0.12f, height * 0.08f, 0.06f), Lamp, glow: true);

            // ---- weapon stacks (exhausts) ----
            foreach (var side in new[] { -1f, 1f })
            {
                // Each stack sits 0.45 × width out to the side, 0.05 × length back, and rises 0.3
                // × span above the top surface.
                var at = bodyCenter + bodyRight * (side * width * 0.45f) - bodyFwd * (length * 0.05f)
                         + up * (height * 0.5f + 0.3f * span);
                Cyl(spine1, at, bodyRot, new Vector3(0.09f * span, 0.3f * span, 0.09f * span), Silver);
                Box(spine1, bodyCenter + bodyRight * (side * (width * 0.5f + 0.01f)) + up * (height * 0.05f),
                    bodyRot, new Vector3(0.03f, height * 0.12f, length * 0.9f), Blue);
            }

            // ---- legs: blue segments with flat robot feet ----
            foreach (var side in new[] { "l", "r" })
            {
                // Front legs attach their wheels to spine1 and back legs to hip; Leg skips a leg
                // whose upper or lower bone is missing.
                Leg(Bone("Frontupperleg." + side), Bone("Frontlowerleg." + side), Bone("Frontfoot." + side), spine1, bodyRot, span, width);
                Leg(Bone("Backupperleg." + side), Bone("Backlowerleg." + side), Bone("Backfoot." + side), hip, bodyRot, span, width);
            }

            // ---- neck + head (facing forward) ----
            if (neck)
                Segment(neck, neck.position, head.position, 0.2f * span, Silver);
            // Head parts follow the head bone but are oriented with the body rotation as it was at
            // build time.
            var headPos = head.position + up * (0.05f * span);
            Box(head, headPos, bodyRot, new Vector3(0.36f * span, 0.38f * span, 0.36f * span), Blue);
            Box(head, headPos + bodyFwd * (0.18f * span) - up * (0.06f * span), bodyRot,
                new Vector3(0.26f * span, 0.18f * span, 0.04f * span), Silver); // face plate
            Box(head, headPos + up * (0.21f * span), bodyRot,
                new Vector3(0.06f * span, 0.06f * span, 0.3f * span), Silver); // head crest
            foreach (var side in new[] { -1f, 1f }) // eyes + ear vents
            {
                Box(head, headPos + bodyFwd * (0.185f * span) + up * (0.07f * span) + bodyRight * (side * 0.08f * span),
                    bodyRot, new Vector3(0.09f * span, 0.04f * span, 0.03f * span), Eye, glow: true);
                Box(head, headPos + bodyRight * (side * 0.20f * span) + up * (0.20f * span), bodyRot,
                    new Vector3(0.04f * span, 0.24f * span, 0.08f * span), Blue);
            }

            m_active = true;
        }

        /// <summary>Blue upper and lower leg segments, a flat dark foot, and a wheel with a silver
        /// hub on the body's flank where the leg joins.</summary>
        void Leg(Transform upper, Transform lower, Transform foot, Transform body, Quaternion bodyRot, float span, float bodyWidth)
        {
            // The upper segment needs both bones; the foot bone only adds the lower segment and
            // the foot.
            if (!upper || !lower) return;
            Segment(upper, upper.position, lower.position, 0.22f * span, Blue);
            if (foot)
            {
                Segment(lower, lower.position, foot.position, 0.18f * span, Blue);
                // flat foot
                Box(foot, foot.position - transform.up * (0.04f * span), transform.rotation,
                    new Vector3(0.26f * span, 0.1f * span, 0.34f * span), Dark);
            }
            // Wheel on the body's flank, level with the upper leg
            var outward = bodyRot * Vector3.right;
            // The wheel goes on whichever side of the body bone the upper leg lies.
            float side = Vector3.Dot(upper.position - body.position, outward) < 0 ? -1f : 1f;
            var along = bodyRot * Vector3.forward;                   // body's front-back axis
            // The hub is placed on the body axis at the leg's front-back position, then raised to
            // the leg's height.
            var hubBase = body.position + Vector3.Project(upper.position - body.position, along);
            hubBase.y = upper.position.y;
            var sideContact = hubBase + outward * (side * (bodyWidth * 0.5f + 0.08f * span));
            // Turning 90° about Z lays the cylinder's long axis sideways so its round face points
            // outward like a wheel.
            var wheelRot = bodyRot * Quaternion.Euler(0f, 0f, 90f);
            // Unity's cylinder is two units tall and one wide, so this wheel is 0.5 × span across
            // and 0.14 × span thick.
            Cyl(body, sideContact, wheelRot, new Vector3(0.5f * span, 0.07f * span, 0.5f * span), Dark);
            Cyl(body, sideContact + outward * (side * 0.08f * span), wheelRot,
                new Vector3(0.22f * span, 0.02f * span, 0.22f * span), Silver);
        }

        void Segment(Transform parent, Vector3 a, Vector3 b, float thickness, Color color)
        {
            var d = b - a;
            // Skips near-zero lengths, where LookRotation has no direction to face.
            if (d.sqrMagnitude < 1e-6f) return;
            var rot = Quaternion.LookRotation(d, transform.up);
            // Length is extended by 30% of the thickness so neighbouring segments overlap at the
            // joints.
            Box(parent, (a + b) * 0.5f, rot, new Vector3(thickness, thickness, d.magnitude + thickness * 0.3f), color);
        }

        void Box(Transform parent, Vector3 pos, Quaternion rot, Vector3 size, Color color, bool glow = false)
            => Part(PrimitiveType.Cube, parent, pos, rot, size, color, glow);

        void Cyl(Transform parent, Vector3 pos, Quaternion rot, Vector3 size, Color color)
            => Part(PrimitiveType.Cylinder, parent, pos, rot, size, color, false);

        void Part(PrimitiveType type, Transform parent, Vector3 pos, Quaternion rot, Vector3 size,
                  Color color, bool glow)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = "Ironhauler_part";
            // DestroyImmediate removes the collider at once, so the part has no collision for the
            // mount or players.
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.layer = m_layer;
            go.transform.SetPositionAndRotation(pos, rot);
            go.transform.localScale = size;
            // worldPositionStays keeps the pose set above, so callers give world coordinates.
            go.transform.SetParent(parent, true);
            // sharedMaterial assigns the cached material itself, so every part of one colour
            // shares it.
            go.GetComponent<Renderer>().sharedMaterial = MakeMaterial(color, glow, m_fallbackBase);
            m_parts.Add(go);
        }

        internal static Material MakeMaterial(Color color, bool glow, Material fallbackBase)
        {
            if (s_materials.TryGetValue((color, glow), out var existing) && existing)
                return existing;

            if (!s_shaderSearched)
            {
                s_shaderSearched = true;
                // Lit shaders are tried first; Unlit/Color is the last lit-path choice and the
                // first glow choice.
                foreach (var name in new[] { "Standard", "Legacy Shaders/Diffuse", "Unlit/Color" })
                {
                    s_shader = Shader.Find(name);
                    if (s_shader) break;
                }
                foreach (var name in new[] { "Unlit/Color", "Legacy Shaders/Self-Illumin/Diffuse" })
                {
                    s_glowShader = Shader.Find(name);
                    if (s_glowShader) break;
                }
                Plugin.Log.LogInfo($"Ironhauler shader: {(s_shader ? s_shader.name : "fallback to Lox material")}, glow: {(s_glowShader ? s_glowShader.name : "none")}");
            }

            Material mat;
            // With no lit shader, the Lox material is copied and given a white texture so the
            // colour tint shows plainly.
            if (glow && s_glowShader)
            {
                mat = new Material(s_glowShader);
            }
            else if (s_shader)
            {
                mat = new Material(s_shader);
            }
            else
            {
                mat = new Material(fallbackBase);
                mat.mainTexture = Texture2D.whiteTexture;
            }
            mat.color = color;
            // Gloss, metal and emission are set only on shaders that expose those properties.
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.55f);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0.35f);
            if (glow && mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                // Emission at 1.5 × the base colour makes glow parts brighter than their diffuse
                // colour.
                mat.SetColor("_EmissionColor", color * 1.5f);
            }

            s_materials[(color, glow)] = mat;
            return mat;
        }
    }
}
