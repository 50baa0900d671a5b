using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Fenvelor.Guarding
{
    // The running half of a hearthguard: fighting around its post, clearing the
    // post's dungeon, following its player, healing and idling at home.
    internal sealed class GuardSpirit : MonoBehaviour, Interactable
    {
        internal const string TokenKey = "fenvelor.guard.worker.v1";
        internal const string AnchorKey = "fenvelor.guard.anchor.v1";
        internal const string SlotKey = "fenvelor.guard.index.v1";
        internal const string FoughtKey = "fenvelor.guard.fought.v1";
        internal const string DoingKey = "fenvelor.guard.doing.v1";
        internal const float Speed = 9f;
        internal const float IdleSpeed = 3.5f;   // day to day, on its own, like any soul
        internal const float FollowSpeed = 12f;
        internal const float HomeHeight = 1.6f;
        internal const float GroundClearance = 0.5f;
        internal const float WaterClearance = 0.6f;
        internal const float HomeRing = 3.5f;
        internal const float Roam = 1.5f;         // idle looking-about radius
        internal const float HomeHeal = 0.01f;
        internal const float FollowHeal = 0.0025f;
        internal const float CalmSeconds = 3f;
        internal const float FollowCalmSeconds = 10f;
        internal const float HomeReach = 6f;     // within this of its home spot it heals
        internal const float FollowJump = 60f;
        internal const float WandFront = 3f;

        internal ZNetView View;
        internal GuardState State;               // recomputed locally, five times a second
        internal Character Target;               // the owner's pick
        private ZDO record, homePost;
        private Character character;
        private Rigidbody body;
        private float nextRead, nextChoice, nextStrike, nextHeal, nextStamp, yawVelocity;
        private Vector3 velocity;
        private uint readRevision;
        private bool followingNow;
        private bool shooting;
        private GuardClearing.Thing job;
        private float nextJob, jobSince;

        // Other peers show a swing only within SwingSeen of the guard.
        private const string SwingRpc = "RB_GuardSwing";
        internal const float SwingSeen = 10f;
        private GuardWeaponVisual weaponVisual;

        internal ZDO HomePost { get { return homePost; } }

        internal static readonly List<GuardSpirit> Loaded = new List<GuardSpirit>();

        internal string Label
        {
            get
            {
                // The slot index is shown counting from one. Without a valid view the label reads
                // Hearthguard 1.
                return "Hearthguard " + ((View == null || !View.IsValid() ? 0
                    : View.GetZDO().GetInt(SlotKey)) + 1);
            }
        }

        // Loot it may gather marked with: only while it is at its post and not
        // following a player.
        internal string LootTag
        {
            get
            {
                return State != null && State.Home && !followingNow
                    ? State.Post.ToString("N") : null;
            }
        }

        // What the worker's line reports, saying why a guard at its post is idle.
        internal string WorkStatus
        {
            get
            {
                ZDO z = View != null && View.IsValid() ? View.GetZDO() : null;
                string doing = z == null ? null : z.GetString(GuardSpirit.DoingKey);
                if (doing == null) doing = "";
                if (State == null) return "Waiting for shrine";
                // Down always reports the state's own status.
                if (State.Phase == GuardState.Step.Down) return State.Status;
                if (doing.Length > 0) return doing;
                // With work enabled, or while following, the state's status is shown; the work-off
                // texts apply only otherwise.
                if (!Farming.PostWork.Disabled(homePost) || State.Following)
                    return State.Status;
                return State.CurrentAction ? "Finishing this trip; Work OFF next" : "Work disabled - idle at shrine";
            }
        }

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            character = GetComponent<Character>();
            body = GetComponent<Rigidbody>();
            Loaded.Add(this);
            if (View != null)
            {
                View.Register<ZDOID, Vector3>(ShotRpc, RPC_Shot);
                View.Register<Vector3>(SwingRpc, RPC_Swing);
            }
        }

        private void RPC_Swing(long sender, Vector3 point)
        {
            // A headless peer has no visuals to show, so it ignores the swing.
            if (View == null || !View.IsValid() || GUIManager.IsHeadless()) return;
            if (!Farming.FarmCensus.Point(point).IsValid
                || (point - transform.position).sqrMagnitude > SwingSeen * SwingSeen) return;
            if (weaponVisual == null) weaponVisual = GetComponent<GuardWeaponVisual>();
            if (weaponVisual != null) weaponVisual.Swing(point);
        }

        // Land a melee blow only once the swing has reached the target: hitting on
        // the first frame would let the swing animation trail a hit already dealt.
        private Blow blow;

        private sealed class Blow
        {
            internal float At;
            internal Character Target;
            internal GuardClearing.Thing Pile;
            internal GuardArms Arms;
        }

        private void LandBlow(float now)
        {
            if (blow != null && now >= blow.At)
            {
                Blow b = blow;
                // The blow is cleared before it strikes so that it lands exactly once.
                blow = null;
                if (b.Pile != null) GuardClearing.Strike(character, b.Pile, b.Arms);
                else GuardCombat.Strike(character, b.Target, b.Arms);
            }
        }

        // Only the owner strikes; the broadcast lets other peers show the shot.
        private const string ShotRpc = "RB_GuardShot";
        private Shot shot;

        private sealed class Shot
        {
            internal float At;
            internal Character Target;
            internal GuardClearing.Thing Pile;
            internal GuardArms Arms;
            internal Vector3 Aim;
            internal bool Mine;
        }

        private void RPC_Shot(long sender, ZDOID targetId, Vector3 aim)
        {
            if (View == null || !View.IsValid() || GUIManager.IsHeadless()) return;
            GuardArms arms;
            Character target;
            if (View.IsOwner())
            {
                // The broadcast from Attack also reaches the owner, and the owner draws with its
                // own stored arms, target and aim, not the ones sent back.
                if (shot == null || !shot.Mine) return;
                arms = shot.Arms; target = shot.Target; aim = shot.Aim;
            }
            else
            {
                arms = GuardPost.Arms(homePost);
                if (arms == null || !arms.Ranged) return;
                if (!Farming.FarmCensus.Point(aim).IsValid
                    || (aim - transform.position).sqrMagnitude > 36f * 36f) return;
                GameObject t = targetId != ZDOID.None && ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(targetId) : null;
                target = t != null ? t.GetComponent<Character>() : null;
                // A remote peer builds its own unmarked Shot so that LooseShot later only launches
                // a visual, timed to the same release delay.
                shot = new Shot { At = Time.time + GuardWeaponAim.ReleaseOf(arms.Type), Target = target, Arms = arms, Aim = aim };
            }
            if (weaponVisual == null) weaponVisual = GetComponent<GuardWeaponVisual>();
            if (weaponVisual != null) weaponVisual.Shoot(arms, target, aim);
        }

        private void LooseShot(float now)
        {
            if (shot == null || now < shot.At) return;
            Shot s = shot;
            shot = null;
            // Only the owner with its own pending shot applies damage; every other peer, the
            // owner's own echo included, launches a projectile purely for show.
            bool owner = s.Mine && View.IsOwner();
            if (!owner && GUIManager.IsHeadless()) return;
            GuardArms arms = s.Arms;
            Character target = s.Target;
            GuardClearing.Thing pile = s.Pile;
            Character self = character;
            Vector3 aimedAt = target && !target.IsDead() ? target.GetCenterPoint() : s.Aim;
            if (weaponVisual == null) weaponVisual = GetComponent<GuardWeaponVisual>();
            // The visual's mouth is used when it has one; otherwise the fixed muzzle is.
            Vector3 muzzle = weaponVisual != null && weaponVisual.Mouth(aimedAt, out Vector3 mouth) ? mouth : Muzzle;
            if (!owner) { GuardShot.Launch(arms, muzzle, target, aimedAt, null); return; }
            GuardCombat.Loose(arms, muzzle, aimedAt);
            // The pile, target and self are copied to locals because the shot field is already
            // cleared and may hold a newer shot by the time this projectile lands.
            GuardShot.Launch(arms, muzzle, target, aimedAt, point =>
            {
                // The guard may have died or been destroyed while the projectile was in flight, so
                // the hit is dropped then.
                if (self == null || self.IsDead()) return;
                if (pile != null) GuardClearing.Strike(self, pile, arms);
                else GuardCombat.Land(self, target, point, arms);
            });
        }

        private Vector3 Muzzle
        {
            get { return transform.position + transform.forward * 0.4f + Vector3.up * 0.2f; }
        }

        // Cached for a fifth of a second.
        private float nextSight;
        private bool sight;

        private bool Sees(Vector3 aim, float now, Transform own = null)
        {
            // The answer is cached for 0.2 s regardless of aim or own, so a different aim inside
            // that window gets the earlier answer.
            if (now >= nextSight) { nextSight = now + 0.2f; sight = GuardArms.Sight(Muzzle, aim, own); }
            return sight;
        }

        // In reach of a swing, or for a bow within 18 m with a clear line.
        private bool InReach(GuardArms arms, Character target, float now)
        {
            Vector3 aim = target.GetCenterPoint();
            float d2 = (aim - transform.position).sqrMagnitude;
            // Distances are compared squared; the bow limit of 18 m is 324.
            float swing = GuardCombat.StrikeReach(target);
            if (d2 <= swing * swing) return true;
            return arms.Ranged && d2 <= 18f * 18f && Sees(aim, now);
        }

        // A melee blow lands later through LandBlow; a bow shot is released later
        // through LooseShot.  Either way every peer is told so it can show it.
        private void Attack(GuardArms arms, Character target, GuardClearing.Thing pile, float now)
        {
            if (!target && pile == null) return;
            // The cooldown starts when the attack begins, not when it lands.
            nextStrike = now + arms.Interval;
            Vector3 from = Muzzle;
            Vector3 aim = target ? target.GetCenterPoint() : GuardClearing.PileAim(pile);
            if (!arms.Ranged)
            {
                // Contact delay depends on whether the weapon's item type makes it a heavy swing.
                blow = new Blow { At = now + GuardWeaponSwing.ContactOf(GuardWeaponSwing.Heavy(arms.Weapon.m_shared.m_itemType)), Target = target, Pile = pile, Arms = arms };
                GuardCombat.Swing(arms, from, aim);
                View.InvokeRPC(ZNetView.Everybody, SwingRpc, aim);
                return;
            }
            shot = new Shot { At = now + GuardWeaponAim.ReleaseOf(arms.Type), Target = target, Pile = pile, Arms = arms, Aim = aim, Mine = true };
            View.InvokeRPC(ZNetView.Everybody, ShotRpc, target ? target.GetZDOID() : ZDOID.None, aim);
        }

        private void OnDestroy()
        {
            Loaded.Remove(this);
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, and only the local player's own press opens the panel.
            if (hold || user != Player.m_localPlayer) return false;
            GuardCargoPanel.Open(this);
            return true;
        }

        // The wand assigns or clears this guard; E opens its panel.
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (user != Player.m_localPlayer || !Farming.FarmCommandWand.IsWand(item)) return false;
            // Before the first Read, the state is read straight from the record.
            GuardState state = State ?? GuardRecord.Read(GuardRecord.For(this));
            return GuardSelection.Use(state == null ? null : GuardRecord.Post(state), this, user, item);
        }

        internal static Player FindPlayer(long id)
        {
            // An id of 0 means no player. Dead players are never returned.
            if (id == 0) return null;
            foreach (Player p in Player.s_players)
                if (p && !p.IsDead() && p.GetPlayerID() == id) return p;
            return null;
        }

        // Five times a second, and only as a cache: the record is the truth, and a
        // station change or a deleted post makes it false without this guard
        // having heard a word.
        private void Read()
        {
            // Unscaled time keeps this cache refreshing even when the time scale changes.
            if (Time.unscaledTime < nextRead) return;
            nextRead = Time.unscaledTime + 0.2f;
            // A record that is gone or replaced is looked up again and read afresh.
            if (record == null || !record.IsValid()
                || ZDOMan.instance.GetZDO(record.m_uid) != record)
            {
                record = GuardRecord.For(this);
                State = null;
            }
            // The state is re-read only on a new record or a changed data revision.
            if (record != null && (State == null || record.DataRevision != readRevision))
            {
                State = GuardRecord.Read(record);
                readRevision = record.DataRevision;
            }
            // A post reference that can no longer be found is the same as having
            // no post.
            if (homePost == null || !homePost.IsValid()
                || ZDOMan.instance.GetZDO(homePost.m_uid) != homePost)
                homePost = State == null ? null : GuardRecord.Post(State);
        }

        private void FixedUpdate()
        {
            if (View == null || !View.IsValid() || character == null || character.IsDead()
                || ZNet.instance == null) return;
            // Released before the owner check so that remote peers still loose the visual shots
            // they were told about.
            LooseShot(Time.time);
            Read();
            if (State == null || body == null) return;

            Player follow = State.FollowPlayer != 0 && State.Phase != GuardState.Step.Down && State.Living
                ? FindPlayer(State.FollowPlayer) : null;
            followingNow = follow != null;
            // The machine of the player being followed takes ownership, so its own steps drive the
            // guard it sees.
            if (follow == Player.m_localPlayer && follow != null && !View.IsOwner())
                View.ClaimOwnership();

            // A pending blow is dropped on a peer that is not the owner, because only the owner
            // lands blows.
            if (!View.IsOwner()) { blow = null; return; }

            ZDO z = View.GetZDO();
            float now = Time.time;
            // Runs before the fight is re-chosen, so a blow already timed still lands on the
            // target it was aimed at.
            LandBlow(now);   // a blow in the air lands even while the fight changes hands
            string mine = State.OnAssignment ? GuardAssign.Mark(State.AssignedPost) : "";
            // Written only when it differs, so an unchanged mark does not dirty the record each
            // physics step.
            if (z.GetString("fenvelor.guard.assigned.v1") != mine) z.Set("fenvelor.guard.assigned.v1", mine);
            // Clearing is skipped while following. When it uses the step, the guard only heals and
            // neither fights nor moves freely.
            if (follow == null && Clear(z, now)) { Heal(follow, now); return; }

            Fight(z, follow, now);
            Heal(follow, now);
            Move(z, follow);
        }

        // The centre a soul holds to: its own shrine, or its assigned place.
        // A deleted post leaves no radius to widen, hence the shrine default.
        internal static float StationRadius(GuardState s, ZDO homePost)
        {
            // Without a post, the radius falls back to 50 m.
            return s.OnAssignment ? GuardAssign.Radius(s)
                : homePost == null ? 50f : GuardPost.Radius(homePost);
        }

        // The soul's task arena: where it holds and how far it will go.
        // Ordinarily the post's clearing; a raid widens it to the raid's line,
        // and a followed player gives a fixed radius around them.
        private bool Arena(Player follow, out Vector3 center, out float radius, out bool raid)
        {
            center = State.Station;
            radius = StationRadius(State, homePost);
            raid = false;
            // Only an idle, living guard has an arena.
            if (State.Phase != GuardState.Step.Idle || !State.Living) return false;
            if (follow)
            {
                center = follow.transform.position;
                radius = 25f;
                // A followed player's arena needs only an armed post, not enabled work.
                return GuardPost.Armed(homePost);
            }
            if (homePost == null || Farming.PostWork.Disabled(homePost) || !GuardPost.Armed(homePost)) return false;
            if (GuardCombat.Raid(State.Station, out Vector3 focus, out float length))
            { center = focus; radius = length; raid = true; }
            return true;
        }

        private void Fight(ZDO z, Player follow, float now)
        {
            // No arena, no fight: a disabled post stays put at the shrine.
            Vector3 arena; float length; bool raid;
            if (!Arena(follow, out arena, out length, out raid)) { Target = null; }
            else if (now >= nextChoice)
            {
                nextChoice = now + 0.4f;
                // Targets that other guards of the same post already hold are passed to Choose as
                // a set.
                HashSet<Character> theirs = new HashSet<Character>(
                    Loaded.Where(o => o && o != this && o.Target && o.State != null
                        && o.State.Post == State.Post).Select(o => o.Target));
                Target = GuardCombat.Choose(character, arena, length, raid, follow, Target, theirs);
            }
            // The current target is dropped between choices as soon as it dies or is disabled.
            if (Target) { if (Target.IsDead() || !Target.isActiveAndEnabled) Target = null; }
            string line = "";
            shooting = false;
            if (Target)
            {
                lastFight = now;
                // The fought stamp is network time in ticks, written at most every 0.5 s. Calm
                // reads it.
                if (now >= nextStamp) { nextStamp = now + 0.5f; z.Set(FoughtKey, ZNet.instance.GetTime().Ticks); }
                string says = Localization.instance.Localize(Target.m_name);
                line = (raid ? "Answering the raid: fighting " : "Fighting ") + Article(says) + says;
                GuardArms arms = GuardPost.Arms(homePost);
                bool inReach = arms != null && InReach(arms, Target, now);
                shooting = inReach && arms.Ranged;
                if (inReach && now >= nextStrike) Attack(arms, Target, null, now);
            }
            else if (follow) line = "Following " + follow.GetPlayerName();
            else if (raid) line = "Answering the raid";
            // Written only when it changes.
            if (line != doing) { doing = line; z.Set(DoingKey, line); }
        }

        // Clearing the post's dungeon.  Returns true when this step was spent on it.
        private bool Clear(ZDO z, float now)
        {
            bool inside = Mining.MiningDungeon.Interior(transform.position);

            // A trip or a delivery in hand is carried first while the guard or its
            // goal is inside a dungeon.
            Vector3 carried;
            // Carrying outranks clearing whenever the guard or its goal is inside a dungeon. Speed
            // there is 6 inside and 9 outside.
            if (Carrying(out carried) && (inside || Mining.MiningDungeon.Interior(carried)))
            {
                Target = null;
                job = null;
                if (z.GetString("fenvelor.guard.clearing.v1") != "") z.Set("fenvelor.guard.clearing.v1", "");
                SetDoing(z, "");
                // A hand-off still pending: stand still until it is done.
                if (State.Pending) { velocity = Vector3.zero; return true; }
                // While a hand-off is pending the guard only stands still; otherwise it travels.
                Navigate(z, carried, inside ? 6f : 9f);
                return true;
            }

            GuardArms arms = homePost != null ? GuardPost.Arms(homePost) : null;
            if (State.Phase != GuardState.Step.Idle || !State.Living || arms == null
                || homePost == null || Farming.PostWork.Disabled(homePost)
                || GuardCombat.Raid(State.Station, out _, out _)
                || !GuardClearing.Current(State, out Vector2s dungeon, out string declined))
            {
                if (z.GetString("fenvelor.guard.clearing.v1") != "") z.Set("fenvelor.guard.clearing.v1", "");
                job = null;
                // Outside a dungeon, with no clearing to do, the step is left to Fight and Move.
                if (!inside) return false;

                Target = null;
                SetDoing(z, "Leaving the dungeon");
                Navigate(z, HomeSpot(State.Station, State.Slot), 9f, null);
                return true;
            }
            string dungeonName = GuardClearing.DungeonName(dungeon);
            string zone = GuardClearing.Zone(dungeon);
            if (z.GetString("fenvelor.guard.clearing.v1") != zone) z.Set("fenvelor.guard.clearing.v1", zone);

            if (job == null || job.Gone || now >= nextJob)
            {
                nextJob = now + 0.4f;
                if (inside) GuardClearing.KeepFresh(dungeon, GuardClearing.OpenDoors(dungeon));
                // An id is skipped until the time stored for it in unreachable has passed.
                GuardClearing.Thing next = GuardClearing.Next(dungeon, transform.position, character, id => unreachable.TryGetValue(id, out float off) && now < off);
                // A new job, or losing one, restarts the progress timer. The same job id keeps its
                // timer, so refreshing every 0.4 s does not hide a stall.
                if (next == null || job == null || next.Id != job.Id) { job = next; jobSince = now; jobBest = float.MaxValue; }
            }

            if (job == null)
            {
                Target = null;
                Mining.MiningDungeon.Report report = Mining.MiningDungeon.Inspect(dungeon);
                // A known entrance is walked to. Otherwise, outside with a located dungeon, it
                // flies straight to the anchor.
                if (Mining.MiningDungeon.Entrance(dungeon, out Mining.MiningDungeon.Gateway exit))
                {
                    // Nothing to do from here: go to the entrance.
                    SetDoing(z, "Clearing the " + dungeonName + ": " + GuardClearing.Left(report) + " left");
                    Navigate(z, exit.LandInside + Vector3.up, inside ? 6f : 9f, null);
                }
                else if (!inside && report.Located)
                {
                    SetDoing(z, "Going to the " + dungeonName + ": " + GuardClearing.Left(report) + " left");
                    if (!flyingTo.Equals(dungeon))
                    {
                        flyingTo = dungeon;
                        // flyingTo makes this log once per dungeon, not every step.
                        Jotunn.Logger.LogInfo("Fenvelor guard: " + Label + " flies to the " + dungeonName + " at " + report.Anchor.ToString("0") + " (its entrance isn't loaded here yet).");
                    }
                    Fly(z, report.Anchor + Vector3.up * HomeHeight);
                }
                else SetDoing(z, "Clearing the " + dungeonName + ": " + GuardClearing.Left(report) + " left");
                return true;
            }
            Vector3 hover = job.Hover, from = transform.position;

            Vector3 at = job.Where;
            float gap = Utils.DistanceXZ(from, at);
            float lift = Mathf.Abs(from.y - hover.y);
            // Working needs the guard inside, within the job's horizontal reach, and no more than
            // 2.5 m above or below the hover point.
            bool working = Mining.MiningDungeon.Interior(from) && gap <= job.Reach(character) && lift <= 2.5f;

            // A bow also works from where it has a clear line within 18 m.
            if (!working && arms.Ranged && Mining.MiningDungeon.Interior(from)
                && (job.Kind == GuardClearing.Kind.Creature && job.Creature
                    || job.Kind == GuardClearing.Kind.Pile))
            {
                Vector3 aim = job.Kind == GuardClearing.Kind.Creature ? job.Creature.GetCenterPoint() : GuardClearing.PileAim(job);
                Vector3 delta = aim - from;
                working = delta.sqrMagnitude <= 18f * 18f
                    && Sees(aim, now, job.Kind == GuardClearing.Kind.Pile && job.View ? job.View.transform : null);
            }

            if (!working)
            {
                // Not getting any closer to its job for twenty seconds: first retry
                // the dungeon's routes, then log it and set the job aside.
                if (gap < jobBest - 0.5f) { jobBest = gap; jobSince = now; }
                else if (now - jobSince > 20f && Mining.MiningDungeon.Interior(from)
                    && GuardClearing.RetryFresh(dungeon))
                {
                    jobSince = now;
                    jobBest = float.MaxValue;
                }
                else if (now - jobSince > 20f)
                {
                    Jotunn.Logger.LogInfo("Fenvelor guard: " + Label + " can't reach " + job.Name + " at " + at.ToString("0")
                        + " in the " + dungeonName + " (" + gap.ToString("0.0") + " m off; " + (Mining.MiningDungeon.Problem(z.m_uid) ?? "no route problem")
                        + ", walk fault " + Mining.MiningCrypt.WalkFault + "); trying the next one.");
                    // The job is skipped for 30 s. Past 64 entries the whole table is emptied
                    // rather than trimmed.
                    unreachable[job.Id] = now + 30f;
                    if (unreachable.Count > 64) unreachable.Clear();
                    job = null;
                    return true;
                }
            }

            Target = job.Kind == GuardClearing.Kind.Creature ? job.Creature : null;
            if (Target)
            {
                lastFight = now;
                if (now >= nextStamp) { nextStamp = now + 0.5f; z.Set(FoughtKey, ZNet.instance.GetTime().Ticks); }
            }
            SetDoing(z, "Clearing the " + dungeonName + ": " + (job.Kind == GuardClearing.Kind.Creature ? "fighting " + Article(job.Name) + job.Name
                : job.Kind == GuardClearing.Kind.Pile ? "breaking a body pile"
                : job.Kind == GuardClearing.Kind.Spawner ? "waking a spawner"
                : "rousing a lurking creature"));

            if (working)
            {
                velocity = Vector3.zero;
                Farming.FarmSpiritTravel.FaceTarget(character, body, at, ref yawVelocity, Time.fixedDeltaTime);
                if (job.Kind == GuardClearing.Kind.Creature)
                { if (now >= nextStrike) Attack(arms, job.Creature, null, now); }
                else if (job.Kind == GuardClearing.Kind.Pile) { if (now >= nextStrike) Attack(arms, null, job, now); }
                else if (GuardClearing.Trip(job)) { job = null; nextJob = now; }
            }
            else Navigate(z, hover, inside ? 6f : 9f, job.Kind == GuardClearing.Kind.Creature ? job.Creature : null);
            return true;

        }

        // Writes the status line only when it changes.
        private void SetDoing(ZDO z, string text)
        {
            if (text != doing) { doing = text; z.Set(DoingKey, text); }
        }

        // Where a trip or a delivery in hand has to be carried to, or false when
        // there is nothing to carry.
        private bool Carrying(out Vector3 goal)
        {
            goal = Vector3.zero;
            if (State == null || !State.Living || State.Phase == GuardState.Step.Down) return false;
            if (State.Working && State.Current != null) { goal = State.Current.Spot; return true; }
            if (State.Phase == GuardState.Step.Deliver
                && (State.PendingChest ?? State.DeliverLink) != null)
            { goal = State.DeliverSpot; return true; }
            return false;
        }

        // One step's waypoint and whether the soul jumps to it, found inside a
        // dungeon navigation pass.
        internal static bool NextStep(ZDOID id, Vector3 from, Vector3 target, out Vector3 waypoint, out bool jump)
        {
            using (new Mining.MiningCryptNavigation.Pass(true))
                return Mining.MiningDungeon.Next(id, from, target, out waypoint, out jump);
        }

        // The dungeon last flown toward, so the flight is logged once.
        private Vector2s flyingTo = new Vector2s(short.MinValue, short.MinValue);

        private void Fly(ZDO z, Vector3 goal)
        {
            Vector3 point = Lift(Vector3.MoveTowards(transform.position, goal, Speed * Time.fixedDeltaTime));
            // A point off the census leaves the guard where it is for this step.
            if (!Farming.FarmCensus.Point(point).IsValid) return;
            Farming.FarmSpiritTravel.FaceTarget(character, body, goal, ref yawVelocity, Time.fixedDeltaTime);
            body.position = point;
            transform.position = point;
            z.SetPosition(point);
            z.SetRotation(body.rotation);
        }

        // One position per physics step toward the next waypoint.  A creature in
        // the way is stepped around rather than walked through.
        private void Navigate(ZDO z, Vector3 target, float speed, Character keepOff = null)
        {
            if (!NextStep(z.m_uid, transform.position, target, out Vector3 waypoint, out bool jump))
            { velocity = Vector3.zero; return; }
            // A jump waypoint is reached by placing the guard there, not by stepping.
            if (jump)
            {
                Place(z, waypoint);
                return;
            }
            Vector3 next = Vector3.MoveTowards(transform.position, waypoint, speed * Time.fixedDeltaTime);
            // Keep-off distance is the creature's radius plus 0.8 m.
            if (keepOff) next = KeepOff(transform.position, next, keepOff.transform.position, keepOff.GetRadius() + 0.8f, speed * Time.fixedDeltaTime);
            next = Lift(next);
            if (!Farming.FarmCensus.Point(next).IsValid) return;
            Farming.FarmSpiritTravel.FaceTarget(character, body, keepOff ? keepOff.transform.position : waypoint, ref yawVelocity, Time.fixedDeltaTime);
            body.position = next;
            transform.position = next;
            z.SetPosition(next);
            z.SetRotation(body.rotation);
        }

        // A step that would close in on the creature is held in place; one already
        // inside the minimum distance is pushed out sideways, if the way is clear.
        internal static Vector3 KeepOff(Vector3 from, Vector3 next, Vector3 creature, float min, float step)
        {
            // For example, with min 2: from 2.5 m to 1.8 m is held in place. From 1.5 m with step
            // 0.15, the guard is pushed 0.15 m outward.
            float now = Utils.DistanceXZ(from, creature), after = Utils.DistanceXZ(next, creature);
            // A step that ends at least min away, or does not close in, is kept unchanged.
            if (after >= min || after >= now) return next;
            Vector3 held = new Vector3(from.x, next.y, from.z);
            if (now >= min - 0.05f) return held;
            Vector3 off = from - creature; off.y = 0f;
            // Standing exactly on the creature gives no direction, so forward is used.
            if (off.sqrMagnitude < 0.0001f) off = Vector3.forward;
            Vector3 side = held + off.normalized * Mathf.Min(min - now, step);
            // The sideways push is taken only if MiningCryptMotion.Clear allows it; otherwise the
            // guard stays held.
            return Mining.MiningCryptMotion.Clear(from, side) ? side : held;
        }

        // Back above the ground and the water outside a dungeon; inside one the
        // point is left as it is.
        internal static Vector3 Lift(Vector3 point)
        {
            if (Mining.MiningDungeon.Interior(point)) return point;
            // For example, floor 28 and sea 30 give a height of at least 30.6. Without a
            // ZoneSystem, sea level is taken as 30.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float floor))
                point.y = Mathf.Max(point.y, floor + GroundClearance);
            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            point.y = Mathf.Max(point.y, sea + WaterClearance);
            return point;
        }

        internal static string Article(string name)
        {
            // Only the first letter is checked. An empty name gets "a ".
            return name.Length > 0 && "AEIOUaeiou".IndexOf(name[0]) >= 0 ? "an " : "a ";
        }

        // Once a second, and never mid-fight: it heals beside its home spot, or more
        // slowly while following its player or on assignment.
        private float lastFight = -999f;

        private void Heal(Player follow, float now)
        {
            if (now < nextHeal) return;
            nextHeal = now + 1f;
            // Max health is fitted before the full-health check, so a raised maximum is healed
            // toward.
            FitHealth();

            float full = character.GetMaxHealth();
            if (character.GetHealth() >= full || Target) return;

            float rate = GuardAttachment.HealRate(homePost);
            // Following or on assignment heals 0.25 % of max per second after 10 calm seconds. At
            // home it is 1 % after 3 s within 6 m of the home spot. With max 400 and rate 1, that
            // is 1 HP/s against 4 HP/s.
            if (follow != null || State.OnAssignment)
            {
                if (now - lastFight >= FollowCalmSeconds)
                    character.Heal(full * FollowHeal * rate, false);
            }
            else if (now - lastFight >= CalmSeconds && (transform.position - HomeSpot(State.Anchor, State.Slot)).sqrMagnitude <= HomeReach * HomeReach)
                character.Heal(full * HomeHeal * rate, false);
        }

        // Max health follows the post; current health keeps the fraction it had.
        private void FitHealth()
        {
            if (homePost == null) return;
            float target = GuardWork.MaxHealth(homePost), full = character.GetMaxHealth();
            // Differences under 0.5 HP are ignored so the maximum is not reset every second.
            if (Mathf.Abs(target - full) < 0.5f) return;
            float fraction = full > 0f ? Mathf.Clamp01(character.GetHealth() / full) : 1f;
            character.SetMaxHealth(target);
            // For example, 150 of 200 refitted to 300 becomes 225. It never drops below 1 HP.
            character.SetHealth(Mathf.Max(1f, target * fraction));
        }

        private void Move(ZDO z, Player follow)
        {
            Vector3 to; float speed;
            // Held inside its station's radius, except while following a player
            // or chasing a fight that a raid or a follow calls for.
            bool held = true;
            // Where to face while a wand-holding player is followed.
            Vector3? riderAt = null;
            float roam = StationRadius(State, homePost) + 20f;
            if (Target)
            {
                // Just outside the creature's reach, on the side the guard is on.
                Vector3 aim = Target.GetCenterPoint();
                Vector3 off = transform.position - aim; off.y = 0f;
                if (off.sqrMagnitude < 0.01f) off = transform.forward;
                float keepAway = Target.GetRadius() + 1.1f;
                // A bow keeps its distance.
                if (shooting) keepAway = Mathf.Clamp(off.magnitude, keepAway, 14f);
                to = aim + off.normalized * keepAway;
                speed = Speed;
                // Only a raid or a follow lets a fight pull the guard outside its station clamp.
                if (GuardCombat.Raid(State.Station, out _, out _) || follow != null) held = false; // chase the fight
            }
            else if (follow != null)
            {
                Vector3 behind = -follow.transform.forward; behind.y = 0f;
                if (behind.sqrMagnitude < 0.01f) behind = Vector3.back;
                // With a wand in hand the soul goes in front of the player, centred;
                // otherwise behind and to one side.
                bool wanded = HoldsWand(follow);
                // Side offset alternates by slot parity, +1.2 or -1.2 m, so two followers do not
                // stack.
                Vector3 spread = Vector3.Cross(Vector3.up, behind.normalized)
                    * (wanded ? 0f : State.Slot % 2 == 0 ? 1.2f : -1.2f);
                // Behind is 2.5 m back; with a wand it is 3 m in front and centred. Both are 1.4 m
                // up.
                to = follow.transform.position + behind.normalized * (wanded ? -3f : 2.5f) + spread + Vector3.up * 1.4f;
                if (wanded) riderAt = follow.transform.position + Vector3.up * 1.4f;
                float d = Vector3.Distance(transform.position, to);
                // Beyond FollowJump (60 m) the guard is placed directly instead of flown.
                if (d > FollowJump) { Place(z, to); return; } // it lost them through a portal or a wall
                // It closes at 12 m/s when over 6 m off or in front of a wand, otherwise at 3.5
                // m/s.
                speed = d > 6f || wanded ? FollowSpeed : 3.5f;
                held = false;
            }
            else
            {
                // An assigned soul is held to its assignment, not to its shrine.
                if (State.OnAssignment && (transform.position - State.Station).sqrMagnitude > 60f * 60f)
                { Place(z, HomeSpot(State.Station, State.Slot)); return; } // carried too far; relocate
                // Goal also replaces roam with its wider radius, so trips may leave the station.
                if (!Goal(State, homePost, transform.position, ZNet.instance.GetTimeSeconds(),
                    Farming.FarmWorkerInventory.IsOpen(record, GuardNetwork.Now),
                    Farming.IdleGrace.Settling(z.m_uid, OnJob(State)), out to, out bool jump, out roam))
                { velocity = Vector3.zero; return; }
                speed = jump ? Speed : IdleSpeed;
            }

            // The goal is lifted before smoothing, and the point again after clamping, since the
            // clamp can move it below the ground or water line.
            Vector3 point = Vector3.SmoothDamp(transform.position, Lift(to), ref velocity, 0.25f, speed, Time.fixedDeltaTime);
            // The clamp keeps the guard within station radius + 20 m of its station.
            if (held) point = Mining.MiningDungeon.Clamp(point, State.Station, roam);
            point = Lift(point);
            if (!Farming.FarmCensus.Point(point).IsValid) return;
            Vector3 ahead = Target ? Target.transform.position : (riderAt ?? to);
            Farming.FarmSpiritTravel.FaceTarget(character, body, ahead, ref yawVelocity, Time.fixedDeltaTime);
            body.position = point;
            transform.position = point;
            z.SetPosition(point);
            z.SetRotation(body.rotation);
        }

        internal static bool HoldsWand(Player p)
        {
            if (!p) return false;
            if (p == Player.m_localPlayer) return Farming.FarmCommandWand.IsWand(p.GetRightItem());
            // A remote player's item is known only through its record, so the stored right-item
            // hash is compared with the wand's.
            return p.m_nview && p.m_nview.IsValid()
                && p.m_nview.GetZDO().GetInt(ZDOVars.s_rightItem) == WandHash;
        }

        private static readonly int WandHash = StringExtensionMethods.GetStableHashCode("Fenvelor_CommandWand");

        private void Place(ZDO z, Vector3 at)
        {
            at = Lift(at);
            if (!Farming.FarmCensus.Point(at).IsValid) return;
            // Velocity is zeroed so SmoothDamp does not carry momentum across a jump.
            velocity = Vector3.zero;
            body.position = at;
            transform.position = at;
            z.SetPosition(at);
        }

        /// <summary>
        /// Whether the soul has something in hand: a pending hand-off, a trip
        /// being worked, or a delivery with somewhere to go.
        /// </summary>
        internal static bool OnJob(GuardState state)
        {
            // This must agree with Carrying and Goal on what counts as a trip or delivery in hand.
            return state.Pending || (state.Current != null && state.Working)
                || (state.Phase == GuardState.Step.Deliver
                    && (state.PendingChest ?? state.DeliverLink) != null);
        }

        internal static bool Goal(GuardState state, ZDO homePost, Vector3 at, double seconds,
            bool inventoryOpen, bool settling,
            out Vector3 target, out bool flying, out float radius)
        {
            target = Vector3.zero; flying = false;

            // Trips and deliveries may go further than the station's own radius.
            radius = StationRadius(state, homePost) + 20f + FollowJump;
            // A pending hand-off or an open inventory holds the guard still.
            if (state.Pending || inventoryOpen) { return false; }

            Farming.FarmStorageState.Link sack = state.PendingChest ?? state.DeliverLink;
            if (state.Current != null && state.Working)               // its trip comes first
            { target = state.Current.Spot; flying = true; }
            else if (state.Phase == GuardState.Step.Deliver && sack != null)
            { target = state.DeliverSpot; flying = true; }
            else
            {
                // Far from the station it flies back home unless it holds loot there;
                // near it, it may rest instead of strolling.
                bool away = (at - state.Station).sqrMagnitude > 12f * 12f;
                // A guard that holds loot while away stays where it is and does not fly home.
                if (away && GuardLoot.Holds(state, homePost)) return false;

                if (!away && (settling || Farming.FarmSpiritTravel.IdleResting(seconds, state.Worker))) return false;
                target = PostIdleTarget(state, seconds);
                flying = away;
            }
            return true;
        }

        // One step toward the goal, flown or walked, held inside the radius around
        // the anchor.
        internal static Vector3 Step(Vector3 from, Vector3 target, Vector3 anchor, float radius, bool flying, float elapsed)
        {
            // Elapsed is clamped to 0..1 s, so a long gap moves at most one second's worth: 9 m
            // flying or 3.5 m idle.
            Vector3 stepped = Vector3.MoveTowards(from, target, (flying ? Speed : IdleSpeed) * Mathf.Clamp(elapsed, 0f, 1f));
            return Mining.MiningDungeon.Clamp(stepped, anchor, radius);
        }

        // Each slot has its own place on a ring around the anchor.
        internal static Vector3 HomeSpot(Vector3 anchor, int slot)
        {
            // The angle is a quarter of pi per slot, starting at 45°, so eight slots fill the ring
            // and slot 8 reuses slot 0's spot. Slot 1 sits at 90°, 3.5 m along z and 1.6 m up.
            float a = slot * 0.7853982f + 0.7853982f;
            return anchor + new Vector3(Mathf.Cos(a) * HomeRing, HomeHeight, Mathf.Sin(a) * HomeRing);
        }

        // A short stroll around its home spot while idle at the shrine.
        internal static Vector3 PostIdleTarget(GuardState state, double seconds)
        {
            Vector3 look = Farming.FarmSpiritTravel.IdleTarget(Vector3.zero, 30f, seconds, state.Worker);
            // The idle look is flattened and clamped to unit length, then scaled to the 1.5 m Roam
            // radius.
            Vector3 roam = Vector3.ClampMagnitude(new Vector3(look.x, 0f, look.z), 1f) * Roam;
            // Hovering like a spirit, not standing like a statue.
            return HomeSpot(state.Station, state.Slot) + roam
                + Vector3.up * (0.15f * Mathf.Sin((float)seconds * 1.7f + state.Slot));
        }

        // Nothing has been fought for CalmSeconds, by the stamp Fight writes.
        internal static bool Calm(ZDO worker, long now)
        {
            // A null worker counts as calm. CalmSeconds of 3 is 30,000,000 ticks.
            return worker == null || now - worker.GetLong(FoughtKey) >= (long)(System.TimeSpan.TicksPerSecond * CalmSeconds);
        }

        private float jobBest = float.MaxValue;

        // A job the guard has found it cannot reach is set aside for a while, and
        // the hunt moves on (GuardClearing.Next).
        private readonly Dictionary<ZDOID, float> unreachable = new Dictionary<ZDOID, float>();

        /// <summary>
        /// This is the last status written to DoingKey, compared so that unchanged text is never
        /// written again.
        /// </summary>
        private string doing = "";
    }
}
