/*
 * Keeps a copy of the weapon stored at a guard's post beside its spirit model and animates it
 * every frame. Update polls every half second: the spirit's owner writes the weapon as a
 * prefab|variant|quality string onto the spirit's ZDO, and every client with a screen rebuilds the
 * copy when that string changes. Show strips the copied model, seats and scales it through
 * GuardWeaponPose, splits a pair over two holders and picks strike and shot motions. Swing and
 * Shoot only record a start time and a target. LateUpdate then layers the shot, the reload and the
 * strike over an idle sway and writes both holders' transforms.
 */
using Jotunn.Managers;
using UnityEngine;

namespace Fenvelor.Guarding
{
    // Shows a Hearthguard the weapon stored at its post, split over both hands when the
    // model holds a pair, swung with each strike and drawn and reloaded for each shot.
    internal sealed class GuardWeaponVisual : MonoBehaviour
    {
        // The weapon travels on the spirit's own object as one string: weapon prefab,
        // model variant, item quality.
        internal const string LookKey = "fenvelor.guard.weapon.look.v1";
        /// <summary>
        /// Name given to the right-hand holder object that Show creates under the spirit model.
        /// </summary>
        internal const string HolderName = "FenvelorWeapon";

        // The idle sway: how far it bobs, how many degrees it turns, and how long one
        // cycle takes.
        internal const float Bob = 0.02f;
        internal const float Sway = 3f;
        internal const float Period = 4.5f;

        // The current strike.
        private float length;
        /// <summary>
        /// Distance from the swing pivot to the struck point, returned by GuardWeaponSwing.Frame
        /// and passed to the pose so the strike can reach it.
        /// </summary>
        private float distance;
        private float swingStart;
        private bool heavy;
        private bool swinging;
        private bool trailing;
        /// <summary>
        /// Counts every strike started. It picks the next motion and, with a pair, which hand
        /// strikes.
        /// </summary>
        private int swings;

        // The second weapon of a pair, held in the left hand.
        private Transform other;
        private Vector3 otherRest;
        private MeleeWeaponTrail[] otherTrails;
        private float otherLength;
        private bool left;

        // The current shot.
        private float aimStart;
        private float aimRelease;
        private float aimHold;
        private bool aiming;
        /// <summary>
        /// A negative value means no reload is pending. Otherwise it holds the Time.time at which
        /// the reload dip begins.
        /// </summary>
        private float reloadStart = -1f;
        private Character aimTarget;
        private Vector3 aimPoint;

        // The projectile shown nocked while the weapon is drawn.
        private GameObject arrow;

        // The arrow's tail along its own forward axis, its length in the weapon's space,
        // and the scale that brings its mesh to that length.
        private float arrowTail;
        private float arrowLength;
        private float arrowSize;

        // The loaded and unloaded models of a crossbow.
        private bool loaded;
        private WeaponLoadState[] loads;

        /// <summary>
        /// The look string the current copy was built from. It starts empty, so an empty look read
        /// before any weapon never triggers a rebuild.
        /// </summary>
        private string shown = "";
        private Quaternion restRotation = Quaternion.identity;
        /// <summary>
        /// Rotation that turns the swing pivot's forward toward the current strike or aim point, in
        /// the model's local space. It is shared by the strike and the shot.
        /// </summary>
        private Quaternion frame = Quaternion.identity;
        private Quaternion otherRotation = Quaternion.identity;
        private GuardSpirit spirit;
        private Transform model;
        private Transform anchor;
        /// <summary>
        /// Right-hand holder that carries the copied weapon. A null holder means nothing is shown,
        /// and every animation path checks for that first.
        /// </summary>
        private Transform holder;
        private GuardWeaponSwing.Motion[] motions;
        private GuardWeaponSwing.Motion motion;
        private GuardWeaponAim.Motion? shot;
        private MeleeWeaponTrail[] trails;
        private Vector3 rest;
        /// <summary>
        /// Depth from the rest offset to the back of the weapon's bounds, which fixes how far back
        /// a nocked arrow is drawn. Height is the bounds' vertical span, from which the arrow
        /// length is taken.
        /// </summary>
        private float back;
        private float height;
        /// <summary>
        /// False on a headless server, where the ZDO is still kept up to date but no model is ever
        /// built.
        /// </summary>
        private bool screen;
        /// <summary>
        /// Next unscaled time at which Update reads the ZDO. It throttles polling to twice a
        /// second, independent of time scale.
        /// </summary>
        private float nextRead;
        /// <summary>
        /// Per-instance offset into the sway cycle so neighbouring guards do not bob in step. The
        /// instance ID modulo 628, times 0.01, gives 0 to 6.27, roughly one full sine period.
        /// </summary>
        private float phase;

