using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fenvelor.Building
{
    /// <summary>Paints the translucent look on a planned piece's model.</summary>
    internal static class PlanGhost
    {
        /// <summary>
        /// The alpha that plan materials are drawn with; colours keep their own alpha at 1.
        /// </summary>
        internal const float Opacity = 0.38f;

        internal static readonly Color Ready = new(0.81f, 1f, 0.35f, 1f);
        internal static readonly Color Unsupported = new(1f, 0.25f, 0.2f, 1f);
        internal static readonly Color Waiting = new(1f, 0.6f, 0.1f, 1f);

        // One material per texture and look, so a whole plan shares a handful of materials.
        private static readonly Dictionary<(Texture, Look), Material> materials = new();

        // A stripped copy of each model, kept under the hidden holder.
        private static readonly Dictionary<GameObject, GameObject> shapes = new();

        internal enum Look
        {
            Ready,
            Unsupported,
            Waiting,
        }

        /// <summary>
        /// A piece that cannot stand shows as unsupported even when it also waits; only a piece
        /// that stands can show as waiting.
        /// </summary>
        internal static Look Of(bool ready, bool waits)
        {
            if (!ready)
            {
                return Look.Unsupported;
            }
            return waits ? Look.Waiting : Look.Ready;
        }

        // A device without graphics, such as a dedicated server, draws nothing.
        internal static bool Draws => SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;

        private static GameObject holder;
        private static Shader spectral;

        /// <summary>A copy of the model, ready to be parented into a plan.</summary>
        internal static GameObject Make(GameObject prefab, Transform parent)
        {
            // One hidden holder serves both Make and Shape. It survives scene loads and is made
            // again if it was destroyed.
            if (!holder)
            {
                holder = new("Fenvelor plan holder");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            // Made under the inactive holder, so the copy stays inactive and none of the prefab's
            // scripts wake before Strip removes them.
            GameObject clone = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
            clone.name = prefab.name;
            Strip(clone);

            // The snap points keep their world placement, so the ghost lines up with
            // what those pieces actually line up with.
            List<Transform> points = new();
            // Only direct children are checked. They are gathered before the clone moves so they
            // can be re-parented once it is placed.
            for (int index = 0; index < clone.transform.childCount; ++index)
            {
                Transform child = clone.transform.GetChild(index);
                if (child.CompareTag("snappoint"))
                {
                    points.Add(child);
                }
            }

            // The ghost must be on the non-solid piece layer. Otherwise, the player would not be allowed to build it on top of itself.
            int nonSolid = PlanSupport.NonSolid;
            foreach (Transform node in clone.GetComponentsInChildren<Transform>(true))
            {
                node.gameObject.layer = nonSolid;
            }

            clone.transform.SetParent(parent, false);
            clone.transform.localPosition = Vector3.zero;
            clone.transform.localRotation = Quaternion.identity;

            // The prefab's own scale carries its size onto the piece and its ghost alike.
            clone.transform.localScale = prefab.transform.localScale;

            // The world position is kept, so each point stays where it sat on the placed clone but
            // now hangs off the plan's parent.
            foreach (Transform point in points)
            {
                point.SetParent(parent, true);
            }

            // Every new ghost starts in the ready look.
            Paint(clone, Look.Ready);
            return clone;
        }

        /// <summary>What a plan shows of a physical model when it has no visual yet.</summary>
        internal static GameObject Shape(GameObject prefab, Transform parent, Vector3 at, Quaternion rotation)
        {
            if (!holder)
            {
                holder = new("Fenvelor plan holder");
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }

            // One stripped template per prefab; a template that has been destroyed is built again.
            if (!shapes.TryGetValue(prefab, out GameObject shape) || !shape)
            {
                shape = UnityEngine.Object.Instantiate(prefab, holder.transform, false);
                shape.name = prefab.name;
                Strip(shape);

                // With no colliders left, the shape gives overlap queries nothing to find.
                foreach (Collider collider in shape.GetComponentsInChildren<Collider>(true))
                {
                    UnityEngine.Object.DestroyImmediate(collider);
                }

                // Moved to the ghost layer, and no longer offering snap points.
                int unseen = LayerMask.NameToLayer("ghost");
                foreach (Transform node in shape.GetComponentsInChildren<Transform>(true))
                {
                    node.gameObject.layer = unseen;
                    if (node.CompareTag("snappoint"))
                    {
                        node.tag = "Untagged";
                    }
                }

                Paint(shape, Look.Ready);
                shapes[prefab] = shape;
            }

            // Each call hands out a fresh copy, while the template stays under the hidden holder.
            GameObject copy = UnityEngine.Object.Instantiate(shape, parent, false);
            copy.name = prefab.name;
            copy.transform.localPosition = at;
            copy.transform.localRotation = rotation;
            copy.transform.localScale = prefab.transform.localScale;
            return copy;
        }

        /// <summary>Keep only what shows the shape: no smoke, no sound, no wear.</summary>
        private static void Strip(GameObject clone)
        {
            Transform ghostOnly = clone.transform.Find("_GhostOnly");
            if (ghostOnly)
            {
                UnityEngine.Object.DestroyImmediate(ghostOnly.gameObject);
            }

            // A particle system on the root object is not removed here; its component goes in the
            // passes below, since Keep rejects it.
            foreach (ParticleSystem particles in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                if (particles && particles.gameObject != clone)
                {
                    UnityEngine.Object.DestroyImmediate(particles.gameObject);
                }
            }

            // Components lean on each other, so take them out in dependency order until
            // nothing can be taken out.
            for (int pass = 0; pass < 3; ++pass)
            {
                bool removed = false;
                // The reversed order takes later components and deeper children first. A component
                // that another one still requires survives its pass, and at most three passes are
                // made.
                foreach (Component component in clone.GetComponentsInChildren<Component>(true).Reverse())
                {
                    if (component && !Keep(component))
                    {
                        UnityEngine.Object.DestroyImmediate(component);
                        removed |= component;
                    }
                }

                if (!removed)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Anything not listed here is removed by Strip, including every script.
        /// </summary>
        private static bool Keep(Component component)
        {
            if (component is Transform or MeshFilter or MeshRenderer or SkinnedMeshRenderer or LODGroup)
            {
                return true;
            }

            // Solid colliders stay; triggers go.
            return component is Collider collider && !collider.isTrigger;
        }

        /// <summary>Give every renderer on the model the plan shader, keeping its picture.</summary>
        internal static void Paint(GameObject model, Look look)
        {
            if (!Draws)
            {
                return;
            }

            // Renderers on inactive objects are painted too.
            foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                Material[] saved = renderer.sharedMaterials;
                for (int slot = 0; slot < saved.Length; ++slot)
                {
                    // A slot with no material or no _MainTex is keyed by a null texture. Where no
                    // material can be made at all, the original stays.
                    saved[slot] = Ghost(saved[slot] && saved[slot].HasProperty("_MainTex") ? saved[slot].mainTexture : null, look) ?? saved[slot];
                }

                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back.
                renderer.sharedMaterials = saved;

                // A see-through light would cut a hole in the piece's own shadow; what
                // still reaches it comes from real pieces anyway.
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }
        }

        private static Material Ghost(Texture texture, Look look)
        {
            // A cached material that has since been destroyed is built again.
            if (materials.TryGetValue((texture, look), out Material shared) && shared)
            {
                return shared;
            }

            if (!spectral)
            {
                // While the shader is missing, every uncached call looks for it again.
                spectral = Shader.Find("Fenvelor/Hauler spectral");
            }

            Color color = look switch
            {
                Look.Waiting => Waiting,
                Look.Ready => Ready,
                _ => Unsupported,
            };

            // Without the plan shader, fall back to the plain sprite one.
            Material made;
            if (spectral)
            {
                made = new Material(spectral)
                {
                    name = "Fenvelor plan" + (look == Look.Waiting ? " (waiting)" : look == Look.Ready ? "" : " (unsupported)")
                };

                if (texture)
                {
                    made.SetTexture("_MainTex", texture);
                }

                made.SetColor("_Color", color);
                made.SetFloat("_Opacity", Opacity);
                // Multiplying a Color by a float scales alpha too. Ready gives an emission of
                // about (0.097, 0.12, 0.042, 0.12).
                made.SetColor("_EmissionColor", color * 0.12f);
                made.SetColor("_RimColor", color * 0.9f);
            }
            else
            {
                // When this shader is missing as well, null is returned and Paint keeps the
                // original material.
                Shader flat = Shader.Find("Sprites/Default");
                if (!flat)
                {
                    return null;
                }

                // Flat colour: sprites in particular are otherwise painted in their own colours.
                made = new Material(flat)
                {
                    name = "Fenvelor plan (plain)"
                };

                if (texture)
                {
                    made.mainTexture = texture;
                }

                // The opacity rides on the colour's alpha here.
                made.color = new Color(color.r, color.g, color.b, Opacity);
            }

            // Cached under the same key whichever shader was used.
            return materials[(texture, look)] = made;
        }
    }
}
