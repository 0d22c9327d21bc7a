/*
 * Builds the dredger's two network prefabs, one inside and one for the sea, registers both with
 * LethalLib under one terminal page and keyword, and later links their scan ids. Load runs first:
 * it tries the embedded asset bundle, sets FromBundle, creates the terminal node and keyword, then
 * calls Build once per kind. Build puts either a copy of the bundle model or the cube body from
 * StandIn under the prefab, then adds a navmesh agent, two audio sources, DredgerAI, DredgerView,
 * hitboxes, a scan node and a fresh EnemyType. Bones are found by name through FindDeep, so the
 * model's bone names are what Build depends on. After Terminal.Start, a Harmony postfix copies the
 * inside scan node's id to the sea prefab.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;

namespace Tidewater.Dredger;

/// <summary>The dredger's network prefabs, its two enemy types and its terminal page.
///
/// The model comes from an embedded asset bundle. Without the bundle, StandIn() builds a body of cubes on a chain of bones with the same
/// names.</summary>
internal static class DredgerPrefab
{
    /// <summary>
    /// Also used as the scan header and the terminal creatureName, so both kinds scan as this name;
    /// only the sea EnemyType's enemyName differs.
    /// </summary>
    internal const string EnemyName = "Dredger";          // the inside one
    internal const string SeaName = "Dredger (sea)";

    internal static EnemyType InsideType { get; private set; }
    internal static EnemyType SeaType { get; private set; }
    internal static GameObject InsideRoot { get; private set; }
    internal static GameObject SeaRoot { get; private set; }
    internal static bool FromBundle { get; private set; }

    /// <summary>
    /// Template only; Build instantiates a separate copy of it under each prefab.
    /// </summary>
    private static GameObject _model;
    private static TerminalNode _file;
    private static TerminalKeyword _keyword;

    // Half widths and heights of the body at each of its 25 cross sections.
    private static readonly float[] HalfW = { .1860f, .1920f, .1920f, .1810f, .1650f, .1490f, .1360f, .1270f, .1200f, .1150f, .1100f, .1050f, .0990f, .0940f, .0890f, .0830f, .0770f, .0710f, .0650f, .0580f, .0510f, .0440f, .0350f, .0260f, .0100f };
    /// <summary>
    /// Both arrays need at least 25 entries, because StandIn reads entries i and i+1 for i up to
    /// 23.
    /// </summary>
    private static readonly float[] HalfH = { .1910f, .2030f, .2070f, .2000f, .1860f, .1720f, .1600f, .1530f, .1480f, .1440f, .1410f, .1360f, .1320f, .1280f, .1230f, .1170f, .1110f, .1040f, .0960f, .0880f, .0790f, .0680f, .0560f, .0410f, .0160f };
    /// <summary>
    /// Made once by PaintStandIn and then shared by every renderer it paints.
    /// </summary>
    private static Material _standInMat;

    // The behaviour states, by index.
    private static readonly string[] States = { "Buried", "Patrol", "Listen", "Track", "Draw", "Bite", "Circle", "Homing", "Stranded" };

    internal static void Load()
    {
        // A bundle that fails to load is only logged, and the cube body is used instead.
        try
        {
            using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Tidewater.Dredger.dredger");
            // With no embedded resource of that name the stream is null, so no bundle is loaded.
            var bundle = stream != null ? AssetBundle.LoadFromStream(stream) : null;
            if (bundle != null) _model = bundle.LoadAsset<GameObject>("DredgerModel");
        }
        catch (System.Exception e) { Plugin.Log.LogWarning($"Tidewater: the Dredger bundle failed to load: {e.Message}"); }

        // True only when the bundle loaded and held DredgerModel. Build reads it, so it must be
        // set before either Build call.
        FromBundle = _model != null;
        if (!FromBundle) Plugin.Log.LogInfo("Tidewater: no Dredger bundle in this build; using the stand-in body.");

        // One try covers everything below. If the sea Build throws, InsideRoot is already set but
        // InsideType and SeaType stay null and nothing is registered.
        try
        {
            _file = ScriptableObject.CreateInstance<TerminalNode>();
            _file.name = "DredgerFile"; _file.creatureName = EnemyName; _file.clearPreviousText = true; _file.maxCharactersToType = 35;
            _file.displayText =
                "DREDGER\n\nSigurd's danger level: 60%\n\n" +
                "An eel the length of a truck that lives in the silt of Tidewater's culverts and its deep channel. It has no eyes. " +
                "Rows of pits along its flanks and over its snout feel sound through the water, and they glow faint teal.\n\n" +
                "The tide is its leash. At low water it lies buried in its den with only its back showing; don't step on it. As the water " +
                "rises it wakes and hunts by sound: swim strokes, splashes, things dropped in the water, voices and footsteps under the " +
                "surface, and an air tank's regulator up close. When its pits flare it has heard you.\n\n" +
                "Before it bites it opens its mouth very wide and draws water in, and you with it. Get out of its line or onto a ladder. " +
                "On the falling tide it heads home; caught in water too shallow, it is stranded, thrashes, and can be killed. Stun " +
                "grenades work on it.\n\nSigurd's note: walk, don't swim. And if the pits go steady, swim sideways.\n\n";
            _keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
            // The word "dredger" leads straight to the same page as the enemy file.
            _keyword.name = "DredgerKeyword"; _keyword.word = "dredger"; _keyword.isVerb = false; _keyword.specialKeywordResult = _file;

            InsideRoot = Build(EnemyName, outside: false, out var inside);
            SeaRoot = Build(SeaName, outside: true, out var sea);
            InsideType = inside; SeaType = sea;

            // Both share the terminal page; neither is given a level rarity here.
            Enemies.RegisterEnemy(inside, Enemies.SpawnType.Default, new Dictionary<Levels.LevelTypes, int>(), new Dictionary<string, int>(), _file, _keyword);
            // Same page and keyword as the inside type; only the spawn type differs.
            Enemies.RegisterEnemy(sea, Enemies.SpawnType.Outside, new Dictionary<Levels.LevelTypes, int>(), new Dictionary<string, int>(), _file, _keyword);
            Plugin.Log.LogInfo($"Tidewater: Dredger registered ({(FromBundle ? "bundle model" : "stand-in body")}).");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Tidewater: building the Dredger failed: {e}");
        }
    }

    private static GameObject Build(string name, bool outside, out EnemyType type)
    {
        var prefab = NetworkPrefabs.CreateNetworkPrefab(outside ? "TidewaterDredgerSea" : "TidewaterDredger");
        // Falls back to the given index when the named layer doesn't exist.
        int enemyLayer = Layer("Enemies", 19);
        prefab.layer = enemyLayer;

        GameObject model = FromBundle ? Object.Instantiate(_model, prefab.transform, false) : StandIn(prefab.transform);
        model.name = "Model";
        // Covers inactive children too. Hitboxes are created later, so AddHitBox sets their layer
        // itself.
        foreach (var t in model.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = enemyLayer;

        var agent = prefab.AddComponent<NavMeshAgent>();
        agent.agentTypeID = 0;
        agent.radius = 0.4f; agent.height = 0.5f; agent.speed = 0f;
        // The agent starts disabled with zero speed and never moves or turns the transform itself.
        agent.updatePosition = false; agent.updateRotation = false; agent.enabled = false;

        var voice = AddSource(prefab, 20f);
        var sfx = AddSource(prefab, 15f);

        var ai = prefab.AddComponent<DredgerAI>();
        ai.creatureVoice = voice; ai.creatureSFX = sfx;
        // The AI's eye is the Mouth bone when the model has one, else the model root.
        ai.eye = FindDeep(model.transform, "Mouth") ?? model.transform;
        ai.enemyHP = 6;
        ai.AIIntervalTime = 0.2f;
        ai.updatePositionThreshold = .3f;
        ai.syncMovementSpeed = .22f;
        ai.exitVentAnimationTime = 0f;

        // One state per name, in order, so state index 5 is Bite and 0 is Buried.
        ai.enemyBehaviourStates = new EnemyBehaviourState[States.Length];
        for (int i = 0; i < States.Length; i++) ai.enemyBehaviourStates[i] = new EnemyBehaviourState { name = States[i], parameterString = "" };

        prefab.AddComponent<DredgerView>();

        // Hits reach the creature through the EnemyAICollisionDetect on each hitbox.
        AddHitBox(model.transform, "Skull", ai, enemyLayer, new Vector3(0f, .02f, .35f), .26f, .95f);
        // Spine hitboxes sit 0.2 behind their bone along the model's length and narrow toward the
        // tail (0.22, 0.18, 0.15). A bone that isn't found gets none.
        AddHitBox(model.transform, "Spine02", ai, enemyLayer, new Vector3(0, 0, -.2f), .22f, .8f);
        AddHitBox(model.transform, "Spine06", ai, enemyLayer, new Vector3(0, 0, -.2f), .18f, .8f);
        AddHitBox(model.transform, "Spine10", ai, enemyLayer, new Vector3(0, 0, -.2f), .15f, .8f);

        var node = new GameObject("ScanNode");
        node.transform.SetParent(prefab.transform, false);
        node.transform.localPosition = new Vector3(0f, .3f, 0f);
        node.layer = Layer("ScanNode", 22);
        var col = node.AddComponent<BoxCollider>(); col.isTrigger = true; col.size = new Vector3(.5f, .5f, .5f);
        var scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = EnemyName; scan.subText = "Keep quiet in the water.";
        // Stays -1 until the Terminal.Start postfix gives the sea prefab the inside one's id.
        scan.nodeType = 1; scan.maxRange = 25; scan.minRange = 1; scan.requiresLineOfSight = true; scan.creatureScanID = -1;

        // Each prefab gets its own EnemyType, and MaxCount limits each type to one at a time.
        type = ScriptableObject.CreateInstance<EnemyType>();
        type.name = outside ? "TidewaterDredgerSeaType" : "TidewaterDredgerType";
        type.enemyName = name;
        type.enemyPrefab = prefab;
        type.PowerLevel = 2f;
        type.MaxCount = 1;
        // A flat curve: the value is 1 across the whole 0 to 1 range.
        type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
        type.numberSpawnedFalloff = AnimationCurve.Constant(0f, 1f, 1f);
        type.useNumberSpawnedFalloff = false;
        type.isOutsideEnemy = outside;
        type.isDaytimeEnemy = false;
        type.canBeStunned = true;
        type.canDie = true;
        type.canBeDestroyed = true;
        type.destroyOnDeath = false;
        type.stunTimeMultiplier = 1f;
        type.doorSpeedMultiplier = 1f;
        type.disableAnimatorWhenFar = false;
        type.SizeLimit = NavSizeLimit.NoLimit;
        type.EnemySize = EnemySize.Medium;
        type.pushPlayerForce = 0f;
        type.pushPlayerDistance = 0f;
        type.loudnessMultiplier = 1f;
        type.miscAnimations = new MiscAnimation[0];
        type.audioClips = new AudioClip[0];
        // The same clip serves for being hit and for dying.
        type.hitBodySFX = Sound.Wav("dredger_thrash.wav");
        type.deathSFX = Sound.Wav("dredger_thrash.wav");
        // Links the AI back to its type; the type already points at the prefab.
        ai.enemyType = type;
        return prefab;
    }

    private static void AddHitBox(Transform model, string bone, DredgerAI ai, int layer, Vector3 centre, float radius, float length)
    {
        var b = FindDeep(model, bone);
        // A missing bone skips the hitbox without logging anything.
        if (b == null) return;
        var go = new GameObject("Collision" + bone);
        go.transform.SetParent(b, false);
        go.layer = layer; go.tag = "Enemy";
        var col = go.AddComponent<CapsuleCollider>();
        col.isTrigger = true; col.direction = 2;
        // The offset is applied in the model's space, not the bone's. For example, Spine02 on the
        // cube body lies at model z -0.19167, so its capsule centre lands at z -0.39167.
        go.transform.position = model.TransformPoint(model.InverseTransformPoint(b.position) + centre);
        // With the model's rotation, direction 2 lays the capsule along the body's length.
        go.transform.rotation = model.rotation;
        col.center = Vector3.zero; col.radius = radius; col.height = length;
        // A kinematic rigidbody without gravity lets the trigger report contacts while the
        // collider stays where its bone puts it.
        var rb = go.AddComponent<Rigidbody>(); rb.isKinematic = true; rb.useGravity = false;
        // Contacts with this trigger reach the AI through mainScript.
        var det = go.AddComponent<EnemyAICollisionDetect>(); det.mainScript = ai;
    }

    /// <summary>No model in the bundle: a body of the right size from the cross sections, on bones named as the real model's are.</summary>
    private static GameObject StandIn(Transform parent)
    {
        // Named like the bundle asset, though Build renames it Model in either case.
        var root = new GameObject("DredgerModel"); root.transform.SetParent(parent, false);
        var head = Bone("Head", root.transform, Vector3.zero);
        Lump(Bone("Skull", head, Vector3.zero), new Vector3(0, .04f, .38f), new Vector3(.48f, .30f, .95f));
        Lump(Bone("Jaw", head, Vector3.zero), new Vector3(0, -.08f, .32f), new Vector3(.40f, .16f, .80f));
        Bone("Mouth", head, new Vector3(0, .015f, .55f));
        Transform parentBone = head;
        // 24 segments, Spine01 to Spine24, each a child of the one before. Spine01 sits at the
        // head's origin and each later one sits 0.19167 further back.
        for (int i = 0; i < 24; i++)
        {
            var b = Bone("Spine" + (i + 1).ToString("00"), parentBone, i == 0 ? Vector3.zero : new Vector3(0, 0, -.19167f));
            // The full width at the segment's middle is the mean of two neighbouring half widths,
            // doubled. For i=0 that is (0.186+0.192)*2*0.5 = 0.378.
            float w = (HalfW[i] + HalfW[i + 1]) * 2f * .5f, h = (HalfH[i] + HalfH[i + 1]) * 2f * .5f;
            // Centred about half a segment back and 0.26 long, so neighbouring lumps overlap
            // across the 0.19167 spacing.
            Lump(b, new Vector3(0, 0, -.096f), new Vector3(w, h, .26f));
            parentBone = b;
        }
        return root;
    }

    private static Transform Bone(string name, Transform parent, Vector3 local)
    {
        var t = new GameObject(name).transform;
        t.SetParent(parent, false); t.localPosition = local;
        return t;
    }

    private static void Lump(Transform bone, Vector3 local, Vector3 size)
    {
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        g.name = "StandInLump";
        // The cube's own collider is removed, so only the hitboxes added by Build can be touched.
        Object.DestroyImmediate(g.GetComponent<Collider>());
        g.transform.SetParent(bone, false); g.transform.localPosition = local; g.transform.localScale = size;
    }

    /// <summary>Gives every mesh renderer under the model one flat, dark HDRP/Lit material.</summary>
    internal static void PaintStandIn(Transform model)
    {
        // Built lazily. If HDRP/Lit isn't found it returns without painting and tries again on the
        // next call, because the material stays null.
        if (_standInMat == null)
        {
            var shader = Shader.Find("HDRP/Lit");
            if (shader == null) return;
            _standInMat = new Material(shader) { name = "DredgerStandIn" };
            var colour = new Color(0.169f, 0.149f, 0.125f);
            _standInMat.SetColor("_BaseColor", colour);   // HDRP's colour property is _BaseColor, not the legacy _Color
            _standInMat.color = colour;
            // Smoothness is set only when the shader has that property.
            if (_standInMat.HasProperty("_Smoothness")) _standInMat.SetFloat("_Smoothness", .7f);
        }
        foreach (var mr in model.GetComponentsInChildren<MeshRenderer>(true)) mr.sharedMaterial = _standInMat;
    }

    private static AudioSource AddSource(GameObject go, float range)
    {
        var s = go.AddComponent<AudioSource>();
        // The source is fully 3D with linear rolloff, so it is silent past its range: 20 for the
        // voice and 15 for the creature sounds.
        s.playOnAwake = false; s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Linear; s.minDistance = 2f; s.maxDistance = range;
        s.dopplerLevel = 0f;
        return s;
    }

    /// <summary>
    /// NameToLayer returns -1 for an unknown name, which picks the fallback.
    /// </summary>
    private static int Layer(string name, int fallback) { int l = LayerMask.NameToLayer(name); return l < 0 ? fallback : l; }

    internal static Transform FindDeep(Transform t, string name)
    {
        if (t == null) return null;
        if (t.name == name) return t;
        // Depth first in child order, including t itself; the first match wins when names repeat.
        foreach (Transform c in t) { var f = FindDeep(c, name); if (f != null) return f; }
        return null;
    }
}

[HarmonyPatch]
internal static class DredgerPrefabPatches
{
    /// <summary>Once the terminal has started, the sea dredger's scan node takes the inside one's scan id.</summary>
    [HarmonyPatch(typeof(Terminal), "Start")]
    [HarmonyPostfix]
    private static void TerminalStart()
    {
        var inside = DredgerPrefab.InsideRoot != null ? DredgerPrefab.InsideRoot.GetComponentInChildren<ScanNodeProperties>(true) : null;
        var outside = DredgerPrefab.SeaRoot != null ? DredgerPrefab.SeaRoot.GetComponentInChildren<ScanNodeProperties>(true) : null;
        // The sea node keeps -1 unless both prefabs exist and the inside node already has an id of
        // 0 or more.
        if (inside != null && outside != null && inside.creatureScanID >= 0) outside.creatureScanID = inside.creatureScanID;
    }
}