        private void Awake()
        {
            spirit = GetComponent<GuardSpirit>();
            screen = !GUIManager.IsHeadless();
            phase = ((uint)GetInstanceID() % 628u) * 0.01f;
        }

        private void Start()
        {
            // The anchor is looked up once. If either child is missing, Update keeps polling but
            // never builds a copy.
            model = transform.Find("GuardSpiritModel");
            anchor = model != null ? model.Find("WeaponAnchor") : null;
        }

        // The weapon written as one string, and read back apart at the other end.
        internal static string Look(ItemDrop.ItemData item)
        {
            // Returns an empty string for no item or no drop prefab, which Parse treats as "no
            // weapon" and Show turns into an empty hand.
            if (item != null && item.m_dropPrefab != null)
            {
                return item.m_dropPrefab.name + "|" + item.m_variant + "|" + item.m_quality;
            }

            return "";
        }

        internal static bool Parse(string look, out string prefab, out int variant, out int quality)
        {
            // Defaults are set before any early return, so callers always get defined out values
            // even on failure.
            prefab = "";
            variant = 0;
            quality = 1;
            if (string.IsNullOrEmpty(look))
            {
                return false;
            }

            // The string is split at its last two pipes, so a prefab name that itself contains '|'
            // still parses. For "Sword|2|3", quality0 = 7 and variant0 = 5, giving variant "2",
            // quality "3" and prefab "Sword".
            int quality0 = look.LastIndexOf('|');
            int variant0 = quality0 > 0 ? look.LastIndexOf('|', quality0 - 1) : -1;
            // variant0 <= 0 rejects strings with fewer than two pipes and strings whose prefab
            // part is empty. A non-numeric variant or quality also fails.
            if (variant0 <= 0 || !int.TryParse(look.Substring(variant0 + 1, quality0 - variant0 - 1), out variant) ||
                !int.TryParse(look.Substring(quality0 + 1), out quality))
            {
                return false;
            }

            prefab = look.Substring(0, variant0);
            return true;
        }

        private void Update()
        {
            if (Time.unscaledTime < nextRead)
            {
                return;
            }

            nextRead = Time.unscaledTime + 0.5f;
            ZNetView view = spirit != null ? spirit.View : null;
            if (view == null || !view.IsValid())
            {
                return;
            }

            // Written only by the spirit's owner and only when it changes: the weapon
            // currently stored at its post.
            var zdo = view.GetZDO();
            // Only the owner derives the look from the post, and it writes only on a change, so an
            // unchanged weapon causes no ZDO traffic.
            if (view.IsOwner() && spirit.HomePost != null)
            {
                string want = Look(GuardPost.ReadWeapon(spirit.HomePost));
                if (zdo.GetString(LookKey, "") != want)
                {
                    zdo.Set(LookKey, want);
                }
            }

            string look = zdo.GetString(LookKey, "");
            // These checks come before the comparison with shown, so a client that cannot build
            // yet keeps retrying on later polls instead of marking the look as shown.
            if (!screen || anchor == null || ObjectDB.instance == null)
            {
                return;
            }

            if (look == shown)
            {
                return;
            }

            shown = look;
            Show(look);
        }

