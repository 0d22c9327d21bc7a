using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace Tidewater
{
    // The channel's own beast. It rests in a den, patrols the channel while the water is up,
    // stalks a swimming player, warns with boiling water at the surface and then bites.
    // The host decides everything and sends a swim snapshot; clients follow it.
    internal class Eel : MonoBehaviour
    {
        // The host's word for where it is and what it is doing.
        public static string Info = "";

        public enum St : byte { Den, Patrol, Stalk, Warn, Bite, Retreat }
        public static Eel Current;

        // Host counters, for testing.
        public static int Bites, Warnings, Bitten;
        public static float DragUntil;  // The local player, set while the strike holds.
        public ulong Target = ulong.MaxValue;
        public St State;
        public Vector3 Pos;
        public float Yaw;
        float stateSince;

        System.Random rnd;
        Vector3 goal;
        float nextLook, nextSend;
        float speed;
        bool placed;
        // A test bait the eel can hunt when no player is in the water.
        public static Vector3? TestBait;

        public static int BiteDamage => Plugin.EelBite.Value;

        public const float Length = 3f;
        public const float WarnTime = 3f;
        public const float DragTime = 1f;
        public const float BackOff = 8f;
        public const float SeeRange = 30f;
        public const float PatrolSpeed = 1.3f;
        public const float StalkSpeed = 3.2f;
        public const float ReachToWarn = 7f;
        public const float BiteReach = 3.5f;

        public static void Create(Transform host)
        {
            var o = new GameObject("TidewaterEel");
            o.transform.SetParent(host, false);
            Current = o.AddComponent<Eel>();
        }

        void OnDestroy() { if (Current == this) { Current = null; Info = ""; DragUntil = 0f; TestBait = null; } }

        void Start()
        {
            // The offset keeps the eel's patrol points apart from other generators seeded from the
            // same map seed, and with no round it falls back to seed 0, so every client and the
            // host pick the same sequence only on the host, which is the one that calls Think.
            rnd = new System.Random((StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0) + 0x23C9);
            var sw = Stopwatch.StartNew();
            BuildView();
            Plugin.Log.LogInfo($"Tidewater: eel view {sw.Elapsed.TotalMilliseconds:F0} ms");
        }

        void Update()
        {
            if (!Channel.Built || Channel.Cells == 0 || !Plugin.ChannelThreat.Value)
            {
                if (view != null) view.gameObject.SetActive(false);
                if (wake != null) wake.gameObject.SetActive(false);
                return;
            }
            // The first frame with a built channel places the eel at the den; netPos is seeded too
            // so a client that has not heard from the host does not lerp toward the origin.
            if (!placed) { Pos = Channel.Den; Yaw = 0f; placed = true; netPos = Pos; }

            if (Net.IsHost) Think(Time.deltaTime);
            else if (haveNet)
            {
                // Exponential smoothing with rate 8 closes about 12% of the gap per frame at 60
                // fps, independent of frame rate, so snapshots arriving every 0.1 s blend instead
                // of stepping.
                Pos = Vector3.Lerp(Pos, netPos, 1f - Mathf.Exp(-Time.deltaTime * 8f));
                Yaw = Mathf.LerpAngle(Yaw, netYaw, 1f - Mathf.Exp(-Time.deltaTime * 8f));
            }
            Draw(Time.deltaTime);
        }

        void Set(St s)
        {
            if (State == s) return;
            State = s;
            stateSince = Time.time;
            if (s == St.Warn) Warnings++;
            Plugin.Log.LogInfo($"Tidewater: eel {s}{(Target != ulong.MaxValue ? " (player " + Target + ")" : "")} at {Pos}");
        }

        float Surface => Water.OutsideSurface;

        // A living player the eel can be after: outside the ship, swimming, and over the channel.
        static bool Prey(PlayerControllerB p, out Vector3 at)
        {
            at = p != null ? p.transform.position : Vector3.zero;
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || p.isInsideFactory || p.isInHangarShipRoom || p.isInElevator) return false;
            float sy = Water.OutsideSurface;
            // A player must be at least 1.3 m below the surface to
            // count as swimming, so someone wading at the edge is ignored.
            if (float.IsNaN(sy) || sy - at.y < 1.3f) return false;
            return Channel.Danger(at);
        }

        // Where the current target is, the test bait included.
        bool TargetAt(out Vector3 at)
        {
            at = Vector3.zero;
            // ulong.MaxValue - 1 is the test bait's target id and ulong.MaxValue means no target;
            // neither can match a real client in Player.
            if (Target == ulong.MaxValue - 1 && TestBait.HasValue) { at = TestBait.Value; return Channel.Danger(at); }
            PlayerControllerB p = Player(Target);
            return p != null && Prey(p, out at);
        }

        static PlayerControllerB Player(ulong clientId)
        {
            StartOfRound r = StartOfRound.Instance;
            if (r == null || clientId == ulong.MaxValue) return null;
            foreach (var p in r.allPlayerScripts)
                if (p != null && p.isPlayerControlled && p.actualClientId == clientId) return p;
            return null;
        }

        // What the host does for one step. It decides; the swim below is the same everywhere.
        void Think(float dt)
        {
            float age = Time.time - stateSince;
            bool here = Channel.InWindow() && !float.IsNaN(Surface);
            // Bite is exempt so a strike already under way finishes its drag even if the water
            // window closes mid-bite.
            if (!here && State != St.Den && State != St.Bite) { Target = ulong.MaxValue; Set(St.Den); }

            switch (State)
            {
                case St.Den:
                    goal = Channel.Den;
                    Move(goal, PatrolSpeed, dt, false);
                    if (here) { goal = Channel.RandomPoint(rnd); Set(St.Patrol); }
                    break;

                case St.Patrol:
                    if (Flat(Pos - goal) < 1.5f) goal = Channel.RandomPoint(rnd);
                    Move(goal, PatrolSpeed, dt, false);
                    // A sweep for anyone in the water.
                    if (Time.time >= nextLook) { nextLook = Time.time + 0.25f; Look(); }
                    break;

                case St.Stalk:
                    if (!TargetAt(out var at)) { Target = ulong.MaxValue; Set(St.Patrol); break; }
                    Move(at, StalkSpeed, dt, false);
                    if (Flat(Pos - at) <= ReachToWarn) Set(St.Warn);
                    break;

                case St.Warn:
                    if (!TargetAt(out var wat)) { Target = ulong.MaxValue; Set(St.Patrol); break; }
                    // Run in through the reaction window and meet the player at the warning's end.
                    // Holding the speed the whole way is what reads as a charge rather than a slide.
                    float left = Mathf.Max(0.2f, WarnTime - age);
                    // Speed is the remaining gap, less 1.2 m, spread over the time left, clamped
                    // to 1.2..3.2 m/s. Example: 6 m away with 2 s left gives (6 - 1.2) / 2 = 2.4
                    // m/s. The 0.2 s floor on the time left keeps the division finite once the
                    // warning runs out.
                    Move(wat, Mathf.Clamp(Mathf.Max(0f, Flat(Pos - wat) - 1.2f) / left, 1.2f, StalkSpeed), dt, true);
                    if (age >= WarnTime)
                    {
                        // It can be outrun: a sprint the whole time opens the gap.
                        if (Flat(Pos - wat) <= BiteReach) Bite(wat); else { Target = ulong.MaxValue; Set(St.Patrol); }
                    }
                    break;

                case St.Bite:
                    // Burst through and out the other side, easing down into the dark.
                    if (TargetAt(out var bat) || Target == ulong.MaxValue - 1)
                    {
                        Pos = Vector3.Lerp(Pos, bat + Vector3.down * 0.7f, 1f - Mathf.Exp(-dt * 10f));
                        Face(bat - Pos, dt);
                    }
                    if (age >= DragTime)
                    {
                        Vector3 from = Pos;
                        goal = Channel.RandomPoint(rnd);
                        // Up to six retries for a retreat point at least 12 m away on the flat;
                        // after that the last pick is kept even if it is nearer.
                        for (int i = 0; i < 6 && Flat(goal - from) < 12f; i++) goal = Channel.RandomPoint(rnd);
                        Target = ulong.MaxValue; Set(St.Retreat);
                    }
                    break;

                case St.Retreat:
                    Move(goal, StalkSpeed, dt, false);
                    if (age >= BackOff) { goal = Channel.RandomPoint(rnd); Set(St.Patrol); }
                    break;
            }

            // Snapshots go out every 0.1 s whatever the state, and clients smooth between them.
            if (Time.time >= nextSend) { nextSend = Time.time + 0.1f; Net.SendEel(this); }
            Info = $"{State}, {Bites} bites, {Warnings} warnings, at {Pos}";
        }

        void Look()
        {
            float best = SeeRange; ulong who = ulong.MaxValue;
            StartOfRound r = StartOfRound.Instance;
            if (r != null) foreach (var p in r.allPlayerScripts)
                if (Prey(p, out var at) && Vector3.Distance(at, Pos) < best) { best = Vector3.Distance(at, Pos); who = p.actualClientId; }
            // No player in the water, but a test bait over the channel is in sight.
            if (who == ulong.MaxValue && TestBait.HasValue && Channel.Danger(TestBait.Value)
                && Vector3.Distance(TestBait.Value, Pos) < SeeRange) who = ulong.MaxValue - 1;
            if (who != ulong.MaxValue) { Target = who; Set(St.Stalk); }
        }

        void Bite(Vector3 at)
        {
            Bites++;
            Set(St.Bite);
            if (Target == ulong.MaxValue - 1) { Plugin.Log.LogInfo($"Tidewater: eel bites the test bait at {at}"); return; }
            // Client id 0 is the host itself, so its damage is applied locally instead of sent
            // over the network.
            if (NetworkManager.Singleton != null && Target == 0) { OnBitten(); return; }
            Net.SendBite(Target);
        }

        internal static void OnBitten()
        {
            PlayerControllerB me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (me == null || me.isPlayerDead) return;
            Bitten++;
            DragUntil = Time.time + DragTime;
            // The downward force of 4 pulls the bitten player under for the DragTime second that
            // DragUntil marks.
            me.DamagePlayer(BiteDamage, true, true, CauseOfDeath.Mauling, 0, false, Vector3.down * 4f);
            Plugin.Log.LogInfo($"Tidewater: bitten by the eel, {BiteDamage} damage, health now {me.health}");
        }

        static float Flat(Vector3 d) { d.y = 0f; return d.magnitude; }

        // Swim toward a point at a speed, turning toward it, and ride the water's own surface.
        // High means close under the surface.
        void Move(Vector3 to, float v, float dt, bool high)
        {
            Vector3 d = to - Pos; d.y = 0f;
            float err = d.magnitude;
            // Speed ramps at 3 m/s per second, so reaching StalkSpeed from rest takes about a
            // second, and it eases to zero within 0.2 m of the goal.
            speed = Mathf.MoveTowards(speed, err > 0.2f ? v : 0f, dt * 3f);
            if (err > 0.05f)
            {
                Face(d, dt);
                Vector3 f = Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward;
                float step = Mathf.Min(speed * dt, err);
                Vector3 next = Pos + f * step;

                // A wall does not end the hunt: the animal slides along it at angles off
                // dead ahead until it finds channel water again.
                if (Channel.InChannel(next) || State == St.Den || !Channel.InChannel(Pos)) Pos = next;
                else foreach (float angle in Slide)
                {
                    Vector3 alt = Pos + Quaternion.Euler(0f, angle, 0f) * f * step;
                    if (Channel.InChannel(alt)) { Pos = alt; break; }
                }
            }

            float bed = Channel.BedAt(Pos);
            float s = Surface;
            float y;
            if (float.IsNaN(s) || float.IsNaN(bed)) y = Pos.y;
            else if (State == St.Den && !Channel.InWindow()) y = bed + 0.5f;
            else y = Mathf.Clamp(high ? s - 0.12f : s - 1.3f, bed + 0.45f, Mathf.Max(bed + 0.45f, s - 0.1f));
            // Rises faster while charging near the surface than when settling at cruise depth.
            Pos.y = Mathf.MoveTowards(Pos.y, y, dt * (high ? 2.6f : 1.2f));
        }

        static readonly float[] Slide = { 35f, -35f, 70f, -70f, 105f, -105f };

        void Face(Vector3 d, float dt)
        {
            d.y = 0f;
            // Below about 1 cm there is no usable heading, so the yaw is held rather than snapping
            // to Atan2 of a tiny vector.
            if (d.sqrMagnitude < 1e-4f) return;
            float a = Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg;
            Yaw = Mathf.MoveTowardsAngle(Yaw, a, dt * 140f);
        }

        // Swim snapshot: place, heading, state and target, sent ten times a second by the host.
        internal void Write(FastBufferWriter w)
        {
            w.WriteValueSafe(ref Pos);
            w.WriteValueSafe(ref Yaw);
            byte s = (byte)State; w.WriteValueSafe(ref s);
            w.WriteValueSafe(ref Target);
        }

        internal void Read(FastBufferReader r)
        {
            r.ReadValueSafe(out Vector3 np);
            r.ReadValueSafe(out float ny);
            r.ReadValueSafe(out byte s);
            r.ReadValueSafe(out ulong t);
            netPos = np; netYaw = ny; Target = t;
            // The first snapshot snaps into place so a late joiner does not glide in from the den.
            if (!haveNet) { Pos = np; Yaw = ny; haveNet = true; placed = true; }
            if (s != (byte)State)
            {
                State = (St)s; stateSince = Time.time;
                // Clients count a state change only when a snapshot shows it, so a state that
                // begins and ends between two snapshots is never counted here.
                if (State == St.Warn) Warnings++;
                if (State == St.Bite) Bites++;
            }
        }
        Vector3 netPos; float netYaw; bool haveNet;

        // ---- Object ----------------------------------------------------------------------

        // A tube of rings tapered at each end, running along its own -Z, rebuilt every frame.
        const int Rings = 28, Sides = 10;
        Mesh body; Vector3[] verts; Transform view, head;
        float swimPhase, shownSpeed, nextBubble, pitch;
        Transform eyeL, eyeR, wake;

        void BuildView()
        {
            var bodyGo = new GameObject("EelBody");
            bodyGo.transform.SetParent(transform, false);
            view = bodyGo.transform;
            body = new Mesh { name = "TidewaterEel" };
            body.MarkDynamic();
            // One vertex per ring side plus two end caps: Rings * Sides is the head tip and the
            // next index the tail tip.
            verts = new Vector3[Rings * Sides + 2];
            var tris = new List<int>();
            for (int r = 0; r < Rings - 1; r++)
                for (int s = 0; s < Sides; s++)
                {
                    // Sides wrap with modulo so the last side stitches back to the first and the
                    // tube closes.
                    int a = r * Sides + s, b = r * Sides + (s + 1) % Sides;
                    int c = a + Sides, d = b + Sides;
                    tris.Add(a); tris.Add(c); tris.Add(b);
                    tris.Add(b); tris.Add(c); tris.Add(d);
                }
            int head = Rings * Sides, tail = head + 1;
            for (int s = 0; s < Sides; s++) { tris.Add(head); tris.Add(s); tris.Add((s + 1) % Sides); }
            int last = (Rings - 1) * Sides;
            // The tail cap winds the other way from the head cap so both face outward.
            for (int s = 0; s < Sides; s++) { tris.Add(tail); tris.Add(last + (s + 1) % Sides); tris.Add(last + s); }
            body.vertices = verts;
            body.triangles = tris.ToArray();
            bodyGo.AddComponent<MeshFilter>().sharedMesh = body;
            bodyGo.AddComponent<MeshRenderer>().sharedMaterial = Skin(new Color(0.12f, 0.115f, 0.075f), 0.78f, "TidewaterEelSkin");

            this.head = new GameObject("EelHead").transform;
            this.head.SetParent(view, false);
            // Small bright discs either side of the head.
            var eyeMat = Skin(new Color(0.62f, 0.56f, 0.22f), 0.92f, "TidewaterEelEye");
            eyeL = Eye(eyeMat, -1f);
            eyeR = Eye(eyeMat, 1f);

            // Two pale broken strands trailing back at the surface while it charges, placed in Draw.
            var wakeGo = new GameObject("EelWake");
            wakeGo.transform.SetParent(transform, false);
            wake = wakeGo.transform;
            wakeGo.AddComponent<MeshFilter>().sharedMesh = WakeMesh();
            var wakeR = wakeGo.AddComponent<MeshRenderer>();
            wakeR.shadowCastingMode = ShadowCastingMode.Off;
            wakeR.sharedMaterial = Sea.CutoutMat("TidewaterEelWake", new Color(0.8f, 0.85f, 0.88f), 0.2f,
                Sea.NoiseTex(256, 8, 4, 31, Color.white, 0.5f), 0.5f);
            wakeGo.SetActive(false);
        }

        Transform Eye(Material m, float side)
        {
            var sp = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            // The collider is removed so the eye spheres cannot block players or raycasts.
            UnityEngine.Object.Destroy(sp.GetComponent<Collider>());
            sp.name = "EelEye";
            sp.transform.SetParent(head, false);
            sp.transform.localPosition = new Vector3(0.075f * side, 0.045f, -0.1f);
            sp.transform.localScale = Vector3.one * 0.032f;
            if (m != null) sp.GetComponent<MeshRenderer>().sharedMaterial = m;
            return sp.transform;
        }

        static Material Skin(Color c, float smooth, string name)
        {
            Material m = Sea.LiveLit(false, false, out _);
            if (m == null) return null;
            m.name = name;
            Sea.Neutral(m);
            m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
            Sea.SetF(m, "_Smoothness", smooth);
            Sea.SetF(m, "_SmoothnessRemapMin", smooth * 0.7f);
            Sea.SetF(m, "_SmoothnessRemapMax", smooth);
            return m;
        }

        // The water the eel moves through, as two strands astern: a pair of pale broken
        // threads trailing back from the head, double-sided.
        static Mesh WakeMesh()
        {
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            const int seg = 6;
            for (int side = -1; side <= 1; side += 2)
            {
                int v0 = verts.Count;
                Vector3 dir = Quaternion.Euler(0f, 180f + 26f * side, 0f) * Vector3.forward;
                Vector3 right = Vector3.Cross(Vector3.up, dir);
                for (int i = 0; i <= seg; i++)
                {
                    float z = i / (float)seg;
                    // Each strand widens from 0.14 toward 0.5 along its length, and the z*z term
                    // narrows it again near the far end.
                    float half = Mathf.Lerp(0.14f, 0.5f, z) * (1f - z * z * 0.6f);
                    Vector3 o = dir * (0.3f + 5f * z);
                    verts.Add(o - right * half); verts.Add(o + right * half);
                    // The strands take different V ranges, -1..1 and 1..3, so the cutout noise
                    // breaks them differently.
                    uvs.Add(new Vector2(0f, z * 2f + side));
                    uvs.Add(new Vector2(0.35f, z * 2f + side));
                    if (i > 0)
                    {
                        int a = v0 + (i - 1) * 2;
                        tris.Add(a); tris.Add(a + 2); tris.Add(a + 1);
                        tris.Add(a + 1); tris.Add(a + 2); tris.Add(a + 3);
                        // Each quad is added again with reverse winding so the strands show from
                        // both sides without a two-sided material.
                        tris.Add(a); tris.Add(a + 1); tris.Add(a + 2);
                        tris.Add(a + 1); tris.Add(a + 3); tris.Add(a + 2);
                    }
                }
            }
            var m = new Mesh { name = "TidewaterEelWake" };
            m.SetVertices(verts); m.SetUVs(0, uvs); m.SetTriangles(tris, 0);
            m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        // Body radius along its length: a rounded head, thickest just behind it, then a long
        // taper to the tail.
        static float Radius(float s)
        {
            // The three pieces meet at 0.10 at s = 0.06 and at 0.125 at s = 0.20, so the outline
            // has no steps.
            if (s < 0.06f) return Mathf.Lerp(0.045f, 0.10f, Mathf.Sqrt(s / 0.06f));
            if (s < 0.20f) return Mathf.Lerp(0.10f, 0.125f, (s - 0.06f) / 0.14f);
            return Mathf.Lerp(0.125f, 0.012f, Mathf.Pow((s - 0.20f) / 0.8f, 1.3f));
        }

        void Draw(float dt)
        {
            if (view == null) return;
            view.gameObject.SetActive(true);
            bool sheltered = State == St.Den && !Channel.InWindow();
            // Target wave speed per state: still in the den, 3.5 during a bite, 2.4 while
            // stalking, warning or retreating, and 1 on patrol.
            float tail = sheltered ? 0f : State == St.Bite ? 3.5f : State == St.Warn || State == St.Stalk || State == St.Retreat ? 2.4f : 1f;
            shownSpeed = Mathf.MoveTowards(shownSpeed, tail, dt * 2f);
            swimPhase += dt * (1.2f + 2.6f * shownSpeed);
            // Nose down into the den while it shelters, level otherwise.
            float targetPitch = sheltered ? -62f : 0f;
            pitch = Mathf.MoveTowards(pitch, targetPitch, dt * 40f);
            view.SetPositionAndRotation(Pos, Quaternion.Euler(pitch, Yaw, 0f));

            float amp = sheltered ? 0.015f : 0.05f + 0.06f * Mathf.Min(shownSpeed, 2f);
            Vector3 Spine(float s)
            {
                float z = s * Length;
                // Eel waves start near the head and grow down the body, so the front stays
                // steady while the tail whips.
                return new Vector3(Mathf.Sin(z / 1.5f * Mathf.PI * 2f - swimPhase) * amp * (0.25f + 2.2f * s * s), 0f, -z);
            }
            for (int r = 0; r < Rings; r++)
            {
                float s = r / (float)(Rings - 1);
                Vector3 o = Spine(s);
                Vector3 prev = Spine(Mathf.Max(0f, s - 0.02f)), next = Spine(Mathf.Min(1f, s + 0.02f));
                // The tangent points from tail to head, since the body runs along -Z.
                Vector3 tan = (prev - next).normalized;
                Vector3 right = Vector3.Cross(Vector3.up, tan).normalized;
                float t = Radius(s);

                float side = t * 0.82f, up = t * 1.12f + (s > 0.55f ? 0.05f * Mathf.Sin((s - 0.55f) / 0.45f * Mathf.PI * 0.9f) : 0f);
                for (int c = 0; c < Sides; c++)
                {
                    float a = c / (float)Sides * Mathf.PI * 2f;
                    float u = Mathf.Cos(a), v = Mathf.Sin(a);
                    // A little flatter along the underside.
                    float hh = up * (u > 0f ? 1f : 0.85f);
                    // Past s = 0.55 the sides narrow to 45% while the top rises, flattening the
                    // tail into a vertical fin.
                    verts[r * Sides + c] = o + right * (v * (s > 0.55f ? Mathf.Lerp(side, side * 0.45f, (s - 0.55f) / 0.45f) : side)) + Vector3.up * (u * hh);
                }

                // The head follows ring 1, not ring 0, so it sits on the body rather than at the
                // capped tip.
                if (r == 1) head.localPosition = o;
                if (r == 1) head.localRotation = Quaternion.LookRotation(-tan, Vector3.up) * Quaternion.Euler(0f, 180f, 0f);
            }
            verts[Rings * Sides] = Spine(0f) + new Vector3(0f, -0.01f, 0.03f);
            verts[Rings * Sides + 1] = Spine(1f) + new Vector3(0f, 0f, -0.04f);
            body.vertices = verts;
            body.RecalculateNormals();
            body.RecalculateBounds();

            // The wake shows at the surface while it charges and just after the strike.
            float surf = Surface;
            // The wake only shows while the eel is within 1.6 m of the surface, and for 0.4 s
            // after a strike begins.
            bool working = !float.IsNaN(surf) && (State == St.Warn || (State == St.Bite && Time.time - stateSince < 0.4f)) && surf - Pos.y < 1.6f;
            if (wake != null)
            {
                wake.gameObject.SetActive(working);
                WakeShown = working;
                if (working) wake.SetPositionAndRotation(new Vector3(Pos.x, surf + 0.03f, Pos.z), Quaternion.Euler(0f, Yaw, 0f));
            }

            // The workings coming through at the surface.
            Splashes sp = Splashes.Current;
            if (sp != null && !float.IsNaN(surf))
            {
                if (State == St.Warn && Time.time >= nextBubble)
                {
                    nextBubble = Time.time + 0.10f + UnityEngine.Random.value * 0.12f;
                    Vector3 at = view.TransformPoint(new Vector3(0f, 0f, -0.4f)); at.y = surf;
                    sp.Bubble(at + new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0f, UnityEngine.Random.Range(-0.3f, 0.3f)));
                }
                // lastShown makes the splash fire once when the bite begins, not every frame of
                // it.
                if (State == St.Bite && lastShown != St.Bite) sp.Splash(new Vector3(Pos.x, surf, Pos.z), 0.6f, false);
            }
            lastShown = State;
        }
        internal bool WakeShown;
        St lastShown;
    }

    // Renumbers the Pumping Works fire exits by their height against the main entrance:
    // well above it id 3, around it id 1, far below it id 2. A clash left afterwards is logged.
    [HarmonyPatch(typeof(RoundManager), "SetExitIDs")]
    static class ExitIds
    {
        [HarmonyPostfix]
        static void Postfix(Vector3 mainEntrancePosition)
        {
            // Only this one dungeon flow is renumbered; any other layout keeps the ids the game
            // gave it.
            if (FlowName() != "PumpingWorksFlow") return;
            var all = UnityEngine.Object.FindObjectsOfType<EntranceTeleport>();
            var main = System.Linq.Enumerable.FirstOrDefault(all, t => t.entranceId == 0 && !t.isEntranceToBuilding);
            var exits = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(all, t => t.entranceId != 0 && !t.isEntranceToBuilding));
            if (main == null || exits.Count == 0) return;
            float mainY = main.transform.position.y;
            foreach (var e in exits)
            {
                float above = e.transform.position.y - mainY;
                // More than 4 m above the main entrance gives id 3, from 8 m below to 4 m above
                // gives id 1, and lower than that gives id 2. Two exits in the same band end up
                // with the same id.
                int id = above > 4f ? 3 : above > -8f ? 1 : 2;
                Plugin.Log.LogInfo($"Pumping Works fire exit at {above:F1} m: id {e.entranceId} -> {id}");
                e.entranceId = id;
            }
            var clashes = exits.GroupBy(t => t.entranceId).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
            if (clashes.Count > 0)
                Plugin.Log.LogWarning("Pumping Works: more than one inside fire exit for id " + string.Join(",", clashes));
        }

        // The dungeon flow's ScriptableObject name.
        internal static string FlowName()
        {
            if (RoundManager.Instance == null) return null;
            // The generator fields are read by name through reflection, so a renamed field makes
            // this return null and the patch does nothing.
            var gen = Traverse.Create(RoundManager.Instance).Field("dungeonGenerator").GetValue();
            if (gen == null) return null;
            var inner = Traverse.Create(gen).Field("Generator").GetValue();
            if (inner == null) return null;
            var flow = Traverse.Create(inner).Field("DungeonFlow").GetValue() as UnityEngine.Object;
            return flow != null ? flow.name : null;
        }
    }
}
