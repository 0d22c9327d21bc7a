/*
 * Drives a water-bound enemy whose owner moves it every frame in Update and runs DoAIInterval on
 * its own countdown. Each interval syncs position and heading, then updates a leash from the water
 * depth now and about twenty minutes ahead, advances the state machine in Brain and checks bites.
 * In Update, non-owners just ease toward the synced position and yaw. Noises reach it through Hear
 * on the server, fed also by DetectNoise, and hits through HitEnemy. Route, routeI, routeGoal and
 * nextPlan are shared by Plan, Enter, Brain and Move, and every state change made through Enter
 * empties the route. The static All list lets PullItem drag positions toward any instance inside
 * its pull window.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

namespace Tidewater.Dredger
{
    /// <summary>
    /// Each instance adds itself to All in Start and removes itself in OnDestroy, so PullItem scans
    /// the instances that have started and not yet been destroyed.
    /// </summary>
    public class DredgerAI : EnemyAI
    {
        // Behaviour state indices, in the order of StateNames.
        internal const int SBuried = 0, SPatrol = 1, SListen = 2, STrack = 3, SDraw = 4,
            SBite = 5, SCircle = 6, SHoming = 7, SStranded = 8;

        /// <summary>
        /// Shared by instances on both sides; PullItem filters them by Inside.
        /// </summary>
        internal static readonly List<DredgerAI> All = new List<DredgerAI>();

        /// <summary>
        /// Indexed by the state constants for the Info text and bite logs, so its order must match
        /// theirs.
        /// </summary>
        internal static readonly string[] StateNames =
        {
            "Buried", "Patrol", "Listen", "Track", "Draw", "Bite", "Circle", "Homing", "Stranded",
        };

        /// <summary>
        /// Looked up by name through Harmony's AccessTools and bound once as a delegate. Callers
        /// pass the heading in whole degrees, wrapped into 0 to 360 so it fits a short.
        /// </summary>
        private static readonly Action<EnemyAI, short> RotationRpc =
            AccessTools.MethodDelegate<Action<EnemyAI, short>>(
                AccessTools.Method(typeof(EnemyAI), "UpdateEnemyRotationClientRpc"));

        /// <summary>
        /// Reads the base field targetYRotation directly; non-owners turn toward this value each
        /// frame.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyAI, float> TargetYaw =
            AccessTools.FieldRefAccess<EnemyAI, float>("targetYRotation");

        /// <summary>
        /// Fallback heading offsets in degrees for a blocked step, tried in this order: the narrow
        /// turns on either side first, then the wide ones.
        /// </summary>
        private static readonly float[] Side = { 30f, -30f, 60f, -60f };

        /// <summary>
        /// Uses the round's collider mask while a round exists, and a fixed mask otherwise.
        /// </summary>
        private static int Mask => StartOfRound.Instance != null
            ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : 1107298561;

        /// <summary>
        /// Starting at -1 makes the first Update see a change and stamp StateSince.
        /// </summary>
        internal int ShownState = -1;
        internal float StateSince;
        internal Transform MouthT;
        internal DredgerView View;
        internal Vector3 Den;
        internal string Info = "";

        /// <summary>
        /// NaN makes the first interval send a heading whatever the yaw.
        /// </summary>
        private float sentYaw = float.NaN;
        private Vector3 smoothVel;
        /// <summary>
        /// Starting far in the past keeps the 8 s noise window in Move and the Track timeout from
        /// treating a new instance as having heard anything.
        /// </summary>
        private float lastNoise = -99f;
        private Leash leash;
        private Vector3 noiseAt;
        /// <summary>
        /// Index of the next waypoint in route; Move skips it forward past waypoints already
        /// reached.
        /// </summary>
        private int routeI;
        /// <summary>
        /// The target of the last Plan call; Track compares it with noiseAt to notice a noise that
        /// has moved.
        /// </summary>
        private Vector3 routeGoal;
        /// <summary>
        /// Plan sets this one second ahead. Enter and a blocked step set it to zero so Track or
        /// Homing re-plans on the next interval.
        /// </summary>
        private float nextPlan;
        private float nextPatrolPick;
        private readonly List<Vector3> route = new List<Vector3>();
        private NavMeshPath navPath;
        /// <summary>
        /// The owner's heading in degrees; Move writes it into the transform rotation each frame.
        /// </summary>
        private float yaw;
        /// <summary>
        /// Current forward speed, eased toward the state's target speed rather than set directly.
        /// </summary>
        private float speed;
        /// <summary>
        /// Plus or minus one: the side Circle steers toward, reversed when a circling step is
        /// blocked.
        /// </summary>
        private float circleTurn = 1f;
        /// <summary>
        /// Metres of lunge left in Bite, charged with the distance actually moved.
        /// </summary>
        private float lungeLeft;
        /// <summary>
        /// Seeded from the map seed plus a different constant for each side, so instances on the
        /// same side of one map draw the same sequence.
        /// </summary>
        private System.Random rng;
        /// <summary>
        /// Counted down in Update; when it reaches zero it is reset to AIIntervalTime and the
        /// interval work runs. SinkDead reuses it after death.
        /// </summary>
        private float aiTimer;
        /// <summary>
        /// Per-player bite cooldowns, keyed by the index into allPlayerScripts.
        /// </summary>
        private readonly BiteClock bites = new BiteClock();

        internal bool Inside => !isOutside;
        internal int State => currentBehaviourStateIndex;
        internal float InState => Time.time - StateSince;

        /// <summary>
        /// Without a Mouth child, a point 0.55 ahead and 0.015 up in local space stands in for the
        /// mouth.
        /// </summary>
        internal Vector3 MouthPos => MouthT != null
            ? MouthT.position : transform.TransformPoint(new Vector3(0f, 0.015f, 0.55f));

        internal bool Stunned => stunNormalizedTimer > 0f;

        /// <summary>Drawing, between 1.5 s and 4.5 s into the state: the time in which it pulls toward its mouth.</summary>
        internal bool Pulling => !isEnemyDead && !Stunned && State == SDraw && InState >= DredgerRules.DrawWindup && InState < DredgerRules.DrawWindup + DredgerRules.DrawTime;

        public override void Start()
        {
            // Makes sure currentSearch exists before base.Start runs.
            if (currentSearch == null) currentSearch = new AISearchRoutine();
            base.Start();
            All.Add(this);
            ventAnimationFinished = true;

            MouthT = DredgerPrefab.FindDeep(transform, "Mouth");
            View = GetComponent<DredgerView>();
            yaw = transform.eulerAngles.y;
            StateSince = Time.time;
            // For example, map seed 1000 gives seed 4313 inside and 8177 outside.
            rng = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0)
                + (isOutside ? 7177 : 3313));

            // Server only: HP comes from config but is never below 1, the den is the spawn point,
            // and the leash starts Buried.
            if (IsServer)
            {
                enemyHP = Mathf.Max(1, Plugin.DredgerHP.Value);
                Den = transform.position;
                leash = Leash.Buried;
            }
            Plugin.Log.LogInfo($"Tidewater: Dredger ({(isOutside ? "sea" : "culverts")}) spawned " +
                               $"({(IsServer ? "host" : "client")}) at {transform.position}");
        }

        public override void OnDestroy()
        {
            All.Remove(this);
            base.OnDestroy();
        }

        /// <summary>Update runs every frame on every copy; DoAIInterval runs every AIIntervalTime on the owner.</summary>
        public override void Update()
        {
            float dt = Time.deltaTime;

            // The stun countdown, since base.Update is not called.
            if (stunnedIndefinitely <= 0)
            {
                // The timer drains at real time divided by stunTimeMultiplier, floored at 0.01 to
                // avoid dividing by zero; a timer of 1 with a multiplier of 2 lasts 2 s. Once the
                // stun is over, post-stun invincibility drains five times faster than real time.
                if (stunNormalizedTimer >= 0f)
                {
                    stunNormalizedTimer -= dt / Mathf.Max(0.01f, enemyType.stunTimeMultiplier);
                }
                else
                {
                    stunnedByPlayer = null;
                    if (postStunInvincibilityTimer >= 0f) postStunInvincibilityTimer -= dt * 5f;
                }
            }
            timeSinceSpawn += dt;

            // This catches state changes that did not go through Enter, such as on non-owners, so
            // StateSince still restarts there.
            if (currentBehaviourStateIndex != ShownState)
            {
                ShownState = currentBehaviourStateIndex;
                StateSince = Time.time;
            }

            // Non-owners ease toward serverPosition, skipped while it is still zero. The yaw blend
            // 1 - exp(-8 dt) keeps the turn independent of frame rate; at 60 fps it closes about
            // 12.5% of the gap each frame.
            if (!IsOwner)
            {
                if (serverPosition != Vector3.zero)
                    transform.position = Vector3.SmoothDamp(transform.position, serverPosition, ref smoothVel, syncMovementSpeed);
                transform.rotation = Quaternion.Euler(0f, Mathf.LerpAngle(transform.eulerAngles.y,
                    TargetYaw(this), 1f - Mathf.Exp(-8f * dt)), 0f);
                return;
            }

            // A dead owner does nothing but sink and sync its position.
            if (isEnemyDead)
            {
                SinkDead(dt);
                return;
            }
            // While stunned it holds still, but the AI timer keeps running, so DoAIInterval still
            // syncs position before returning early.
            if (!Stunned) Move(dt);

            if ((aiTimer -= dt) <= 0f)
            {
                aiTimer = AIIntervalTime;
                DoAIInterval();
            }
        }

        public override void DoAIInterval()
        {
            // Syncing comes before the dead and stun checks, so clients keep getting updates in
            // both cases.
            SyncPositionToClients();

            // The heading is sent only once it has turned more than 6 degrees.
            if (float.IsNaN(sentYaw) || Mathf.Abs(Mathf.DeltaAngle(sentYaw, yaw)) > 6f)
            {
                sentYaw = yaw;
                // Wraps and rounds the yaw; for example -90.4 becomes 269.6 and is sent as 270.
                try { RotationRpc(this, (short)Mathf.RoundToInt(Mathf.Repeat(yaw, 360f))); }
                catch (Exception e) { Plugin.Log.LogWarning("Tidewater: Dredger heading: " + e.Message); sentYaw = 1e9f; }
            }
            // Past here a dead or stunned instance neither updates its leash nor bites.
            if (isEnemyDead || StartOfRound.Instance == null) return;
            if (Stunned) return;

            // The leash may force a state first, Brain then acts on the resulting state, and
            // BiteCheck can override it with Bite last.
            UpdateLeash();
            Brain();
            BiteCheck();

            Info = $"{StateNames[State]} ({leash}), at {transform.position}, " +
                   $"depth {DepthHere():F1} m, HP {enemyHP}";
        }

        internal float Surface() => Water.SurfaceFor(Inside);

        /// <summary>Surface about twenty minutes ahead.</summary>
        private float SurfaceSoon()
        {
            // Shifts the current surface by the tide's change over the next HomeLookMinutes. For
            // example, a surface of 2.0 with the tide at 1.5 now and 0.9 ahead gives 1.4. Without
            // a surface or valid tide data it returns the current surface unchanged.
            float now = Surface();
            var tod = TimeOfDay.Instance;
            if (float.IsNaN(now) || tod == null || !Tide.Today.Valid) return now;
            float minute = Tide.MinuteOf(tod.normalizedTimeOfDay, tod.numberOfHours);
            return now + Tide.HeightAtMinute(Tide.Today, minute + DredgerRules.HomeLookMinutes) - Tide.HeightNow();
        }

        /// <summary>First geometry under this point.</summary>
        internal float FloorAt(Vector3 p)
        {
            // The ray starts half a metre above p, so a point lying right on geometry still finds
            // it. Inside, a miss gives NaN, which callers treat as unswimmable.
            if (Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, out var h, 25f, Mask, QueryTriggerInteraction.Ignore))
                return h.point.y;
            // Outside, with nothing hit, we fall back to the channel bed.
            return isOutside ? Channel.BedAt(p) : float.NaN;
        }

        private float CeilingAt(Vector3 p)
        {
            // Looks at most 6 m up; NaN means nothing overhead.
            return Physics.Raycast(p, Vector3.up, out var h, 6f, Mask, QueryTriggerInteraction.Ignore)
                ? h.point.y : float.NaN;
        }

        private float DepthHere() => DredgerRules.Depth(Surface(), FloorAt(transform.position));

        /// <summary>
        /// Horizontal distance only; height is ignored.
        /// </summary>
        private static float Flat(Vector3 d) { d.y = 0f; return d.magnitude; }

        private void UpdateLeash()
        {
            // While buried, depth is judged at the den rather than where the body sits.
            float floor = FloorAt(State == SBuried ? Den : transform.position);
            float depthNow = DredgerRules.Depth(Surface(), floor);
            float depthSoon = DredgerRules.Depth(SurfaceSoon(), floor);
            bool atDen = Flat(transform.position - Den) < DredgerRules.DenRadius;
            var next = DredgerRules.NextLeash(leash, depthNow, depthSoon, atDen);

            // Reburying after a stranding moves the den to where it lay, so Buried movement and
            // buried bites then work from that spot.
            if (leash == Leash.Stranded && next == Leash.Buried)
            {
                Den = transform.position; // it digs in where it lay
                Plugin.Log.LogInfo($"Tidewater: Dredger digs in where it lay, {Den}");
            }
            leash = next;

            // Buried and Stranded force their states. Homing interrupts only Patrol, Circle,
            // Buried and Stranded, so Listen, Track, Draw and Bite run to the end. Any other leash
            // sends Homing, Buried or Stranded back to Patrol.
            switch (next)
            {
                case Leash.Buried: if (State != SBuried) Enter(SBuried); break;
                case Leash.Stranded: if (State != SStranded) Enter(SStranded); break;
                case Leash.Homing:
                    if (State != SHoming && (State == SPatrol || State == SCircle || State == SBuried || State == SStranded))
                        Enter(SHoming);
                    break;
                default:
                    if (State == SHoming || State == SBuried || State == SStranded) Enter(SPatrol);
                    break;
            }
        }

        /// <summary>Switching states clears the route and forces a re-plan.</summary>
        private void Enter(int s)
        {
            // Re-entering the same state keeps the current route and timers.
            if (s == State) return;
            route.Clear();
            routeI = 0;
            nextPlan = 0f;
            // Each lunge starts with a full distance budget, and each circle picks a random
            // turning side.
            if (s == SBite) lungeLeft = DredgerRules.LungeDistance;
            if (s == SCircle) circleTurn = rng.Next(2) == 0 ? 1f : -1f;
            SwitchToBehaviourState(s);
            // Set here as well, so the owner's next Update does not see a change and restamp
            // StateSince.
            StateSince = Time.time;
            ShownState = s;
        }

        private void Resume()
        {
            // A noise heard within TrackGiveUp resumes tracking; otherwise the leash chooses
            // between Homing and Patrol.
            if (Time.time - lastNoise < DredgerRules.TrackGiveUp) { Enter(STrack); return; }
            Enter(leash == Leash.Homing ? SHoming : SPatrol);
        }

        private void Brain()
        {
            float t = InState;
            switch (State)
            {
                case SPatrol:
                    // A new patrol target is picked once the route is used up, and at most once a
                    // second.
                    if (route.Count == 0 || routeI >= route.Count)
                    {
                        if (Time.time >= nextPatrolPick) PickPatrol();
                    }
                    break;

                case SListen:
                    if (t >= DredgerRules.ListenTime) Enter(STrack);
                    break;

                case STrack:
                    if (Time.time - lastNoise > DredgerRules.TrackGiveUp) { Resume(); break; }
                    // Within DrawStart of the noise, measured flat from the mouth, it stops and
                    // draws.
                    if (Flat(noiseAt - MouthPos) <= DredgerRules.DrawStart) { Enter(SDraw); break; }
                    // Re-plans every second, or sooner once the noise has moved more than 1.5 m
                    // from the last goal.
                    if (Time.time >= nextPlan || Flat(routeGoal - noiseAt) > 1.5f) Plan(noiseAt, 1f);
                    break;

                case SDraw:
                    // Draw ends at 4.5 s, the end of the pull window described on Pulling.
                    if (t >= 4.5f) Resume();
                    break;

                case SBite:
                    // The lunge ends when its distance is spent or after 0.6 s, whichever comes
                    // first.
                    if (lungeLeft <= 0f || t > 0.6f) Enter(SCircle);
                    break;

                case SCircle:
                    if (t >= DredgerRules.CircleTime) Resume();
                    break;

                case SHoming:
                    // Homing re-plans every second and accepts 0.6 m of water rather than 1 m, so
                    // shallower water does not block the way home.
                    if (Time.time >= nextPlan) Plan(Den, 0.6f);
                    break;
            }
        }

        private void PickPatrol()
        {
            // The one-second throttle is set before any attempt, so a failed pick also waits.
            nextPatrolPick = Time.time + 1f;
            // Up to six tries. Outside, a failed wet-point search ends the pick at once. Inside,
            // it skips empty nodes and any node farther than 45 m, nearer than 4 m or under 1.2 m
            // of water.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                Vector3 to;
                if (isOutside)
                {
                    if (!Channel.RandomWet(rng, transform.position, 45f, 1.2f, out to)) return;
                }
                else
                {
                    if (allAINodes == null || allAINodes.Length == 0) return;
                    var n = allAINodes[rng.Next(allAINodes.Length)];
                    if (n == null) continue;
                    to = n.transform.position;
                    if (Vector3.Distance(to, transform.position) > 45f
                        || Vector3.Distance(to, transform.position) < 4f
                        || DredgerRules.Depth(Surface(), to.y) < 1.2f) continue;
                }
                // The first target that Plan accepts becomes the route.
                if (Plan(to, 1f)) return;
            }
        }

        private bool Plan(Vector3 to, float minDepth)
        {
            // The route is emptied before any early return, so a failed plan leaves no route and
            // Move treats it as arrived.
            nextPlan = Time.time + 1f;
            routeGoal = to;
            route.Clear();
            routeI = 0;
            float surf = Surface();
            if (float.IsNaN(surf)) return false;

            if (isOutside)
            {
                // A path over what is wet right now.
                var path = Channel.WetPath(transform.position, to, surf, minDepth);
                if (path == null) return false;
                route.AddRange(path);
                // The first point is dropped as the current position, and the exact goal is
                // appended last.
                if (route.Count > 0) route.RemoveAt(0); // where it is already
                route.Add(to);
                return true;
            }

            // Inside, a NavMesh path, every stretch of which must sit at a depth it likes.
            if (!NavMesh.SamplePosition(transform.position, out var here, 5f, NavMesh.AllAreas)) return false;
            if (!NavMesh.SamplePosition(to, out var there, 5f, NavMesh.AllAreas)) return false;
            if (navPath == null) navPath = new NavMeshPath();
            if (!NavMesh.CalculatePath(here.position, there.position, NavMesh.AllAreas, navPath)) return false;
            if (navPath.status != NavMeshPathStatus.PathComplete) return false;
            var c = navPath.corners;
            for (int i = 1; i < c.Length; i++)
            {
                // Each leg between corners is sampled at most 1.5 m apart. A 4 m leg gives
                // ceil(2.67) = 3 samples, at one third, two thirds and the end. Depth here is the
                // surface minus the path height, not a floor raycast.
                int seg = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(c[i - 1], c[i]) / 1.5f));
                for (int k = 1; k <= seg; k++)
                {
                    var p = Vector3.Lerp(c[i - 1], c[i], (float)k / seg);
                    if (surf - p.y < minDepth) { route.Clear(); return false; }
                }
                // Every corner after the start becomes a waypoint.
                route.Add(c[i]);
            }
            return true;
        }

        private void Move(float dt)
        {
            var pos = transform.position;
            float surf = Surface();
            float floor = FloorAt(pos);
            int s = State;

            float speed0 = 0f;
            Vector3? direct = null;
            bool full = false;
            switch (s)
            {
                case SBuried:
                    // Buried, it drifts to the den at 0.8 m/s and sinks to 0.15 below the den
                    // floor at 0.6 m/s, with no collision checks or turning.
                    pos = Vector3.MoveTowards(pos, new Vector3(Den.x, pos.y, Den.z), dt * 0.8f);
                    float df = FloorAt(Den);
                    if (!float.IsNaN(df)) pos.y = Mathf.MoveTowards(pos.y, df - 0.15f, dt * 0.6f);
                    transform.position = pos;
                    return;
                case SStranded:
                    // No water left: it settles on the bed until the sea comes back.
                    if (!float.IsNaN(floor)) pos.y = Mathf.MoveTowards(pos.y, floor + 0.2f, dt * 2f);
                    transform.position = pos;
                    return;
                case SPatrol: speed0 = DredgerRules.PatrolSpeed; break;
                case STrack: speed0 = DredgerRules.TrackSpeed; break;
                case SHoming: speed0 = DredgerRules.HomingSpeed; break;
                // Listen and Draw aim straight at the noise, and full skips the heading slowdown.
                // Draw creeps forward only after its windup.
                case SListen: speed0 = 0f; direct = noiseAt; full = true; break;
                case SDraw: speed0 = InState >= DredgerRules.DrawWindup ? DredgerRules.DrawCreep : 0f; direct = noiseAt; full = true; break;
                // Bite has no target, so the zero offset leaves yaw unchanged and the lunge runs
                // straight along the current heading.
                case SBite: speed0 = DredgerRules.LungeSpeed; full = true; break;
                case SCircle: speed0 = DredgerRules.CircleSpeed; break;
            }

            // Where it is going, and where it should be facing.
            var target = pos;
            if (direct.HasValue) target = direct.Value;
            else if (s == SCircle) target = pos + Quaternion.Euler(0f, yaw + 60f * circleTurn, 0f) * Vector3.forward * 3f;
            else
            {
                while (routeI < route.Count && Flat(route[routeI] - pos) < 1.2f) routeI++;
                if (routeI < route.Count) target = route[routeI];
                else if (s != SBite) speed0 = 0f; // arrived
            }

            // Heading slews at 90 degrees a second; the further off heading, the slower it goes.
            var to = target - pos; to.y = 0f;
            float err = 0f;
            if (to.sqrMagnitude > 0.01f && s != SBite)
            {
                float want = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
                err = Mathf.Abs(Mathf.DeltaAngle(yaw, want));
                yaw = Mathf.MoveTowardsAngle(yaw, want, DredgerRules.TurnRate * dt);
            }
            // Speed scales with the cosine of the heading error, clamped to 0.25..1: 60 degrees
            // off gives 0.5, and 90 or more gives 0.25.
            float moveF = full ? 1f : Mathf.Clamp(Mathf.Cos(err * Mathf.Deg2Rad), 0.25f, 1f);

            // Speed changes at up to 3 m/s per second, or 30 in Bite so the lunge starts at once.
            speed = Mathf.MoveTowards(speed, speed0 * moveF, dt * (s == SBite ? 30f : 3f));

            var fwd = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            float step = speed * dt;
            // The lunge is charged with the planned step even if the step is later blocked.
            if (s == SBite) lungeLeft -= step;

            // The depth it needs ahead matches the minDepth Plan uses for the same state: 0.6 m
            // homing, 1 m otherwise.
            float lookAhead = s == SHoming ? 0.6f : 1f;
            if (step > 0.0001f)
            {
                var ahead = pos + fwd * step;
                // A blocked circling step just reverses the turn; other states try the offsets in
                // Side.
                if (CanSwim(pos, ahead, surf, lookAhead)) pos = ahead;
                else if (s == SCircle) circleTurn = -circleTurn;
                else
                {
                    bool any = false;
                    foreach (var off in Side)
                    {
                        var w = pos + Quaternion.Euler(0f, off, 0f) * fwd * step;
                        if (CanSwim(pos, w, surf, lookAhead)) { pos = w; any = true; break; }
                    }
                    // Blocked ahead and to both sides: it stops and re-plans.
                    if (!any) { speed = 0f; nextPlan = 0f; if (s == SBite) lungeLeft = 0f; if (s == SPatrol) route.Clear(); }
                }
            }

            // Swimming height between the floor, any ceiling and the surface.
            floor = FloorAt(pos);
            if (!float.IsNaN(floor) && !float.IsNaN(surf))
            {
                float want = floor + 0.6f;
                if (s == STrack || s == SDraw || s == SListen || s == SBite)
                    if (Time.time - lastNoise < 8f) want = noiseAt.y + 0.5f;

                float y = DredgerRules.SwimHeight(floor, surf, CeilingAt(new Vector3(pos.x, floor + 0.3f, pos.z)), want);
                // Height changes at up to 1.5 m/s.
                pos.y = Mathf.MoveTowards(pos.y, y, dt * 1.5f);
            }

            transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
        }

        /// <summary>A stepping point must sit in water at least minDepth deep, with a clear way to it.</summary>
        private bool CanSwim(Vector3 from, Vector3 to, float surf, float minDepth)
        {
            // The step needs water at least minDepth deep at its end and no geometry along a 0.2 m
            // sphere cast that reaches 0.5 m past it. A near-zero step passes on depth alone.
            float f = FloorAt(to);
            if (float.IsNaN(f) || float.IsNaN(surf) || surf - f < minDepth) return false;
            var delta = to - from;
            float len = delta.magnitude;
            return len < 0.0001f || !Physics.SphereCast(from, 0.2f, delta / len, out _, len + 0.5f,
                Mask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Settles 0.2 m above the floor at 0.5 m/s. It syncs position itself because DoAIInterval
        /// no longer runs; with no floor found it neither moves nor syncs.
        /// </summary>
        private void SinkDead(float dt)
        {
            float floor = FloorAt(transform.position);
            if (float.IsNaN(floor)) return;
            var pos = transform.position;
            pos.y = Mathf.MoveTowards(pos.y, floor + 0.2f, dt * 0.5f);
            transform.position = pos;
            if ((aiTimer -= dt) <= 0f) { aiTimer = AIIntervalTime; SyncPositionToClients(); }
        }

        /// <summary>A noise heard, on the server, from its own side (inside or outside).</summary>
        internal void Hear(NoiseKind kind, Vector3 at, float range, bool inside)
        {
            // Ignored on clients, when dead or stunned, or for noises on the other side.
            if (!IsServer || isEnemyDead || Stunned || inside != Inside) return;
            float surf = Surface();
            var ear = MouthPos;
            float d = Vector3.Distance(at, ear);
            // A quick cut before the line test. Anything within 4 m still reaches Hears; with a
            // range of 2, a noise 3.5 m away passes and one 5 m away is dropped.
            if (d > range + 1f && d > 4f) return;

            // In the Buried and Stranded states those leash values are passed whatever the current
            // leash holds.
            Leash state = State == SBuried ? Leash.Buried : State == SStranded ? Leash.Stranded : leash;
            // The line runs from the mouth to a point 0.3 m above the noise.
            bool blocked = Physics.Linecast(ear, at + Vector3.up * 0.3f, Mask, QueryTriggerInteraction.Ignore);
            if (!DredgerRules.Hears(kind, d, range, blocked, at.y, surf, state, Plugin.DredgerHearsTanks.Value)) return;

            noiseAt = at;
            lastNoise = Time.time;
            // Only Patrol and Homing switch to Listen; other states just take the new noise point,
            // which Track then follows.
            if (State == SPatrol || State == SHoming) Enter(SListen);
        }

        /// <summary>Vanilla enemy noises come in through here.</summary>
        public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
        {
            base.DetectNoise(noisePosition, noiseLoudness, timesPlayedInOneSpot, noiseID);
            // A noise repeated more than four times in one spot is ignored; others are passed on
            // as Dredger noises on this instance's side.
            if (isEnemyDead || timesPlayedInOneSpot > 4) return;
            DredgerNoise.Make(DredgerRules.KindOf(noiseID),
                noisePosition, DredgerRules.VanillaNoiseRange(noiseID, noiseLoudness), Inside);
        }

        /// <summary>On the owner: bites players in reach of the mouth, or of the den while buried.</summary>
        private void BiteCheck()
        {
            int s = State;
            var sr = StartOfRound.Instance;
            if (sr == null || sr.allPlayerScripts == null) return;
            // Not while lunging or circling off.
            if (s == SBite || s == SCircle) return;
            float surf = Surface();
            // Buried bites come from 0.2 m above the den, not from the body.
            var mouth = s == SBuried ? Den + Vector3.up * 0.2f : MouthPos;
            float range = s == SStranded ? DredgerRules.StrandedBiteReach : s == SBuried ? DredgerRules.BuriedBiteReach : DredgerRules.BiteReach;
            for (int p = 0; p < sr.allPlayerScripts.Length; p++)
            {
                var ply = sr.allPlayerScripts[p];
                if (ply == null || !ply.isPlayerControlled || ply.isPlayerDead) continue;
                if (ply.isInsideFactory != Inside || ply.isInHangarShipRoom) continue;
                var pos = ply.transform.position;
                // Wet means more than 0.2 m below the surface. Buried and stranded instances bite
                // without that check.
                bool wet = !float.IsNaN(surf) && pos.y < surf - 0.2f;
                if (s != SStranded && s != SBuried && !wet) continue;
                if (DredgerRules.ToPlayer(mouth.x, mouth.y, mouth.z, pos.x, pos.y, pos.z) > range) continue;
                // Per-player cooldown, recorded at once so one player is not bitten twice in a
                // row.
                if (!bites.CanBite(p, Time.time)) continue;
                bites.Bit(p, Time.time);

                bool buried = s == SBuried;
                // Buried bites use a fixed damage and cost no breath; the others use config values
                // floored at zero.
                int dmg = buried ? DredgerRules.BuriedBiteDamage : Mathf.Max(0, Plugin.DredgerBite.Value);
                float breath = buried ? 0f : Mathf.Max(0f, Plugin.DredgerBreathCost.Value);
                Plugin.Log.LogInfo($"Tidewater: Dredger bites player {p} ({StateNames[s]}, {dmg} damage, {breath:F1} s of breath)");
                DredgerNet.SendBite(this, p, dmg, breath, buried);
                // Buried or stranded instances keep checking the rest of the players, so they can
                // bite several in one interval. Any other state bites one player and lunges.
                if (s == SBuried || s == SStranded) continue;
                Enter(SBite);
                return;
            }
        }

        public override void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
        {
            base.HitEnemy(force, playerWhoHit, playHitSFX, hitID);
            if (isEnemyDead) return;
            // The hit effect plays on every copy; HP changes only on the owner, and only while
            // config allows it to be killed.
            if (View != null) View.Hit();

            if (!IsOwner || !Plugin.DredgerKillable.Value) return;
            // HitDamage is told whether it is stranded.
            enemyHP -= DredgerRules.HitDamage(force, State == SStranded);
            Plugin.Log.LogInfo($"Tidewater: Dredger hit ({force}{(State == SStranded ? ", stranded: double" : "")}), HP {enemyHP}");
            if (enemyHP <= 0) { KillEnemyOnOwnerClient(); return; }

            // Hit while exposed, it circles off, turned away from the player.
            if (State != SStranded && State != SBuried)
            {
                Enter(SCircle);
                if (playerWhoHit != null)
                {
                    // Set after Enter, so the circle starts pointed straight away from the hitter;
                    // a hitter standing on top of it leaves the heading alone.
                    var away = transform.position - playerWhoHit.transform.position;
                    away.y = 0f;
                    if (away.sqrMagnitude > 0.01f) yaw = Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg;
                }
            }
        }

        public override void KillEnemy(bool destroy = false)
        {
            base.KillEnemy(destroy);
            // Plays the death effect after the base kill logic.
            if (View != null) View.Died();
            Plugin.Log.LogInfo("Tidewater: Dredger killed.");
        }

        /// <summary>
        /// Pulls a position toward the mouth of any drawing Dredger on the same side. Returns true,
        /// with the spot where it is spat out, once it reaches the mouth.
        /// </summary>
        internal static bool PullItem(ref Vector3 pos, bool inside, float dt, out Vector3 spat)
        {
            // spat stays at pos unless the item reaches a mouth. Each pulling instance on the same
            // side adds a velocity from DredgerRules.Pull, scaled by dt, so several pulls stack in
            // one call.
            spat = pos;
            foreach (var s in All)
            {
                if (s == null || !s.Pulling || s.Inside != inside) continue;
                var m = s.MouthPos;
                var f = s.transform.forward;
                float ax, az;
                DredgerRules.Pull(pos.x, pos.z, m.x, m.z, f.x, f.z,
                    DredgerRules.Depth(s.Surface(), s.FloorAt(pos)), out ax, out az);
                if (ax == 0f && az == 0f) continue;
                pos += new Vector3(ax, 0f, az) * dt;
                if (Flat(pos - m) < 0.6f)
                {
                    // The spat spot is 5 m behind the body, placed 0.1 m above the floor there
                    // when one is found.
                    spat = s.transform.position - f * 5f;
                    float below = s.FloorAt(spat);
                    if (!float.IsNaN(below)) spat.y = below + 0.1f;
                    return true;
                }
            }
            return false;
        }
    }
}