        private void Show(string look)
        {
            // Everything from the previous weapon is torn down and reset first. An unparsable or
            // empty look then leaves the guard empty-handed with no stale state.
            if (holder != null)
            {
                Destroy(holder.gameObject);
                holder = null;
            }

            if (other != null)
            {
                Destroy(other.gameObject);
                other = null;
            }

            motions = null;
            trails = null;
            otherTrails = null;
            swinging = trailing = left = false;
            shot = null;
            // loaded is reset to false so the Load(true) at the end of a successful build actually
            // shows the loaded crossbow model.
            aiming = loaded = false;
            reloadStart = -1f;
            loads = null;
            arrow = null;

            string prefab;
            int variant;
            int quality;
            if (!Parse(look, out prefab, out variant, out quality))
            {
                return;
            }

            try
            {
                GameObject source = ObjectDB.instance.GetItemPrefab(prefab);
                ItemDrop item = source != null ? source.GetComponent<ItemDrop>() : null;
                GameObject attach = source != null ? ItemStand.GetAttachPrefab(source) : null;
                // Items with no drop component or no item-stand attach model are silently skipped.
                if (item == null || attach == null)
                {
                    return;
                }

                holder = new GameObject(HolderName).transform;
                // The holder stays inactive with unit scale and no rotation while it is measured.
                // Parts then reads the meshes in unscaled holder space, and nothing is shown
                // half-placed.
                holder.gameObject.SetActive(false);
                holder.SetParent(model, false);
                holder.localPosition = anchor.localPosition;

                // The model is seated and sized against its own meshes; one that has to be
                // held as a pair is split over both hands.
                GameObject copy = Copy(source, attach, holder, gameObject.layer);
                Skills.SkillType skill = item.m_itemData.m_shared.m_skillType;
                // Solve runs before Equip, so an inactive "equiped" child is left out of the
                // measured bounds, because Showing skips inactive objects.
                GuardWeaponPose.Fit fit = GuardWeaponPose.Solve(skill, Parts(copy.transform, holder), anchor.localPosition.y);
                bool pair = fit.Pair;
                if (pair)
                {
                    // For a pair, the whole-model fit is discarded and replaced by the fit of the
                    // right-hand weapon alone, seated by Split.
                    fit = Split(source, attach, copy, skill, variant, quality);
                }

                Equip(copy);
                rest = anchor.localPosition + fit.Offset;
                restRotation = fit.Rotation;
                holder.localPosition = rest;
                holder.localRotation = restRotation;
                holder.localScale = Vector3.one * fit.Scale;
                holder.gameObject.SetActive(true);
                Ready(copy, variant, quality);

                ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                heavy = GuardWeaponSwing.Heavy(shared.m_itemType);
                length = fit.Length;
                motions = GuardWeaponSwing.Motions(shared.m_skillType, heavy, fit.Hold);
                // A pair held upright swaps the single-weapon motions for the pair's own set.
                if (pair && fit.Hold == GuardWeaponPose.Hold.Up)
                {
                    motions = GuardWeaponSwing.PairMotions(shared.m_skillType);
                }

                trails = copy.GetComponentsInChildren<MeleeWeaponTrail>(true);

                // The shooting motion, and how far back and how tall the weapon sits for
                // placing the arrow.
                shot = GuardWeaponAim.MotionOf(GuardArms.Classify(shared.m_itemType, shared.m_skillType, !string.IsNullOrEmpty(shared.m_ammoType)), fit.Hold);
                // The shot motion is null for weapons GuardWeaponAim gives no motion. Shoot and
                // Mouth then do nothing.
                back = fit.Low.z - fit.Offset.z;
                height = fit.High.y - fit.Low.y;
                loads = copy.GetComponentsInChildren<WeaponLoadState>(true);
                // Weapons without WeaponLoadState components are unaffected, because Load returns
                // at once for them.
                Load(true);
            }
            catch (System.Exception error)
            {
                // A failure anywhere in the build, including the networked-model throw in Copy,
                // removes both holders so no half-built weapon stays visible. The warning names
                // the prefab.
                if (holder != null)
                {
                    Destroy(holder.gameObject);
                    holder = null;
                }

                if (other != null)
                {
                    Destroy(other.gameObject);
                    other = null;
                }

                Jotunn.Logger.LogWarning("Fenvelor guard: the weapon " + prefab + " can't be shown beside its Hearthguard: " + error.Message);
            }
        }

        // The weapon's model, copied without its networking, timed destruction, physics and
        // collisions, and placed by the item's own equip offset.
        internal static GameObject Copy(GameObject prefab, GameObject source, Transform hand, int layer)
        {
            // The attach model is instantiated under the hand. The equip offset is read from the
            // item prefab itself, which is a different object from the attach model.
            GameObject copy = Object.Instantiate(source, hand, false);
            copy.name = "Weapon";
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            Transform seat = prefab.transform.Find("equipoffset");
            if (seat != null)
            {
                copy.transform.localPosition += seat.localPosition;
                copy.transform.localRotation *= seat.localRotation;
            }

            copy.SetActive(true);

            // A networked root cannot be stripped here without destroying the copy itself, so the
            // build is aborted and Show's catch handles it.
            if (copy.GetComponent<ZNetView>() != null)
            {
                throw new System.InvalidOperationException("its model is a networked object");
            }

            foreach (ZNetView netview in copy.GetComponentsInChildren<ZNetView>(true))
            {
                if (netview != null)
                {
                    // DestroyImmediate is used because the copy is measured within the same call,
                    // and Destroy would only take effect at the end of the frame.
                    Object.DestroyImmediate(netview.gameObject);
                }
            }

            foreach (TimedDestruction timed in copy.GetComponentsInChildren<TimedDestruction>(true))
            {
                Object.DestroyImmediate(timed);
            }

            foreach (Joint joint in copy.GetComponentsInChildren<Joint>(true))
            {
                Object.DestroyImmediate(joint);
            }

            foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(body);
            }

            foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
            {
                // Colliders are only disabled rather than destroyed.
                collider.enabled = false;
            }

            foreach (Transform part in copy.GetComponentsInChildren<Transform>(true))
            {
                // Every part takes the guard's layer, so the copy renders and is culled like the
                // spirit model.
                part.gameObject.layer = layer;
            }

            return copy;
        }

        // Shows the model's "equiped" part where it has one.
        internal static void Equip(GameObject copy)
        {
            // Only a direct child named "equiped" is found, not a deeper descendant.
            Transform equiped = copy.transform.Find("equiped");
            if (equiped != null)
            {
                equiped.gameObject.SetActive(true);
            }
        }

        // Sets the effects to the item's quality and the model to its variant.
        internal static void Ready(GameObject copy, int variant, int quality)
        {
            foreach (ParticleIntensityScaler scaler in copy.GetComponentsInChildren<ParticleIntensityScaler>(true))
            {
                scaler.SetQuality(quality);
            }

            // Only the first IEquipmentVisual found receives the variant.
            copy.GetComponentInChildren<IEquipmentVisual>()?.Setup(variant);
        }

        // Every visible mesh of the copy, with its bounds and its transform into the
        // hand's own space.
        internal static System.Collections.Generic.List<GuardWeaponPose.Part> Parts(Transform copy, Transform hand)
        {
            var parts = new System.Collections.Generic.List<GuardWeaponPose.Part>();
            // Each part's matrix maps mesh space to hand space. GuardWeaponPose can therefore
            // bound all meshes together, whatever their own nesting and rotation.
            var to = hand.worldToLocalMatrix;
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                var filter = renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>() : null;
                // A skinned renderer contributes its shared mesh's bind-pose bounds, not its
                // current animated bounds.
                Mesh mesh = filter != null ? filter.sharedMesh : (renderer as SkinnedMeshRenderer)?.sharedMesh;
                // Disabled renderers and renderers under an inactive object are skipped, so hidden
                // alternate models do not widen the fit.
                if (mesh == null || !renderer.enabled || !Showing(renderer.transform, copy))
                {
                    continue;
                }

                parts.Add(new GuardWeaponPose.Part
                {
                    Min = mesh.bounds.min,
                    Max = mesh.bounds.max,
                    ToHand = to * renderer.transform.localToWorldMatrix,
                });
            }

