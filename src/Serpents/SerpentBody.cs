/*
 * Runs a tamed serpent creature whose network record carries the tamed flag: it leases a driver
 * seat and a passenger seat to players, steers, bobs and leaps the body, regenerates health, and
 * smooths and ripples its drawn model. Boarding is a round trip of RPCs. A client calls
 * RequestBoard, the owner checks and records the seat in Board, the requester confirms in Reply
 * and attaches, and Release clears a seat. The owner's Update re-checks seats and heals every half
 * second, while UpdateMovement, AfterSwim and SmoothAll are entry points for callers outside this
 * file. FixedUpdate records each physics step's pose and height, which SmoothVisual and Ripple
 * then blend between frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fenvelor.Farming;
using UnityEngine;

namespace Fenvelor.Serpents
{
    internal sealed partial class SerpentBody : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// ZDO bool key that marks a serpent as tamed; Marked requires it to be true and the record
        /// to be a serpent prefab before anything here attaches or runs.
        /// </summary>
        internal const string Marker = "rb_serpent_tamed";
        /// <summary>
        /// Names of the four RPCs registered in Awake and unregistered in OnDestroy; sender and
        /// owner must use identical strings for the calls to match.
        /// </summary>
        private const string BoardRpc = "Fenvelor.Serpent.Board.v1";
        private const string ReplyRpc = "Fenvelor.Serpent.Seat.v1";
        private const string ReleaseRpc = "Fenvelor.Serpent.Leave.v1";
        private const string ControlRpc = "Fenvelor.Serpent.Control.v1";
        /// <summary>
        /// ZDOID keys on the serpent's own record that hold who sits in each seat; Rider reads them
        /// and SetRider writes them.
        /// </summary>
        private const string DriverKey = "rb_serpent_driver";
        private const string PassengerKey = "rb_serpent_passenger";
        /// <summary>
        /// Largest distance in metres between a player's record position and the seat; ActorWitness
        /// compares squares, so 12 becomes 144.
        /// </summary>
        private const float SeatRange = 12f;
        /// <summary>
        /// Serves two purposes: how long a client waits for a board reply, and how old a seat
        /// heartbeat may get before MaintainSeats empties that seat.
        /// </summary>
        private const float LeaseSeconds = 5f;
        /// <summary>
        /// Seconds after Awake or after any health loss before Regenerate heals; at 2% of max
        /// health per second, healing from empty to full takes 50 s.
        /// </summary>
        internal const float HealDelay = 20f;
        internal const float HealPerSecond = 0.02f;
        /// <summary>
        /// Push applied by Unstick when the body is stuck, and the least gap between two such
        /// lunges.
        /// </summary>
        private const float LungeForce = 60f;
        private const float LungeCooldown = 1.2f;
        /// <summary>
        /// Height of both seats above the body; WaterMovement also uses it as the sideways spacing
        /// of its side depth probes.
        /// </summary>
        internal const float SeatHeight = 0.65f;
        /// <summary>
        /// Length in seconds of one bob slot. Each slot either stays flat or holds a single rise.
        /// </summary>
        internal const float BobSlot = 14f;
        // Three slots in ten stay at the resting depth.
        internal const float BobSkip = 0.30f;
        /// <summary>
        /// The lift range is subtracted from the resting swim depth, so a larger lift brings the
        /// serpent nearer the surface.
        /// </summary>
        internal const float BobMinLift = 0.75f;
        internal const float BobMaxLift = 1.0f;
        internal const float BobMinHold = 1f;
        internal const float BobMaxHold = 3f;
        // Each rise eases over this long at both ends.
        internal const float BobRise = 1.2f;
        /// <summary>
        /// Leap peak above the liquid level; WaterMovement also uses it as the forward distance of
        /// its side probes.
        /// </summary>
        internal const float LeapApex = 1.5f;
        internal const float LeapDuration = 1.4f;
        /// <summary>
        /// Clamp on leap vertical speed. Interpolate also compares a squared distance against it,
        /// which makes 5 m per step the snap threshold.
        /// </summary>
        internal const float LeapMaxSpeed = 25f;
        /// <summary>
        /// A leap is steered for min(JumpWindow, LeapDuration) = 1.4 s, and a new one may start
        /// only 2.5 s after the last.
        /// </summary>
        internal const float JumpCooldown = 2.5f;
        internal const float JumpWindow = 1.6f;
        internal const float TeleportDistance = 5f;
        /// <summary>
        /// Swim speed is reset on every owner movement update: 17.5 while a driver sits, 10
        /// otherwise.
        /// </summary>
        internal const float SwimSpeed = 10f;
        internal const float RideSpeed = 17.5f;
        /// <summary>
        /// Lowest speed used when turning bone spacing into a time delay, which keeps the delay
        /// bounded when the body is still; pitch is capped at ±35 degrees.
        /// </summary>
        internal const float WaveMinSpeed = 3f;
        internal const float WavePitchMax = 35f;
        /// <summary>
        /// Hook that decides whether the serpent currently accepts riders; while it is null,
        /// RequestBoard, Board and Reply all refuse boarding.
        /// </summary>
        internal static Func<ZDO, bool> CanBoard;
        internal static Action<SerpentBody> OpenPanel;
        // Fired when a command wand is used on the serpent.
        internal static Action<SerpentBody> WandUsed;
        /// <summary>
        /// Prefab hashes compared against ZDO prefabs in Marked and ActorWitness.
        /// </summary>
        private static readonly int SerpentPrefab = "Serpent".GetStableHashCode();
        private static readonly int PlayerPrefab = "Player".GetStableHashCode();
        /// <summary>
        /// Every serpent that passed the checks in Awake, walked by SmoothAll; OnDestroy removes
        /// it.
        /// </summary>
        internal static readonly List<SerpentBody> Loaded = new List<SerpentBody>();
        private MonsterAI ai;
        /// <summary>
        /// Last steering vector for the driver; UpdateMovement clears it after 1.5 s without fresh
        /// control, and MaintainSeats clears it when ownership changes.
        /// </summary>
        private Vector3 direction;
        private float controlTime;
        private float maintenance;
        /// <summary>
        /// Client-side state of one pending board request; Reply ignores any answer that does not
        /// match the token, the seat kind and this deadline.
        /// </summary>
        private float requestUntil;
        private bool requestedPassenger;
        /// <summary>
        /// False until the owner has configured the AI once in UpdateMovement; MaintainSeats resets
        /// it when ownership moves, so the new owner repeats the setup.
        /// </summary>
        private bool ownerReady;
        private string requestToken;
        private long observedOwner;
        /// <summary>
        /// Timestamp of the last lightning strike already handled, so each strike plays at most
        /// once per peer.
        /// </summary>
        private long observedStrike;
        private float nextVisual;
        /// <summary>
        /// Point the idle serpent keeps within 6 m of; it follows the body while ridden or while
        /// travel moves it.
        /// </summary>
        private Vector3 idleAnchor;
        /// <summary>
        /// Cached input and result of the last shallow-water probe, reused for 0.15 s.
        /// </summary>
        private Vector3 shoreProbePosition;
        private Vector3 shoreProbeDirection;
        private float nextShoreProbe;
        private float shoreMessage;
        /// <summary>
        /// Last heartbeat time per seat, index 0 for the driver and 1 for the passenger.
        /// </summary>
        private readonly float[] heartbeat = new float[2];
        private float healAfter;
        /// <summary>
        /// Negative means no reading yet, so the first Regenerate after gaining ownership cannot
        /// mistake a stale value for a hit.
        /// </summary>
        private float lastHealth = -1f;
        private float lastRegen;
        private float nextLunge;
        /// <summary>
        /// Time the steered serpent first moved slowly; 0 means it is not currently slow.
        /// </summary>
        private float slowSince;
        /// <summary>
        /// Both come from the ZDO id, so each serpent bobs on its own schedule.
        /// </summary>
        private float bobPhase;
        private int bobSeed;
        /// <summary>
        /// Stays at -1 until Awake reads the creature's swim depth; Bob is applied only while it is
        /// positive.
        /// </summary>
        private float restDepth = -1f;
        private bool jumpRequested;
        private float nextJump;
        /// <summary>
        /// Start time, end time, start height and peak height of the current leap; AfterSwim steers
        /// only while Time.time is before leapUntil.
        /// </summary>
        private float leapStart;
        private float leapUntil;
        private float leapFrom;
        private float leapTop;
        /// <summary>
        /// The visual child and its rest pose relative to the body; SmoothVisual rebuilds the world
        /// pose from these each frame.
        /// </summary>
        private Transform visual;
        private Vector3 visualRestPos;
        private Quaternion visualRestRot = Quaternion.identity;
        /// <summary>
        /// Body pose at the last physics step, the start point for interpolation toward the current
        /// pose.
        /// </summary>
        private Vector3 stepPos;
        private Quaternion stepRot = Quaternion.identity;
        private bool stepKnown;
        /// <summary>
        /// True only with a visual and no ground tilt, since SmoothVisual overwrites the visual's
        /// rotation outright.
        /// </summary>
        private bool smoothable;
        /// <summary>
        /// Hull heights from the last 320 physics steps; with a 0.02 s step that covers 6.4 s of
        /// history for the ripple.
        /// </summary>
        private readonly HeightTrail trail = new HeightTrail(320);
        /// <summary>
        /// Skinned bones ordered parent before child, each with its distance behind the foremost
        /// bone.
        /// </summary>
        private Transform[] spine;
        private float[] spineOffset;
        private Vector3[] boneWorldPos;
        private Vector3[] baseLocalPos;
        /// <summary>
        /// Pose that Ripple last wrote to each bone, compared on the next pass to detect whether
        /// the animator has set a new one.
        /// </summary>
        private Vector3[] writtenLocalPos;
        private Quaternion[] boneWorldRot;
        private Quaternion[] baseLocalRot;
        private Quaternion[] writtenLocalRot;
        private bool[] baseKnown;
        private const float HoverSeconds = 1f;
        private string hoverText;
        private float hoverAt;
        /// <summary>
        /// Harness objects filled in by SerpentVisual.Apply; ShowHarness shows one set or the other
        /// from the cargo flag.
        /// </summary>
        private GameObject[] travelHarness = Array.Empty<GameObject>();
        private GameObject[] cargoHarness = Array.Empty<GameObject>();

        internal ZNetView View { get; private set; }
        internal Character Character { get; private set; }
        /// <summary>
        /// True when either seat key holds a rider id, whether or not that rider is still present.
        /// </summary>
        internal bool HasRiders { get { return Rider(false) != ZDOID.None || Rider(true) != ZDOID.None; } }

        internal long DriverPlayer
        {
            // Follows the driver's record to its player id; 0 when no one drives or the record is
            // missing.
            get { return ZDOMan.instance?.GetZDO(Rider(false))?.GetLong(ZDOVars.s_playerID, 0) ?? 0; }
        }

        internal bool InWaterForRoute()
        {
            return SerpentDepot.WaterPosition(transform.position);
        }

        internal SerpentMount Driver { get; private set; }
        internal SerpentMount Passenger { get; private set; }
        internal bool ShoreBlocked { get; private set; }
        internal bool ShoreUnloaded { get; private set; }

        internal static bool Marked(ZDO record)
        {
            return record != null && record.GetPrefab() == SerpentPrefab && record.GetBool(Marker, false);
        }

        /// <summary>
        /// Returns the existing component, adds one only to a marked serpent, and returns null for
        /// anything else.
        /// </summary>
        internal static SerpentBody Ensure(Character character)
        {
            if (!character)
            {
                return null;
            }
            SerpentBody body = character.GetComponent<SerpentBody>();
            if (body)
            {
                return body;
            }
            ZNetView view = character.GetComponent<ZNetView>();
            if (!view || !Marked(view.GetZDO()))
            {
                return null;
            }
            return character.gameObject.AddComponent<SerpentBody>();
        }

        /// <summary>
        /// Disables itself on anything unmarked, so Update, FixedUpdate and registration never run
        /// there and the body never joins Loaded.
        /// </summary>
        private void Awake()
        {
            Character = GetComponent<Character>();
            View = GetComponent<ZNetView>();
            ai = GetComponent<MonsterAI>();
            if (!Character || !View || !Marked(View.GetZDO()))
            {
                enabled = false;
                return;
            }
            // Driver sits right of centre and nearer the front; the passenger sits left and
            // further back.
            Driver = CreateSeat(false, new Vector3(0.6f, SeatHeight, -1.4f));
            Passenger = CreateSeat(true, new Vector3(-0.6f, SeatHeight, -3.15f));
            restDepth = Character.m_swimDepth;
            bobSeed = View.GetZDO().m_uid.GetHashCode();
            // Phase in [0, 14) s from the seed; a seed whose remainder mod 1000 is 250 gives 0.25
            // × 14 = 3.5 s.
            bobPhase = (Mathf.Abs(bobSeed % 1000) / 1000f) * BobSlot;
            visual = Character.GetVisual() ? Character.GetVisual().transform : transform.Find("Visual");
            if (visual)
            {
                visualRestPos = visual.localPosition;
                visualRestRot = visual.localRotation;
            }
            smoothable = visual && Character.m_groundTilt == Character.GroundTiltType.None;
            SkinnedMeshRenderer skinned = GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (skinned && skinned.bones != null)
            {
                // Parents come before children, so in Ripple each child is written after its
                // parent has moved and ends at its own target.
                Transform[] bones = skinned.bones.Where(b => b).Distinct().OrderBy(Depth).ToArray();
                // Snout is the largest local z among the bones. A bone at z -2 under a snout at z
                // 4 gets offset 6, and offsets are clamped to zero or more.
                float snout = bones.Length == 0 ? 0f : bones.Max(b => transform.InverseTransformPoint(b.position).z);
                spine = bones;
                spineOffset = bones.Select(b => Mathf.Max(0f, snout - transform.InverseTransformPoint(b.position).z)).ToArray();
                boneWorldPos = new Vector3[bones.Length];
                boneWorldRot = new Quaternion[bones.Length];
            }
            // Each handler receives the sender's peer id first; that id is checked against record
            // ownership throughout.
            View.Register<ZDOID, long, bool, string>(BoardRpc, Board);
            View.Register<bool, bool, string>(ReplyRpc, Reply);
            View.Register<ZDOID>(ReleaseRpc, Release);
            View.Register<ZDOID, Vector3>(ControlRpc, Control);
            idleAnchor = transform.position;
            Loaded.Add(this);
            // Healing begins only after HealDelay from load.
            healAfter = Time.time + HealDelay;
            lastRegen = Time.time;
            SerpentTravel.Watch(View.GetZDO());
            SerpentVisual.Apply(gameObject, out travelHarness, out cargoHarness);
            ShowHarness();
        }

        /// <summary>
        /// Shows the travel harness when the record's cargo flag is false and the cargo harness
        /// when it is true, touching only objects whose state differs; Awake calls it and Update
        /// repeats it every 0.25 s.
        /// </summary>
        private void ShowHarness()
        {
            bool cargo = View.GetZDO().GetBool("rb_serpent_cargo", false);
            foreach (GameObject h in travelHarness)
            {
                if (h && h.activeSelf == cargo) h.SetActive(!cargo);
            }
            foreach (GameObject h in cargoHarness)
            {
                if (h && h.activeSelf != cargo) h.SetActive(cargo);
            }
        }

        /// <summary>
        /// Creates a child object at the given local offset with a SerpentMount that points back to
        /// this body.
        /// </summary>
        private SerpentMount CreateSeat(bool passenger, Vector3 position)
        {
            GameObject seat = new GameObject(passenger ? "Fenvelor passenger seat" : "Fenvelor driver seat");
            seat.transform.SetParent(transform, false);
            seat.transform.localPosition = position;
            SerpentVisual.MountAtRest(seat.transform, gameObject, position);
            SerpentMount mount = seat.AddComponent<SerpentMount>();
            mount.Body = this;
            mount.Passenger = passenger;
            return mount;
        }

        /// <summary>
        /// Returns ZDOID.None when the view is gone or invalid, so callers treat that case as an
        /// empty seat.
        /// </summary>
        internal ZDOID Rider(bool passenger)
        {
            if (!View || !View.IsValid())
            {
                return ZDOID.None;
            }
            return View.GetZDO().GetZDOID(passenger ? PassengerKey : DriverKey);
        }

        /// <summary>
        /// Every clause must hold: the sender owns the actor record, the record is a Player with
        /// the claimed nonzero player id, and its position lies within range of the seat.
        /// </summary>
        internal static bool ActorWitness(ZDO actor, long sender, long player, Vector3 seat, float range)
        {
            return actor != null && sender != 0 && actor.GetOwner() == sender && actor.GetPrefab() == PlayerPrefab &&
                   player != 0 && actor.GetLong(ZDOVars.s_playerID, 0) == player &&
                   (actor.GetPosition() - seat).sqrMagnitude <= range * range;
        }

        /// <summary>
        /// First checks the actor's network record, then the live instance (alive, same player id,
        /// not teleporting). The ward check runs only when boarding, via Board.
        /// </summary>
        private Player Actor(long sender, ZDOID id, long player, bool passenger, bool ward)
        {
            ZDO actor = ZDOMan.instance?.GetZDO(id);
            SerpentMount mount = passenger ? Passenger : Driver;
            if (!mount || !ActorWitness(actor, sender, player, mount.transform.position, SeatRange))
            {
                return null;
            }
            GameObject instance = ZNetScene.instance ? ZNetScene.instance.FindInstance(id) : null;
            Player live = instance ? instance.GetComponent<Player>() : null;
            if (!live || live.IsDead() || live.GetPlayerID() != player || live.IsTeleporting())
            {
                return null;
            }
            if (ward && !FarmSettingsNetwork.HasAccess(transform.position, player))
            {
                return null;
            }
            return live;
        }

        /// <summary>
        /// Accepts only the rider currently stored in that seat and takes the player id from that
        /// rider's record, without a ward check; MaintainSeats uses this to decide whether a seat
        /// stays occupied.
        /// </summary>
        private Player SeatedActor(long sender, ZDOID id, bool passenger)
        {
            if (id == ZDOID.None || Rider(passenger) != id)
            {
                return null;
            }
            ZDO actor = ZDOMan.instance?.GetZDO(id);
            return actor is null ? null : Actor(sender, id, actor.GetLong(ZDOVars.s_playerID, 0), passenger, false);
        }

        /// <summary>
        /// Local pre-checks, then a fresh 32-hex-digit token and a deadline of LeaseSeconds before
        /// the request goes to the owner of the view.
        /// </summary>
        internal void RequestBoard(Player player, bool passenger)
        {
            if (!player || player != Player.m_localPlayer || player.IsDead() || !View || !View.IsValid())
            {
                return;
            }
            if (player.IsAttached() || player.GetDoodadController() != null)
            {
                Say("Dismount before changing seats.");
                return;
            }
            if (CanBoard is null || !CanBoard(View.GetZDO()))
            {
                Say("Switch the serpent's Mode to ride, with an empty hold, before boarding.");
                return;
            }
            requestedPassenger = passenger;
            requestUntil = Time.unscaledTime + LeaseSeconds;
            requestToken = Guid.NewGuid().ToString("N");
            View.InvokeRPC(BoardRpc, player.GetZDOID(), player.GetPlayerID(), passenger, requestToken);
        }

        /// <summary>
        /// Runs on the owner. The token must be a 32-digit N-format Guid, and MaintainSeats runs
        /// first so a lapsed rider does not block the seat.
        /// </summary>
        private void Board(long sender, ZDOID id, long player, bool passenger, string token)
        {
            if (!View.IsOwner() || !Marked(View.GetZDO()) || token == null || token.Length != 32 ||
                !Guid.TryParseExact(token, "N", out _))
            {
                return;
            }
            MaintainSeats();
            // Granted only when the serpent is alive and accepts riders, the actor passes every
            // check including the ward, the actor is not in the other seat, and this seat is free
            // or already theirs, so a repeated request succeeds.
            bool granted = !Character.IsDead() && CanBoard != null && CanBoard(View.GetZDO()) &&
                           Actor(sender, id, player, passenger, true) &&
                           Rider(!passenger) != id && (Rider(passenger) == ZDOID.None || Rider(passenger) == id);
            if (granted)
            {
                SetRider(passenger, id);
            }
            // The answer goes to the requesting peer whether or not the seat was granted.
            View.InvokeRPC(sender, ReplyRpc, granted, passenger, token);
        }

        /// <summary>
        /// Runs on the requester; clearing the token once it is accepted makes a duplicate reply
        /// fail ReplyWitness.
        /// </summary>
        private void Reply(long sender, bool granted, bool passenger, string token)
        {
            Player player = Player.m_localPlayer;
            if (!player || !View.IsValid() || !ReplyWitness(sender, View.GetZDO().GetOwner(), token, requestToken,
                passenger, requestedPassenger, Time.unscaledTime, requestUntil))
            {
                return;
            }
            requestUntil = 0f;
            requestToken = null;
            if (!granted)
            {
                Say("That seat is taken or too far away.");
                return;
            }
            // If things changed while the reply was in flight, the seat just granted is handed
            // back rather than left occupied.
            if (player.IsDead() || player.IsAttached() || player.GetDoodadController() != null || CanBoard == null || !CanBoard(View.GetZDO()))
            {
                View.InvokeRPC(ReleaseRpc, player.GetZDOID());
                return;
            }
            (passenger ? Passenger : Driver).Attach(player);
        }

        /// <summary>
        /// Example: a reply arriving at unscaled time 10.0 with a deadline of 14.0 passes if it
        /// came from the owner with the same token and seat kind; at 15.1 it fails.
        /// </summary>
        internal static bool ReplyWitness(long sender, long owner, string token, string expected,
            bool passenger, bool requested, float now, float until)
        {
            return sender != 0 && sender == owner && !string.IsNullOrEmpty(expected) &&
                   token == expected && passenger == requested && now <= until;
        }

        internal void SendControl(bool passenger, Vector3 value)
        {
            Player player = Player.m_localPlayer;
            if (player && View && View.IsValid())
            {
                // A passenger always sends a zero vector, so only the driver's input carries a
                // direction.
                View.InvokeRPC(ControlRpc, player.GetZDOID(), passenger ? Vector3.zero : value);
            }
        }

        internal static bool Finite(Vector3 v)
        {
            return !(float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) ||
                     float.IsInfinity(v.x) || float.IsInfinity(v.y) || float.IsInfinity(v.z));
        }

        internal void Leave(Player player)
        {
            if (player && View && View.IsValid())
            {
                View.InvokeRPC(ReleaseRpc, player.GetZDOID());
            }
        }

        /// <summary>
        /// Owner only, and only for the peer that owns the actor's record. Both seats are checked,
        /// so one call clears the id from whichever seat holds it.
        /// </summary>
        private void Release(long sender, ZDOID id)
        {
            if (!View.IsOwner())
            {
                return;
            }
            ZDO actor = ZDOMan.instance?.GetZDO(id);
            if (actor is null || actor.GetOwner() != sender)
            {
                return;
            }
            if (Rider(false) == id)
            {
                SetRider(false, ZDOID.None);
            }
            if (Rider(true) == id)
            {
                SetRider(true, ZDOID.None);
            }
        }

        /// <summary>
        /// An invalid view drops any local attachment. Visuals refresh every 0.25 s on every peer,
        /// while seat upkeep and healing run every 0.5 s on the owner alone.
        /// </summary>
        private void Update()
        {
            if (!View || !View.IsValid())
            {
                DetachLocal();
                return;
            }
            if (Time.unscaledTime >= nextVisual)
            {
                nextVisual = Time.unscaledTime + 0.25f;
                ObserveStrike();
                ShowHarness();
            }
            if (!View.IsOwner())
            {
                // A non-owner forgets its health reading, so after ownership changes the first
                // reading is taken fresh.
                lastHealth = -1f;
                return;
            }
            if (Time.unscaledTime >= maintenance)
            {
                maintenance = Time.unscaledTime + 0.5f;
                MaintainSeats();
                Regenerate();
            }
        }

        internal void HealNow()
        {
            healAfter = 0f;
        }

        /// <summary>
        /// Elapsed time is clamped to 0–2 s. With max health 1000 and a 0.5 s tick, each tick heals
        /// 0.02 × 1000 × 0.5 = 10.
        /// </summary>
        private void Regenerate()
        {
            float dt = Mathf.Clamp(Time.time - lastRegen, 0f, 2f);
            lastRegen = Time.time;
            if (Character.IsDead())
            {
                return;
            }
            float health = Character.GetHealth();
            float max = Character.GetMaxHealth();
            // Any loss -- including the first hit of combat -- restarts the
            // delay and stops the regeneration.
            if (lastHealth >= 0f && health < lastHealth - 0.01f)
            {
                healAfter = Time.time + HealDelay;
            }
            if (health < max && Time.time >= healAfter)
            {
                Character.Heal(max * HealPerSecond * dt, false);
                health = Character.GetHealth();
            }
            lastHealth = health;
        }

        /// <summary>
        /// The record stores the strike time in ticks. A strike is played only if it is under 3 s
        /// old, but it is marked as seen either way, so a late-loading peer skips old strikes.
        /// </summary>
        internal void ObserveStrike()
        {
            if (!View || !View.IsValid() || !ZNet.instance)
            {
                return;
            }
            long at = View.GetZDO().GetLong("rb_serpent_lightning", 0L);
            if (at == 0 || observedStrike == at)
            {
                return;
            }
            observedStrike = at;
            long age = ZNet.instance.GetTime().Ticks - at;
            if (age >= 0 && age < 3L * TimeSpan.TicksPerSecond)
            {
                SerpentVisual.PlayStrike(Character);
            }
        }

        /// <summary>
        /// When ownership changes, both heartbeats restart at now, so the new owner gives each
        /// rider a full lease before expiring it.
        /// </summary>
        private void MaintainSeats()
        {
            if (!View.IsOwner())
            {
                return;
            }
            if (observedOwner != View.GetZDO().GetOwner())
            {
                observedOwner = View.GetZDO().GetOwner();
                heartbeat[0] = heartbeat[1] = Time.unscaledTime;
                direction = Vector3.zero;
                ownerReady = false;
            }
            for (int i = 0; i < 2; i++)
            {
                ZDOID id = Rider(i == 1);
                if (id == ZDOID.None)
                {
                    continue;
                }
                ZDO actor = ZDOMan.instance?.GetZDO(id);
                // A seat is emptied when the serpent is dead, the rider's record is missing, the
                // rider fails the seated checks using its record owner as sender, or its heartbeat
                // is more than LeaseSeconds old.
                if (Character.IsDead() || actor is null || !SeatedActor(actor.GetOwner(), id, i == 1) || Time.unscaledTime - heartbeat[i] > LeaseSeconds)
                {
                    SetRider(i == 1, ZDOID.None);
                }
            }
        }

        /// <summary>
        /// Owner only. Returns true when this method chose the movement (driving, travel, returning
        /// to the anchor or stopping), and false when it leaves the creature's AI to act, as with a
        /// live non-player target within 8 m of the anchor.
        /// </summary>
        internal bool UpdateMovement(float dt)
        {
            if (!View || !View.IsValid() || !View.IsOwner() || !ai || Character.IsDead())
            {
                return false;
            }
            // One-time AI setup for the current owner: tamed, not despawning, not hunting players,
            // not following, short alert range.
            if (!ownerReady)
            {
                Character.SetTamed(true);
                ai.SetDespawnInDay(false);
                ai.SetEventCreature(false);
                ai.SetHuntPlayer(false);
                ai.SetFollowTarget(null);
                ai.SetPatrolPoint();
                ai.m_alertRange = 8f;
                idleAnchor = transform.position;
                ownerReady = true;
            }
            Character.m_swimSpeed = Rider(false) != ZDOID.None ? RideSpeed : SwimSpeed;
            // Resting depth with an occasional rise toward the surface.
            if (restDepth > 0f)
            {
                // Example: with rest depth 2 and a bob of 0.9, swim depth becomes 1.1, nearer the
                // surface.
                Character.m_swimDepth = restDepth - Bob(Time.time, bobPhase, bobSeed);
            }
            if (Rider(false) != ZDOID.None)
            {
                if (Time.unscaledTime - controlTime > 1.5f)
                {
                    direction = Vector3.zero;
                }
                ai.m_targetCreature = null;
                ai.m_targetStatic = null;
                if (jumpRequested)
                {
                    jumpRequested = false;
                    TryJump();
                }
                Drive(direction);
                ai.ResetRandomMovement();
                idleAnchor = transform.position;
                return true;
            }
            if (SerpentTravel.Physical(this, ai))
            {
                idleAnchor = transform.position;
                return true;
            }
            // 36 is 6 m squared: beyond that the serpent heads back to its anchor and drops its
            // targets.
            if ((transform.position - idleAnchor).sqrMagnitude > 36f)
            {
                ai.m_targetCreature = null;
                ai.m_targetStatic = null;
                ai.MoveTowards(idleAnchor - transform.position, false);
                return true;
            }
            Character target = ai.m_targetCreature;
            if (target && !target.IsPlayer() && !target.IsDead() &&
                (target.transform.position - idleAnchor).sqrMagnitude <= 64f)
            {
                return false;
            }
            ai.m_targetCreature = null;
            ai.m_targetStatic = null;
            ai.StopMoving();
            return true;
        }

        /// <summary>
        /// Turns toward the wanted direction but moves along the current heading, so the serpent
        /// swings round before making headway. Input length is capped at 1, and very small input
        /// stops the body.
        /// </summary>
        private void Drive(Vector3 wanted)
        {
            float magnitude = wanted.magnitude;
            if (magnitude < 0.001f)
            {
                ai.StopMoving();
                slowSince = 0f;
                return;
            }
            ai.LookTowards(wanted / magnitude);
            Vector3 ahead = Heading(transform);
            if (magnitude < 0.05f || !WaterMovement(ahead))
            {
                ai.StopMoving();
            }
            else
            {
                Character.SetMoveDir(ahead * Mathf.Clamp01(magnitude));
            }
            // No unstick attempt during a leap or while input is near zero.
            if (magnitude < 0.05f || Time.time < leapUntil)
            {
                slowSince = 0f;
            }
            else
            {
                Unstick(ahead);
            }
        }

        // The serpent only ever drives itself flat, so its forward is its heading.
        internal static Vector3 Heading(Transform body)
        {
            Vector3 forward = body.forward;
            forward.y = 0f;
            return forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;
        }

        // Starts a leap toward a set height above the water surface.
        private void TryJump()
        {
            if (!Character.m_body || !JumpAllowed(Character.IsSwimming(), Character.IsDead(),
                Time.time, nextJump))
            {
                return;
            }
            nextJump = Time.time + JumpCooldown;
            leapStart = Time.time;
            leapUntil = leapStart + Mathf.Min(JumpWindow, LeapDuration);
            leapFrom = transform.position.y;
            leapTop = Character.GetLiquidLevel() + LeapApex;
            Vector3 velocity = Character.m_body.linearVelocity;
            velocity.y = LeapSpeed(0f, transform.position.y, Time.fixedDeltaTime);
            Character.m_body.linearVelocity = velocity;
        }

        /// <summary>
        /// Called each swim step while a leap lasts; it replaces the vertical velocity with the
        /// profile's target and clears the swim timer.
        /// </summary>
        internal void AfterSwim(float dt)
        {
            if (Time.time >= leapUntil || !Character || !Character.m_body || dt <= 0f)
            {
                return;
            }
            Vector3 velocity = Character.m_body.linearVelocity;
            velocity.y = LeapSpeed(Time.time - leapStart, transform.position.y, dt);
            Character.m_body.linearVelocity = velocity;
            Character.m_swimTimer = 0f;
        }

        /// <summary>
        /// Example: from 0 toward a peak of 1.5, at 0.7 s with dt 0.02, u is 0.514 and the profile
        /// gives 0.999, a target of 1.499. From a height of 1.45 that is (1.499 - 1.45) / 0.02 ≈
        /// 2.44 m/s.
        /// </summary>
        internal float LeapSpeed(float sinceStart, float currentHeight, float dt)
        {
            float after = leapFrom + (leapTop - leapFrom) * LeapProfile((sinceStart + dt) / LeapDuration);
            return Mathf.Clamp((after - currentHeight) / dt, -LeapMaxSpeed, LeapMaxSpeed);
        }

        /// <summary>
        /// Parabola that is 0 at both ends and 1 at u = 0.5; since the leap lasts exactly
        /// LeapDuration, the target returns to the start height.
        /// </summary>
        internal static float LeapProfile(float u)
        {
            return float.IsNaN(u) || u <= 0f || u >= 1f ? 0f : 4f * u * (1f - u);
        }

        internal static bool JumpAllowed(bool swimming, bool dead, float now, float next)
        {
            return swimming && !dead && !float.IsNaN(now) && now >= next;
        }

        // A phase clock: each slot either stays flat or eases up, holds for one
        // to three seconds and eases back down.
        internal static float Bob(float time, float phase, int seed)
        {
            if (float.IsNaN(time) || float.IsInfinity(time) || float.IsNaN(phase) || float.IsInfinity(phase))
            {
                return 0f;
            }
            float at = time + phase;
            int slot = Mathf.FloorToInt(at / BobSlot);
            float into = at - (slot * BobSlot);
            if (Random01(seed, slot, 0) < BobSkip)
            {
                return 0f;
            }
            float hold = Mathf.Lerp(BobMinHold, BobMaxHold, Random01(seed, slot, 1));
            float lift = Mathf.Lerp(BobMinLift, BobMaxLift, Random01(seed, slot, 2));
            float length = (BobRise * 2f) + hold;
            // The rise starts early enough to finish inside its slot, so slots never overlap.
            float begin = Random01(seed, slot, 3) * (BobSlot - length);
            float elapsed = into - begin;
            if (elapsed <= 0f || elapsed >= length)
            {
                return 0f;
            }
            float weight = elapsed < BobRise ? elapsed / BobRise
                         : (elapsed < BobRise + hold ? 1f : (length - elapsed) / BobRise);
            weight = Mathf.Clamp01(weight);
            return lift * weight * weight * (3f - 2f * weight);
        }

        // A stable hash rather than Random.Range, so every peer computes the same value.
        internal static float Random01(int seed, int slot, int salt)
        {
            uint h = unchecked((uint)seed * 374761393u + (uint)slot * 668265263u + (uint)salt * 2246822519u);
            h = (h ^ (h >> 15)) * 0x85EBCA77u;
            h = (h ^ (h >> 13)) * 0xC2B2AE3Du;
            h ^= (h >> 16);
            return (h & 0xFFFFFFu) / (float)0x1000000;
        }

        // Remember where each physics step left the body, so the visual can be
        // blended between steps.
        private void FixedUpdate()
        {
            stepPos = transform.position;
            stepRot = transform.rotation;
            stepKnown = true;
            // Each physics step also adds the hull height to the trail that Ripple samples.
            trail.Push(Time.fixedTime, transform.position.y);
        }

        /// <summary>
        /// Alpha is the fraction of the physics step already passed. With time at 10.01, the step
        /// at 10.00 and a step of 0.02, alpha is 0.5.
        /// </summary>
        internal void SmoothVisual()
        {
            SmoothVisual(Time.fixedDeltaTime > 0f ? (Time.time - Time.fixedTime) / Time.fixedDeltaTime : 1f);
        }

        // The ripple is applied under the interpolated body.
        internal void SmoothVisual(float alpha)
        {
            if (!visual || !smoothable || !stepKnown || !Character || Character.IsDead())
            {
                return;
            }
            Interpolate(stepPos, stepRot, transform.position, transform.rotation, alpha,
                out Vector3 pos, out Quaternion rot);
            visual.rotation = rot * visualRestRot;
            visual.position = pos + rot * visualRestPos;
            Vector3 velocity = Character.m_body ? Character.GetVelocity() : Vector3.zero;
            Ripple(Time.fixedTime + Mathf.Clamp01(alpha) * Time.fixedDeltaTime, pos.y, rot,
                new Vector2(velocity.x, velocity.z).magnitude);
        }

        // Each bone is drawn at the hull's height at the instant a little way
        // behind it, so the wave travels at roughly ship speed. The spacing is
        // converted to seconds with the current speed rather than a fixed one.
        internal void Ripple(float now, float height, Quaternion level, float speed)
        {
            if (spine == null || spine.Length == 0 || trail.Count == 0)
            {
                return;
            }
            int n = spine.Length;
            if (baseKnown == null || baseKnown.Length != n || boneWorldPos == null || boneWorldPos.Length != n)
            {
                boneWorldPos = new Vector3[n];
                boneWorldRot = new Quaternion[n];
                baseLocalPos = new Vector3[n];
                baseLocalRot = new Quaternion[n];
                writtenLocalPos = new Vector3[n];
                writtenLocalRot = new Quaternion[n];
                baseKnown = new bool[n];
            }
            speed = Mathf.Max(WaveMinSpeed, speed);
            // Rotations are taken about the hull's own level axis rather than a
            // fixed world axis.
            Vector3 lateral = level * Vector3.right;
            for (int i = 0; i < n; i++)
            {
                Transform bone = spine[i];
                if (!bone)
                {
                    continue;
                }
                if (baseKnown[i])
                {
                    // Restore the remembered pose unless the animator has written
                    // a new one since the last pass.
                    bool changed = (bone.localPosition - writtenLocalPos[i]).sqrMagnitude >= 1e-10f ||
                                   Quaternion.Angle(bone.localRotation, writtenLocalRot[i]) >= 0.01f;
                    if (!changed)
                    {
                        bone.localPosition = baseLocalPos[i];
                        bone.localRotation = baseLocalRot[i];
                    }
                }
                baseLocalPos[i] = bone.localPosition;
                baseLocalRot[i] = bone.localRotation;
                baseKnown[i] = true;
            }
            for (int i = 0; i < n; i++)
            {
                Transform bone = spine[i];
                if (bone)
                {
                    boneWorldPos[i] = bone.position;
                    boneWorldRot[i] = bone.rotation;
                }
            }
            for (int i = 0; i < n; i++)
            {
                Transform bone = spine[i];
                if (!bone)
                {
                    continue;
                }
                // The slope comes from a central difference across ±0.05 s of the trail.
                float at = now - spineOffset[i] / speed;
                float sampled = trail.At(at, now, height);
                float rate = (trail.At(at + 0.05f, now, height) - trail.At(at - 0.05f, now, height)) / (0.05f * 2f);
                // Only the difference from the current hull height moves the bone, so a flat trail
                // leaves it in place.
                bone.position = boneWorldPos[i] + Vector3.up * (sampled - height);
                bone.rotation = Quaternion.AngleAxis(-BonePitch(rate, speed), lateral) * boneWorldRot[i];
                writtenLocalPos[i] = bone.localPosition;
                writtenLocalRot[i] = bone.localRotation;
            }
        }

        // Negative lets the nose rise as it climbs a wave face. Clamped so an
        // extreme rate cannot fold the neck into the flank.
        internal static float BonePitch(float rate, float speed)
        {
            return float.IsNaN(rate) || float.IsInfinity(rate) ? 0f
                : Mathf.Clamp(Mathf.Atan2(rate, Mathf.Max(WaveMinSpeed, speed)) * Mathf.Rad2Deg, -WavePitchMax, WavePitchMax);
        }

        /// <summary>
        /// Counts parent steps up to this body; a bone outside its hierarchy counts up to the scene
        /// root.
        /// </summary>
        private int Depth(Transform bone)
        {
            int depth = 0;
            for (Transform t = bone; t && t != transform; t = t.parent)
            {
                depth++;
            }
            return depth;
        }

        internal static void SmoothAll()
        {
            foreach (SerpentBody body in Loaded)
            {
                if (body)
                {
                    body.SmoothVisual();
                }
            }
        }

        internal static void Interpolate(Vector3 previousPos, Quaternion previousRot,
            Vector3 currentPos, Quaternion currentRot, float alpha, out Vector3 pos, out Quaternion rot)
        {
            alpha = float.IsNaN(alpha) ? 1f : Mathf.Clamp01(alpha);
            // 25 is compared with a squared distance, so a move of more than 5 m in one step snaps
            // straight to the new pose.
            if (!Finite(previousPos) || (currentPos - previousPos).sqrMagnitude > LeapMaxSpeed)
            {
                alpha = 1f; // first frame, or re-seated by a teleport
            }
            pos = Vector3.Lerp(previousPos, currentPos, alpha);
            rot = Quaternion.Slerp(previousRot, currentRot, alpha);
        }

        // Refuses to move into water too shallow to swim in, probing the depth
        // along the heading. The result is reused briefly while position and
        // heading stay nearly the same.
        internal bool WaterMovement(Vector3 wanted)
        {
            if (Time.unscaledTime < nextShoreProbe &&
                (transform.position - shoreProbePosition).sqrMagnitude < 1f &&
                Vector3.Dot(wanted.normalized, shoreProbeDirection) > 0.98f)
            {
                return !ShoreBlocked;
            }
            nextShoreProbe = Time.unscaledTime + 0.15f;
            shoreProbePosition = transform.position;
            shoreProbeDirection = wanted.normalized;

            // Depth probes at the body and 1.2 m and 3 m ahead; 0.5 is the least depth treated as
            // swimmable.
            bool nowKnown = SerpentDepot.TryDepth(transform.position, out float nowDepth);
            bool nearKnown = SerpentDepot.TryDepth(transform.position + shoreProbeDirection * 1.2f, out float nearDepth);
            bool farKnown = SerpentDepot.TryDepth(transform.position + shoreProbeDirection * 3f, out float farDepth);
            bool clear = ShoreMovementAllowed(nowKnown, nowDepth, nearKnown, nearDepth, farKnown, farDepth);
            // In deep water, also check both sides a little way ahead.
            bool rise = true, fall = true;
            float overRise = 1f, overFall = 1f;
            // Side probes run only when the path is already clear in deep water. Otherwise they
            // stay as known depth 1 and cannot affect UnloadedAhead.
            if (clear && nowDepth >= 0.5f)
            {
                Vector3 side = Vector3.Cross(Vector3.up, shoreProbeDirection) * SeatHeight;
                rise = SerpentDepot.TryDepth(transform.position + shoreProbeDirection * LeapApex + side, out overRise);
                fall = SerpentDepot.TryDepth(transform.position + shoreProbeDirection * LeapApex - side, out overFall);
                clear = rise && overRise >= 0.5f && fall && overFall >= 0.5f;
            }
            ShoreBlocked = !clear;
            // Marks the block as caused by samples not loaded yet, rather than by shallow water.
            ShoreUnloaded = !clear && UnloadedAhead(
                new[] { nowKnown, nearKnown, farKnown, rise, fall },
                new[] { nowDepth, nearDepth, farDepth, overRise, overFall });
            Player ridden = Player.m_localPlayer;
            // Only the local driver sees the warning, at most once every 5 s.
            if (!clear && Time.unscaledTime >= shoreMessage && ridden && Rider(false) == ridden.GetZDOID())
            {
                shoreMessage = Time.unscaledTime + 5f;
                Say("Too shallow. Steer back toward deeper water.");
            }
            return clear;
        }

        /// <summary>
        /// Triggers a lunge when steering yields horizontal speed of 1.5 m/s or less (2.25
        /// squared). It probes 6, 12 and 18 m ahead and keeps the deepest known depth.
        /// </summary>
        internal void Unstick(Vector3 wanted)
        {
            wanted.y = 0f;
            if (wanted.sqrMagnitude < 0.001f || !Character.m_body)
            {
                slowSince = 0f;
                return;
            }
            Vector3 actual = Character.m_body.linearVelocity;
            actual.y = 0f;
            if (actual.sqrMagnitude > 2.25f)
            {
                slowSince = 0f;
                return;
            }
            if (slowSince <= 0f)
            {
                slowSince = Time.time;
            }
            if (Time.time < nextLunge || !SerpentDepot.TryDepth(transform.position, out float here))
            {
                return;
            }
            wanted.Normalize();
            float ahead = float.MinValue;
            foreach (float reach in new[] { 6f, 12f, 18f })
            {
                if (SerpentDepot.TryDepth(transform.position + wanted * reach, out float below))
                {
                    ahead = Mathf.Max(ahead, below);
                }
            }
            if (!LungeAllowed(!Character.IsSwimming(), here, ahead, Time.time - slowSince))
            {
                return;
            }
            nextLunge = Time.time + LungeCooldown;
            slowSince = 0f;
            Character.m_pushForce = wanted * LungeForce;
            actual = Character.m_body.linearVelocity;
            // Gives at least 4 m/s of upward speed alongside the forward push.
            actual.y = Mathf.Max(actual.y, 4f);
            Character.m_body.linearVelocity = actual;
        }

        /// <summary>
        /// Ahead must be at least 1 deep and more than 0.5 deeper than here. Example: beached with
        /// here 0.2 and ahead 1.5 lunges after 0.25 s slow; afloat with here 1.0 it waits 0.75 s,
        /// and with here 2 or more it never lunges.
        /// </summary>
        internal static bool LungeAllowed(bool beached, float here, float ahead, float slowSeconds)
        {
            if (!Finite(new Vector3(here, ahead, slowSeconds)) || ahead < 1f || ahead <= here + 0.5f)
            {
                return false;
            }
            return beached ? slowSeconds >= 0.25f : (here < 2f && slowSeconds >= BobMinLift);
        }

        // True when every known sample is deep enough and at least one is not
        // loaded yet.
        internal static bool UnloadedAhead(bool[] known, float[] depth)
        {
            bool unloaded = false;
            for (int i = 0; i < known.Length; i++)
            {
                if (!known[i])
                {
                    unloaded = true;
                }
                else if (float.IsNaN(depth[i]) || depth[i] < 0.5f)
                {
                    return false;
                }
            }
            return unloaded;
        }

        // Deep water needs deep water ahead; from shallow water, movement is
        // allowed only while the depth keeps increasing ahead.
        internal static bool ShoreMovementAllowed(bool currentKnown, float current, bool nearKnown, float near, bool farKnown, float far)
        {
            if (!currentKnown || !nearKnown || !farKnown || !Finite(new Vector3(current, near, far)))
            {
                return false;
            }
            return current >= 0.5f ? (near >= 0.5f && far >= 0.5f) :
                (current >= -0.5f && near > current + 0.05f && far > near + 0.05f);
        }

        /// <summary>
        /// Releases the local player only if their controlled mount belongs to this serpent.
        /// </summary>
        internal void DetachLocal()
        {
            Player player = Player.m_localPlayer;
            if (player && player.GetDoodadController() is SerpentMount mount && mount.Body == this)
            {
                player.StopDoodadControl();
                SerpentMount.DetachAttachment(player);
            }
        }

        private void OnDestroy()
        {
            DetachLocal();
            Loaded.Remove(this);
            if (View)
            {
                View.Unregister(BoardRpc);
                View.Unregister(ReplyRpc);
                View.Unregister(ReleaseRpc);
                View.Unregister(ControlRpc);
            }
        }

        /// <summary>
        /// Holding the key does nothing. The local rider dismounts; anyone else asks for the
        /// passenger seat when the alternate key is held or a driver already sits, and for the
        /// driver seat otherwise.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !(user is Player player))
            {
                return false;
            }
            if (player == Player.m_localPlayer && Riding(player))
            {
                player.StopDoodadControl();
                return true;
            }
            RequestBoard(player, alt || Rider(false) != ZDOID.None);
            return true;
        }

        internal bool Riding(Player player)
        {
            return player && player.GetDoodadController() is SerpentMount mount && mount.Body == this;
        }

        /// <summary>
        /// Only a player using the command wand fires the hook; any other item is refused.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (!(user is Player) || !FarmCommandWand.IsWand(item))
            {
                return false;
            }
            WandUsed?.Invoke(this);
            return true;
        }

        public string GetHoverName()
        {
            return "Runebound serpent";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        private static string Localize(string text)
        {
            return Localization.instance == null ? text : Localization.instance.Localize(text);
        }

        /// <summary>
        /// The status and label lines are rebuilt at most once per second; the key hints are added
        /// on every call.
        /// </summary>
        public string GetHoverText()
        {
            if (Riding(Player.m_localPlayer))
            {
                return Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Dismount\n[<color=yellow><b>$KEY_Jump</b></color>] Leap");
            }
            // Read only while the cursor rests on it, at a bounded rate.
            if (hoverText is null || Time.unscaledTime - hoverAt >= HoverSeconds)
            {
                hoverAt = Time.unscaledTime;
                SerpentState state = View && View.IsValid() ? SerpentRecord.Read(View.GetZDO()) : null;
                string where = state != null ? SerpentDepot.Say(PlainStatus.Say(SerpentRecord.Status(View.GetZDO())), state.Route) : "";
                hoverText = (state != null ? SerpentFleet.Label(SerpentRecord.CustomName(View.GetZDO()), state.Identity) : GetHoverName()) +
                    "\n" + (string.IsNullOrEmpty(where) ? "Idle" : where);
            }
            return hoverText + Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Ride\n" +
                "[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Ride as passenger\n" +
                "[<color=yellow><b>Command wand</b></color>] Manage");
        }

        private static void Say(string text)
        {
            if (Player.m_localPlayer)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null);
            }
        }

        // A ring buffer of the body's height at each physics step.
        internal sealed class HeightTrail
        {
            private readonly float[] times;
            private readonly float[] heights;
            private int count;
            private int next;

            /// <summary>
            /// At least two slots; times and heights share the same index.
            /// </summary>
            internal HeightTrail(int size)
            {
                times = new float[Mathf.Max(2, size)];
                heights = new float[times.Length];
            }

            internal int Count { get { return count; } }

            /// <summary>
            /// Non-finite input is dropped. A time at or before the newest entry overwrites that
            /// entry's height, so stored times keep strictly increasing.
            /// </summary>
            internal void Push(float time, float height)
            {
                if (float.IsNaN(time) || float.IsInfinity(time) || float.IsNaN(height) || float.IsInfinity(height))
                {
                    return;
                }
                int last = (next - 1 + times.Length) % times.Length;
                if (count > 0 && time <= times[last])
                {
                    heights[last] = height;
                    return;
                }
                times[next] = time;
                heights[next] = height;
                next = (next + 1) % times.Length;
                if (count < times.Length)
                {
                    count++;
                }
            }

            // The height the hull had at the given moment, never later than
            // now and never extrapolated past the newest readings.
            internal float At(float time, float nowTime, float nowHeight)
            {
                if (count == 0 || float.IsNaN(time) || time >= nowTime)
                {
                    return nowHeight;
                }
                int newest = (next - 1 + times.Length) % times.Length;
                float laterTime = times[newest];
                float laterHeight = heights[newest];
                if (time >= laterTime)
                {
                    return (nowTime - laterTime > 0.00001f)
                        ? Mathf.Lerp(laterHeight, nowHeight, (time - laterTime) / (nowTime - laterTime))
                        : nowHeight;
                }
                // Walks back from the newest entry and blends between the first pair that brackets
                // the asked time.
                for (int i = 1; i < count; i++)
                {
                    int index = (newest - i + times.Length) % times.Length;
                    float earlierTime = times[index];
                    float earlierHeight = heights[index];
                    if (time >= earlierTime)
                    {
                        return (laterTime - earlierTime > 0.00001f)
                            ? Mathf.Lerp(earlierHeight, laterHeight, (time - earlierTime) / (laterTime - earlierTime))
                            : earlierHeight;
                    }
                    laterTime = earlierTime;
                    laterHeight = earlierHeight;
                }
                return laterHeight; // older than the trail: the oldest known reading
            }
        }
    }
}