            return parts;
        }

        // A pair is copied twice: the first copy keeps one weapon in the right hand, the
        // second keeps the other in the left, each seated on its own.
        private GuardWeaponPose.Fit Split(GameObject prefab, GameObject source, GameObject copy, Skills.SkillType skill, int variant, int quality)
        {
            other = new GameObject("FenvelorWeaponLeft").transform;
            other.gameObject.SetActive(false);
            other.SetParent(model, false);
            // The left holder starts at the anchor, inactive, just like the right one, so Seat
            // measures it the same way.
            other.localPosition = anchor.localPosition;

            GameObject second = Copy(prefab, source, other, gameObject.layer);

            // Each copy hides one of its two meshes. If the model does not have exactly two
            // visible meshes, Keep does nothing and both hands show the whole model.
            Keep(copy.transform, 0);
            Keep(second.transform, 1);
            GuardWeaponPose.Fit fit = Seat(skill, copy.transform, holder, anchor.localPosition.y);
            GuardWeaponPose.Fit far = Seat(skill, second.transform, other, anchor.localPosition.y);
            Equip(second);

            // The left weapon is seated as if it were in the right hand, then mirrored across the
            // model and turned half round, so one solver serves both hands.
            otherRest = GuardWeaponSwing.Mirror(anchor.localPosition + far.Offset);
            otherRotation = GuardWeaponSwing.HalfRound * far.Rotation;
            other.localPosition = otherRest;
            other.localRotation = otherRotation;
            other.localScale = Vector3.one * far.Scale;
            other.gameObject.SetActive(true);
            Ready(second, variant, quality);

            otherLength = far.Length;
            otherTrails = second.GetComponentsInChildren<MeleeWeaponTrail>(true);
            // The caller applies this right-hand fit to the holder. The left fit is applied here.
            return fit;
        }

        // The visible renderers of the copy that carry a mesh.
        private static System.Collections.Generic.List<Renderer> Meshes(Transform copy)
        {
            var meshes = new System.Collections.Generic.List<Renderer>();
            foreach (Renderer renderer in copy.GetComponentsInChildren<Renderer>(true))
            {
                var filter = renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>() : null;
                Mesh mesh = filter != null ? filter.sharedMesh : (renderer as SkinnedMeshRenderer)?.sharedMesh;
                if (mesh != null && renderer.enabled && Showing(renderer.transform, copy))
                {
                    meshes.Add(renderer);
                }
            }

            return meshes;
        }

        private static Vector3 Middle(Renderer renderer)
        {
            var filter = renderer.GetComponent<MeshFilter>();
            // Unlike Parts, this reads a MeshFilter from any renderer type. It falls back to the
            // transform's position when no mesh is found.
            Mesh mesh = filter != null ? filter.sharedMesh : (renderer as SkinnedMeshRenderer)?.sharedMesh;
            return mesh != null ? renderer.transform.TransformPoint(mesh.bounds.center) : renderer.transform.position;
        }

        private static void Keep(Transform copy, int index)
        {
            var meshes = Meshes(copy);
            if (meshes.Count != 2)
            {
                return;
            }

            // Index 0 keeps the first mesh in renderer order and index 1 keeps the second. Split
            // relies on that order being the same in both copies.
            Renderer keep = meshes[index];
            Renderer lose = meshes[1 - index];
            Vector3 head = Middle(keep);
            Vector3 butt = Middle(lose);

            // Effects that belong to the mesh being hidden, or sit closer to it, go with it.
            var parts = new System.Collections.Generic.List<Component>();
            parts.AddRange(copy.GetComponentsInChildren<ParticleSystem>(true));
            parts.AddRange(copy.GetComponentsInChildren<Light>(true));
            parts.AddRange(copy.GetComponentsInChildren<MeleeWeaponTrail>(true));
            parts.AddRange(copy.GetComponentsInChildren<TrailRenderer>(true));
            foreach (Component part in parts)
            {
                // Effects on the copy root, on the kept mesh's objects or on its ancestors are
                // never disabled, since switching those off would hide the kept weapon too.
                if (part == null || part.transform == copy || part.transform.IsChildOf(keep.transform) || keep.transform.IsChildOf(part.transform))
                {
                    continue;
                }

                Vector3 at = part.transform.position;
                // An effect that is not tied to either mesh goes with whichever mesh centre it is
                // nearer to. If it is exactly as close to each, it stays on.
                if (part.transform.IsChildOf(lose.transform) || (at - butt).sqrMagnitude < (at - head).sqrMagnitude)
                {
                    part.gameObject.SetActive(false);
                }
            }

            // When the kept mesh lies under the one being hidden, only its renderer is
            // switched off so the kept one stays active.
            if (keep.transform.IsChildOf(lose.transform))
            {
                lose.enabled = false;
            }
            else
            {
                lose.gameObject.SetActive(false);
            }
        }

        // One weapon of a pair, gripped in its own hand and seated.
        private static GuardWeaponPose.Fit Seat(Skills.SkillType skill, Transform copy, Transform hand, float anchorHeight)
        {
            var parts = Parts(copy, hand);
            // A single mesh is first shifted so its grip point from GuardWeaponPose.Grip sits at
            // the hand origin, then measured again with the new offset.
            if (parts.Count == 1)
            {
                copy.localPosition -= GuardWeaponPose.Grip(skill, parts[0]);
                parts = Parts(copy, hand);
            }

            return GuardWeaponPose.SolveHalf(skill, parts, anchorHeight);
        }

        private static bool Showing(Transform part, Transform copy)
        {
            // The walk starts at the part itself and checks activeSelf on each object up to and
            // including the copy. Reaching the scene root without meeting the copy counts as not
            // showing.
            for (Transform i = part; i != null; i = i.parent)
            {
                if (!i.gameObject.activeSelf)
                {
                    return false;
                }

                if (i == copy)
                {
                    return true;
                }
            }

            return false;
        }

        // Starts a strike toward a world point, framed in the model's own space.
        internal void Swing(Vector3 point)
        {
            if (holder == null || model == null || motions == null || motions.Length == 0)
            {
                return;
            }

            // The trails are stopped before left is changed, because Trail picks its set by left.
            // Doing it after would leave the previous hand's trails emitting.
            Trail(false);
            Vector3 local = model.InverseTransformPoint(point);

            // With a weapon in each hand the strikes alternate between them.
            left = other != null && GuardWeaponSwing.LeftTurn(swings);
            if (left)
            {
                // A left strike is planned in mirrored space and mirrored back in LateUpdate, so
                // the left hand reuses the right-hand motions.
                local = GuardWeaponSwing.Mirror(local);
            }

            frame = GuardWeaponSwing.Frame(local - GuardWeaponSwing.Pivot, out distance);
            // A single weapon cycles its motions in order. With three motions, strikes 0, 1, 2, 3
            // use 0, 1, 2, 0.
            motion = motions[other != null ? GuardWeaponSwing.PairMotion(swings, motions.Length) : swings % motions.Length];
            swings++;
            // A new strike restarts timing at once, even if the previous strike was still playing.
            swingStart = Time.time;
            swinging = true;
        }

        // Switches the trails of the striking hand on or off.
        private void Trail(bool on)
        {
            var set = left ? otherTrails : trails;
            // A single trailing flag covers both hands. It is reset to false whenever the weapon
            // is rebuilt.
            if (on == trailing || set == null)
            {
                return;
            }

            trailing = on;
            foreach (MeleeWeaponTrail trail in set)
            {
                if (trail != null)
                {
                    trail.Emit = on;
                }
            }
        }

        // Switches between the loaded and unloaded models.
        private void Load(bool on)
        {
            // The early return on an unchanged state makes repeated calls, such as every frame
            // after release, cost nothing.
            if (loads == null || loads.Length == 0 || on == loaded)
            {
                return;
            }

            loaded = on;
            foreach (WeaponLoadState load in loads)
            {
                if (load != null)
                {
                    if (load.m_loaded != null)
                    {
                        load.m_loaded.SetActive(on);
                    }

                    if (load.m_unloaded != null)
                    {
                        load.m_unloaded.SetActive(!on);
                    }
                }
            }
        }

        // Starts a shot at a target, timed by the weapon's own release and hold, with a
        // reload afterwards for weapons that show one.
        internal void Shoot(GuardArms arms, Character target, Vector3 aim)
        {
            if (holder == null || model == null || shot == null || arms == null)
            {
                return;
            }

            // A previous arrow is discarded and any strike is cancelled, so the shot starts from a
            // clean pose.
            Unnock();
            swinging = false;
            Trail(false);
            aimTarget = target;
            aimPoint = aim;
            aimStart = Time.time;
            aiming = true;
            aimRelease = GuardWeaponAim.ReleaseOf(arms.Type);
            aimHold = GuardWeaponAim.HoldOf(arms.Looks);
            Load(true);
            // Only weapons with load states get a reload, scheduled relative to the shot's start.
            // LateUpdate starts it only after the aim has finished.
            reloadStart = loads != null && loads.Length > 0
                ? aimStart + GuardWeaponAim.ReloadAt(shot.Value, aimRelease, aimHold, arms.Interval)
                : -1f;
            // Only the bow motion shows a nocked projectile.
            if (shot.Value == GuardWeaponAim.Motion.Bow)
            {
                Nock(arms.Projectile);
            }
        }

        // Where the weapon's mouth is in world space when aimed at a point, or false when
        // the weapon can't shoot.
        internal bool Mouth(Vector3 aim, out Vector3 point)
        {
            point = Vector3.zero;
            if (holder == null || model == null || shot == null)
            {
                return false;
            }

            float distance;
            // The frame is computed fresh from the given aim point, not taken from the current
            // animated pose. The mouth therefore sits where the weapon points once fully aimed.
            Quaternion pitch = GuardWeaponSwing.Frame(model.InverseTransformPoint(aim) - GuardWeaponSwing.Pivot, out distance);
            // The mouth offset scales with the fitted weapon length and is then carried back into
            // world space through the model.
            point = model.TransformPoint(GuardWeaponSwing.Pivot + pitch * GuardWeaponAim.Mouth(shot.Value, length));
            return true;
        }

        // A copy of the projectile's model, measured along its forward axis and scaled to an
        // arrow's length for the weapon, kept hidden until it is nocked.
        private void Nock(GameObject projectile)
        {
            if (projectile == null)
            {
                return;
            }

            GameObject copy = null;
            try
            {
                copy = GuardShot.Look(projectile, holder);
                if (copy == null)
                {
                    return;
                }

                // The projectile copy's extent is measured along its own local z. All eight
                // corners of every mesh bound are brought into the copy's space, and the nearest
                // and farthest z are kept.
                float tail = float.MaxValue;
                float tip = float.MinValue;
                Matrix4x4 local = copy.transform.worldToLocalMatrix;
                foreach (MeshFilter filter in copy.GetComponentsInChildren<MeshFilter>(true))
                {
                    Mesh mesh = filter.sharedMesh;
                    if (mesh == null)
                    {
                        continue;
                    }

                    Matrix4x4 box = local * filter.transform.localToWorldMatrix;
                    Vector3 min = mesh.bounds.min;
                    Vector3 max = mesh.bounds.max;
                    for (int corner = 0; corner < 8; corner++)
                    {
                        float at = box.MultiplyPoint3x4(new Vector3(
                            (corner & 1) == 0 ? min.x : max.x,
                            (corner & 2) == 0 ? min.y : max.y,
                            (corner & 4) == 0 ? min.z : max.z)).z;
                        tail = Mathf.Min(tail, at);
                        tip = Mathf.Max(tip, at);
                    }
                }

                float held = holder.localScale.x;
                float length = GuardWeaponAim.ArrowOf(height);

                // Projectiles that are nearly flat along z, or that would get a non-positive size,
                // are dropped, and the shot goes on without an arrow.
                if (tip - tail <= 0.01f || held <= 0f || length <= 0f)
                {
                    Object.Destroy(copy);
                    return;
                }

                foreach (TrailRenderer ribbon in copy.GetComponentsInChildren<TrailRenderer>(true))
                {
                    // Trail renderers are switched off so the held arrow leaves no streak while it
                    // moves with the weapon.
                    ribbon.enabled = false;
                }

                foreach (Transform part in copy.GetComponentsInChildren<Transform>(true))
                {
                    part.gameObject.layer = gameObject.layer;
                }

                arrowTail = tail;
                arrowLength = length;
                arrowSize = length / (tip - tail);
                // The arrow is a child of the scaled holder, so its scale is divided by the
                // holder's. For an extent of 2, length 0.8 and holder scale 0.5: arrowSize = 0.4
                // and localScale = 0.8.
                copy.transform.localScale = Vector3.one * (arrowSize / held);
                copy.SetActive(false);
                arrow = copy;
            }
            catch (System.Exception)
            {
                if (copy != null)
                {
                    Object.Destroy(copy);
                }

                arrow = null;
            }
        }

        private void Unnock()
        {
            if (arrow != null)
            {
                Object.Destroy(arrow);
            }

            arrow = null;
        }

        // Places the arrow along the weapon's rest line, pulled back by how far it is drawn.
        private void PlaceArrow(float drawn)
        {
            // The arrow's local rotation cancels the holder's rest rotation. It therefore points
            // along the aimed frame rather than along the weapon's resting tilt.
            Quaternion guide = Quaternion.Inverse(restRotation);
            float held = holder.localScale.x;
            float pull = GuardWeaponAim.Tail(arrowLength, back, drawn);
            arrow.transform.localRotation = guide;
            // The tail, at arrowTail in mesh units, is scaled by arrowSize to holder-space length,
            // moved to the pulled-back point and divided by the holder scale to give a local
            // offset.
            arrow.transform.localPosition = guide * Vector3.forward * ((pull - arrowTail * arrowSize) / held);
        }

        // The idle sway, with the shot, the reload and the strike laid over it.
        private void LateUpdate()
        {
            if (holder == null)
            {
                return;
            }

            float now = Time.time;
            // Bob uses the full cycle and the turn uses half of it. With Period 4.5, the weapon
            // rises and falls 0.02 every 4.5 s and turns ±3 degrees over 9 s.
            float cycle = now * (2.0f * Mathf.PI / Period) + phase;
            Vector3 position = rest + Vector3.up * (Mathf.Sin(cycle) * Bob);
            Quaternion turn = Quaternion.AngleAxis(Mathf.Sin(cycle / 2.0f) * Sway, Vector3.up) * restRotation;

            if (aiming && shot != null)
            {
                float at = now - aimStart;
                GuardWeaponAim.Motion motion = shot.Value;
                // The shot ends once its total time has passed, or if the clock reads earlier than
                // its start. Any arrow still held is removed.
                if (at < 0f || at >= GuardWeaponAim.Duration(motion, aimRelease, aimHold))
                {
                    aiming = false;
                    Unnock();
                }
                else
                {
                    // Until the release the aim follows the target's centre; after it the
                    // weapon is unloaded.
                    if (at < aimRelease)
                    {
                        if (aimTarget != null && !aimTarget.IsDead())
                        {
                            aimPoint = aimTarget.GetCenterPoint();
                        }

                        float range;
                        frame = GuardWeaponSwing.Frame(model.InverseTransformPoint(aimPoint) - GuardWeaponSwing.Pivot, out range);
                    }
                    else
                    {
                        // After release, the weapon shows its unloaded model every frame until the
                        // reload. Load makes those repeated calls cheap.
                        Load(false);
                    }
                    GuardWeaponSwing.Pose pose = GuardWeaponAim.At(motion, at, aimRelease, aimHold);
                    // The shot pose blends in by Weight in position and by Turned in rotation. The
                    // idle sway therefore shows through where the shot motion does not fully take
                    // over.
                    position = Vector3.Lerp(position, GuardWeaponSwing.Pivot + frame * pose.Position, pose.Weight);
                    turn = Quaternion.Slerp(turn, frame * pose.Rotation * restRotation, pose.Turned);

                    if (arrow != null)
                    {
                        bool nocked = GuardWeaponAim.Nocked(at);
                        if (nocked)
                        {
                            PlaceArrow(GuardWeaponAim.Drawn(at));
                        }

                        if (arrow.activeSelf != nocked)
                        {
                            arrow.SetActive(nocked);
                        }

                        // The arrow is removed on the first frame past release, after its last
                        // placement.
                        if (at >= aimRelease)
                        {
                            Unnock();
                        }
                    }
                }
            }
            else if (reloadStart >= 0f && now >= reloadStart)
            {
                // The reload takes 0.5 s. at runs from 0 to 1 over it, the loaded model returns at
                // its midpoint (0.25 s), and the dip stops at 1.
                float at = (now - reloadStart) / 0.5f;
                if (at >= 0.5f)
                {
                    Load(true);
                }

                if (at >= 1f)
                {
                    reloadStart = -1f;
                }
                else
                {
                    float dip = GuardWeaponAim.Dip(at);
                    position += Vector3.down * (dip * 0.06f);
                    // The dip lowers the weapon by up to 0.06 and pitches it by up to 28 degrees
                    // about the model's right axis, on top of the sway.
                    turn = Quaternion.AngleAxis(dip * 28f, Vector3.right) * turn;
                }
            }

            // The other hand follows the same idle sway in reverse.
            Vector3 otherPosition = otherRest - Vector3.up * (Mathf.Sin(cycle) * Bob);
            // The left hand uses the same cycle with opposite signs, so it rises while the right
            // one falls.
            Quaternion otherTurn = Quaternion.AngleAxis(-Mathf.Sin(cycle / 2.0f) * Sway, Vector3.up) * otherRotation;

            if (swinging)
            {
                float elapsed = Time.time - swingStart;
                float contact = GuardWeaponSwing.ContactOf(heavy);
                // Trails emit from 60% of the contact time until the follow-through ends. For
                // example, a contact of 0.4 s and a follow of 0.2 s gives 0.24 s to 0.6 s.
                bool clash = elapsed >= contact * 0.6f && elapsed < contact + GuardWeaponSwing.FollowOf(heavy);
                if (elapsed < 0f || elapsed >= GuardWeaponSwing.Duration(heavy))
                {
                    swinging = false;
                    Trail(false);
                }
                else if (left && other != null)
                {
                    GuardWeaponSwing.Pose offhand = GuardWeaponSwing.At(motion, elapsed, heavy, otherLength, distance);
                    // The left strike is posed with the left weapon's own length. Its position and
                    // rotation are then mirrored back from the mirrored frame set in Swing.
                    otherPosition = Vector3.Lerp(otherPosition, GuardWeaponSwing.Mirror(GuardWeaponSwing.Pivot + frame * offhand.Position), offhand.Weight);
                    otherTurn = Quaternion.Slerp(otherTurn, GuardWeaponSwing.Mirror(frame * offhand.Rotation) * otherRotation, offhand.Turned);
                    Trail(clash);
                }
                else
                {
                    GuardWeaponSwing.Pose pose = GuardWeaponSwing.At(motion, elapsed, heavy, length, distance);
                    // The strike is blended over whatever the idle, shot or reload steps produced.
                    // A Swing during a shot therefore overrides the aim for its duration.
                    position = Vector3.Lerp(position, GuardWeaponSwing.Pivot + frame * pose.Position, pose.Weight);
                    turn = Quaternion.Slerp(turn, frame * pose.Rotation * restRotation, pose.Turned);
                    Trail(clash);
                }
            }

            // The holders are written every frame, so their transforms are always fully set here
            // rather than changed step by step.
            holder.localPosition = position;
            holder.localRotation = turn;
            if (other != null)
            {
                other.localPosition = otherPosition;
                other.localRotation = otherTurn;
            }
        }
    }
}
