// Stand-in for the game's own classes: plain fields the plug-in reads and writes, and the least behaviour behind the methods it calls or patches.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public int health = 100;
        public bool isPlayerDead, isPlayerControlled = true, isInsideFactory, isInHangarShipRoom, isInElevator, isClimbingLadder,
            inSpecialInteractAnimation, isTypingChat, inTerminalMenu, isUnderwater, takingFallDamage;
        public float fallValue, fallValueUncapped;
        public ulong playerClientId, actualClientId;
        public string playerUsername = "Player";
        public Camera gameplayCamera;
        public Transform thisPlayerBody, playerGlobalHead;
        public CharacterController thisController;
        public Collider underwaterCollider;
        public QuickMenuManager quickMenuManager;
        public AudioSource movementAudio;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public CauseOfDeath causeOfDeath;

        bool IsLocal => GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController == this;
        internal bool HeadUnderwater => !isPlayerDead && isUnderwater && underwaterCollider != null && gameplayCamera != null
            && underwaterCollider.bounds.Contains(gameplayCamera.transform.position);

        // Set by the host to play the player walking: metres a second the local player's frame moves it.
        public Vector3 walking;

        // The local player's frame: the face filters (and so the drowning timer) are updated, and the walk moves it.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update() { if (IsLocal) SetFaceUnderwaterFilters(); if (IsLocal && thisController != null) thisController.Move(walking * Time.deltaTime); }

        // Nothing of the game's own here; the plug-in's postfixes run on it every frame.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate() { }

        // The head under water drains StartOfRound.drowningTimer (empty in 10 s); out of it the timer refills.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SetFaceUnderwaterFilters()
        {
            var sor = StartOfRound.Instance;
            if (sor == null) return;
            // An empty timer stops at zero here and nothing follows, while in the game a timer
            // that runs out kills the player with CauseOfDeath.Drowning.
            sor.drowningTimer = HeadUnderwater ? Mathf.Max(0f, sor.drowningTimer - Time.deltaTime / 10f) : Mathf.Min(1f, sor.drowningTimer + Time.deltaTime);
        }

        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown,
            int deathAnimation = 0, bool fallDamage = false, Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Mathf.Max(0, health - damageNumber);
            if (health <= 0) KillPlayer(force, true, causeOfDeath, deathAnimation);
        }

        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, Vector3 positionOffset = default)
        {
            // Only these fields change: bodyVelocity, spawnBody and positionOffset are ignored, so
            // no body spawns and held items stay in their slots, unlike the game's KillPlayer,
            // which spawns a body and drops what the player carries.
            isPlayerDead = true;
            isPlayerControlled = false;
            health = 0;
            this.causeOfDeath = causeOfDeath;
        }
    }
}

public enum CauseOfDeath { Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning, Abandoned, Electrocution }
public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }
public enum NavSizeLimit { NoLimit, MediumSpaces, SmallSpaces }
public enum EnemySize { Tiny, Medium, Giant }

public class QuickMenuManager : MonoBehaviour { public bool isMenuOpen; }
public class EndOfGameStats { public int daysSpent; }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "", sceneName = "";
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }
    public EndOfGameStats gameStats = new EndOfGameStats();
    public bool shipHasLanded, inShipPhase = true, playedDrowningSFX;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public SelectableLevel currentLevel;
    public Transform elevatorTransform, shipLandingPosition;
    public Collider shipInnerRoomBounds;
    public int collidersAndRoomMaskAndDefault = LayerMask.GetMask("Default", "Room", "Colliders", "Terrain");
    public TextMeshProUGUI deadlineMonitorText, profitQuotaMonitorText;
    public AudioListener audioListener;
    public Camera activeCamera;
    public int randomMapSeed;
    public float drowningTimer = 1f;
    void Awake() { Instance = this; }
}

[System.Serializable]
public class WeatherEffect
{
    public string name;
    public GameObject effectObject;
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance { get; private set; }
    public WeatherEffect[] effects = new WeatherEffect[0];
    public ParticleSystem waterSplashParticle, waterSplashParticleSmall;
    public float globalTime, globalTimeSpeedMultiplier = 1f, totalTime = 1080f, globalTimeAtEndOfDay = 1080f,
        currentDayTime, normalizedTimeOfDay, timeUntilDeadline;
    public int numberOfHours = 18, hour;
    // Set by the host when the day's clock runs (after landing): globalTime then moves with the frames.
    public bool currentDayTimeStarted;
    void Awake() { Instance = this; }
    void Update()
    {
        if (!currentDayTimeStarted) return;
        globalTime += Time.deltaTime * globalTimeSpeedMultiplier;
        Clock();
    }
    void Clock()
    {
        currentDayTime = Mathf.Clamp(globalTime, 0f, totalTime);
        normalizedTimeOfDay = totalTime > 0f ? currentDayTime / totalTime : 0f;
        hour = (int)(normalizedTimeOfDay * numberOfHours);
    }
    public void SyncTimeClientRpc(float time, int deadline) { globalTime = time; timeUntilDeadline = deadline; Clock(); }
}

public class FloodWeather : MonoBehaviour { }

public class QuicksandTrigger : MonoBehaviour
{
    public bool isWater, isInsideWater;
    public int audioClipIndex;
    public float movementHinderance = 1.6f;
}

public class EntranceTeleport : NetworkBehaviour
{
    public bool isEntranceToBuilding;
    public int entranceId;
    public Transform entrancePoint;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText = "", subText = "";
    public int scrapValue, nodeType, maxRange = 80, minRange = 5, creatureScanID = -1;
    public bool requiresLineOfSight = true;
}

public class ItemGroup : ScriptableObject { }

public class Item : ScriptableObject
{
    public string itemName = "", grabAnim = "";
    public float weight = 1f, batteryUsage, verticalOffset;
    public bool twoHanded, twoHandedAnimation, isScrap, requiresBattery, itemIsTrigger, automaticallySetUsingPower, isConductiveMetal,
        isDefensiveWeapon, holdButtonUse, syncUseFunction, saveItemVariable, canBeGrabbedBeforeGameStart;
    public int minValue, maxValue, creditsWorth, highestSalePercentage = 80;
    public GameObject spawnPrefab;
    public Sprite itemIcon;
    public Vector3 positionOffset, rotationOffset, restingRotation;
    public Mesh[] meshVariants = new Mesh[0];
    public Material[] materialVariants = new Material[0];
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public string[] toolTips = new string[0];
    public AudioClip dropSFX, grabSFX, pocketSFX;
}

[System.Serializable]
public class Battery
{
    public bool empty;
    public float charge;
    public Battery(bool isEmpty, float chargeNumber) { empty = isEmpty; charge = chargeNumber; }
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld, isPocketed, isHeldByEnemy, grabbable = true, grabbableToEnemies = true, isInFactory, isInShipRoom, isInElevator, hasHitGround;
    // 1 = resting at targetFloorPosition; below 1 = falling there from startFallingPosition (both local to the parent).
    public float fallTime = 1f;
    public Vector3 targetFloorPosition, startFallingPosition;
    public Transform parentObject;
    public PlayerControllerB playerHeldBy;
    public MeshRenderer mainObjectRenderer;
    public Battery insertedBattery;

    // An item not already falling rests where it was placed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Start()
    {
        if (fallTime >= 1f) { targetFloorPosition = startFallingPosition = transform.localPosition; hasHitGround = true; }
    }

    // A loose item sits at targetFloorPosition, or falls there over half a second.
    public virtual void Update()
    {
        if (isHeld || isPocketed || isHeldByEnemy || parentObject != null) return;
        if (fallTime < 1f)
        {
            fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 2f);
            transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
            if (fallTime >= 1f) hasHitGround = true;
        }
        else transform.localPosition = targetFloorPosition;
    }

    // A held item follows the transform it is parented to.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void LateUpdate()
    {
        if (parentObject == null) return;
        transform.rotation = parentObject.rotation;
        transform.position = parentObject.position;
    }

    // Aims the item at the ground below it (or below fallPosition) and starts its fall.
    public Vector3 FallToGround(bool randomizePosition = false, bool returnFallPosition = false, Vector3 fallPosition = default)
    {
        // randomizePosition is ignored, so the landing point is always straight below, while the
        // game moves it by a small random offset when asked.
        var from = fallPosition == Vector3.zero ? transform.position : fallPosition;
        var land = from;
        int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : Physics.DefaultRaycastLayers;
        if (Physics.Raycast(from, Vector3.down, out var hit, 80f, mask, QueryTriggerInteraction.Ignore))
            land = hit.point + Vector3.up * (itemProperties != null ? itemProperties.verticalOffset : 0f);
        if (returnFallPosition) return land;
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(land) : land;
        fallTime = 0f;
        hasHitGround = false;
        return land;
    }

    public void EnableItemMeshes(bool enable) { foreach (var r in GetComponentsInChildren<MeshRenderer>(true)) r.enabled = enable; }
    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        var node = GetComponentInChildren<ScanNodeProperties>(true);
        if (node != null) { node.scrapValue = setValueTo; node.subText = "Value: $" + setValueTo; }
    }
    public void SyncBatteryServerRpc(int charge)
    {
        if (insertedBattery == null) return;
        insertedBattery.charge = charge / 100f;
        insertedBattery.empty = charge <= 0;
    }
}

public class LungProp : GrabbableObject { public bool isLungDocked; }

public interface INoiseListener
{
    void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0);
}

public class AISearchRoutine { }

[System.Serializable]
public class EnemyBehaviourState
{
    public string name = "", parameterString = "";
}

[System.Serializable]
public class MiscAnimation { public float priority; }

public class EnemyType : ScriptableObject
{
    public string enemyName = "";
    public GameObject enemyPrefab;
    public float PowerLevel = 1f, stunTimeMultiplier = 1f, doorSpeedMultiplier = 1f, pushPlayerForce, pushPlayerDistance, loudnessMultiplier = 1f;
    public int MaxCount = 1, numberSpawned;
    public AnimationCurve probabilityCurve, numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff, isOutsideEnemy, isDaytimeEnemy, canBeStunned = true, canDie = true, canBeDestroyed = true, destroyOnDeath = true,
        disableAnimatorWhenFar;
    public NavSizeLimit SizeLimit;
    public EnemySize EnemySize;
    public MiscAnimation[] miscAnimations = new MiscAnimation[0];
    public AudioClip[] audioClips = new AudioClip[0];
    public AudioClip hitBodySFX, deathSFX;
}

public class EnemyAICollisionDetect : MonoBehaviour { public EnemyAI mainScript; }

public class EnemyAI : NetworkBehaviour, INoiseListener
{
    public EnemyType enemyType;
    public AudioSource creatureVoice, creatureSFX;
    public Transform eye;
    public NavMeshAgent agent;
    public int enemyHP = 3, stunnedIndefinitely, currentBehaviourStateIndex, previousBehaviourStateIndex;
    public float AIIntervalTime = 0.2f, updatePositionThreshold = 1f, syncMovementSpeed = 0.22f, exitVentAnimationTime = 1f,
        stunNormalizedTimer, postStunInvincibilityTimer, timeSinceSpawn;
    public PlayerControllerB stunnedByPlayer;
    public EnemyBehaviourState[] enemyBehaviourStates = new EnemyBehaviourState[0];
    public EnemyBehaviourState currentBehaviourState;
    public AISearchRoutine currentSearch;
    public bool ventAnimationFinished, isOutside, isEnemyDead;
    public Vector3 serverPosition;
    public GameObject[] allAINodes = new GameObject[0];
    private float targetYRotation;

    // Where it stands, its agent, inside or outside by its type, and the AI nodes of that side.
    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>(true);
        isOutside = enemyType != null && enemyType.isOutsideEnemy;
        allAINodes = GameObject.FindGameObjectsWithTag(isOutside ? "OutsideAINode" : "AINode");
        serverPosition = transform.position;
    }
    public virtual void Update() { }
    public virtual void DoAIInterval() { }
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1) { }
    public virtual void KillEnemy(bool destroy = false) { isEnemyDead = true; if (destroy) Destroy(gameObject); }
    /// <summary>
    /// The kill happens on whichever client calls this, while the game acts only on the owner of
    /// the enemy.
    /// </summary>
    public void KillEnemyOnOwnerClient(bool overrideDestroy = false) => KillEnemy(overrideDestroy || (enemyType != null && enemyType.destroyOnDeath));
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0) { }
    public void SyncPositionToClients() { serverPosition = transform.position; }
    public void SwitchToBehaviourState(int stateIndex)
    {
        previousBehaviourStateIndex = currentBehaviourStateIndex;
        currentBehaviourStateIndex = stateIndex;
        currentBehaviourState = stateIndex >= 0 && stateIndex < enemyBehaviourStates.Length ? enemyBehaviourStates[stateIndex] : null;
    }
    private void UpdateEnemyRotationClientRpc(short rotationY) { targetYRotation = rotationY; }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }
    public SelectableLevel currentLevel;
    public DunGen.RuntimeDungeon dungeonGenerator;
    public bool dungeonCompletedGenerating, begunSpawningEnemies;
    public GameObject[] outsideAINodes = new GameObject[0],
        outsideAIDryNodes, outsideAIDryNodesUnordered, outsideAIWaterNodes, outsideAIWaterNodesUnordered;
    public float currentEnemyPower, currentEnemyPowerNoDeaths, currentOutsideEnemyPower, currentOutsideEnemyPowerNoDeaths;
    public Transform spawnedScrapContainer;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    void Awake() { Instance = this; }

    // The game's scrap placement is not rebuilt: nothing is placed here, and the value sync for the
    // scrap of this level goes out on the next frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnScrapInLevel() { StartCoroutine(SyncScrapLater()); }
    IEnumerator SyncScrapLater()
    {
        yield return null;
        SyncScrapValuesClientRpc(new NetworkObjectReference[0], new int[0]);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncScrapValuesClientRpc(NetworkObjectReference[] spawnedScrap, int[] allScrapValue)
    {
        for (int i = 0; i < spawnedScrap.Length && i < allScrapValue.Length; i++)
            if (spawnedScrap[i].TryGet(out var no) && no.GetComponent<GrabbableObject>() is GrabbableObject g && g != null) g.SetScrapValue(allScrapValue[i]);
    }

    // The game numbers the fire exits here; in this stand-in the host sets entranceId itself.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetExitIDs(Vector3 mainEntrancePosition) { }

    // The outside AI nodes, found by their tag when not set yet.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetOutsideAINodes()
    {
        if (outsideAINodes == null || outsideAINodes.Length == 0 || outsideAINodes[0] == null)
            outsideAINodes = GameObject.FindGameObjectsWithTag("OutsideAINode");
    }

    /// <summary>
    /// Only the flag is raised here: no spawn timing is set up and no enemy spawns, as the game's
    /// version would arrange.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginEnemySpawning() { begunSpawningEnemies = true; }

    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        // enemyType must be given and enemyNumber is ignored, while the game picks the enemy from
        // the current level's lists by enemyNumber when no type is passed.
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        var no = go.GetComponentInChildren<NetworkObject>(true);
        no.Spawn(true);
        var ai = go.GetComponent<EnemyAI>();
        if (ai != null) SpawnedEnemies.Add(ai);
        return new NetworkObjectReference(no);
    }

    // Every noise listener within range hears it.
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f, int timesPlayedInSameSpot = 0,
        bool noiseIsInsideClosedShip = false, int noiseID = 0)
    {
        // noiseIsInsideClosedShip has no effect here, while the game shortens the range of a noise
        // made inside the closed ship.
        foreach (var b in FindObjectsOfType<MonoBehaviour>())
            if (b is INoiseListener l && b.isActiveAndEnabled && Vector3.Distance(b.transform.position, noisePosition) <= noiseRange)
                l.DetectNoise(noisePosition, noiseLoudness, timesPlayedInSameSpot, noiseID);
    }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }
    public GameObject HUDContainer;
    public TextMeshProUGUI chatText;
    public Volume underwaterScreenFilter;
    public AudioSource breathingUnderwaterAudio;
    public AudioLowPassFilter audioListenerLowPass;
    // What was shown, for the host to see.
    public readonly List<(string header, string body, bool warning)> Tips = new List<(string, string, bool)>();
    public readonly List<string> StatusEffects = new List<string>();
    void Awake() { Instance = this; }
    void Update() { UnderwaterScreenFilters(); }

    // With the local player's head under water the underwater filter is on and the held-breath sound plays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UnderwaterScreenFilters()
    {
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        bool under = me != null && me.HeadUnderwater;
        if (underwaterScreenFilter != null) underwaterScreenFilter.weight = under ? 1f : 0f;
        if (breathingUnderwaterAudio != null) breathingUnderwaterAudio.volume = under ? 1f : 0f;
    }

    /// <summary>
    /// useSave and prefsKey are ignored, so every call adds a tip, while the game shows a saved tip
    /// only once.
    /// </summary>
    public void DisplayTip(string headerText, string bodyText, bool isWarning = false, bool useSave = false, string prefsKey = "LC_Tip1")
        => Tips.Add((headerText, bodyText, isWarning));
    public void DisplayStatusEffect(string statusEffect) => StatusEffects.Add(statusEffect);
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "", creatureName = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25, creatureFileID = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    public List<TerminalNode> enemyFiles = new List<TerminalNode>();
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public Item[] buyableItemsList = new Item[0];
    public TerminalNode currentNode;
    // The text on the terminal's screen.
    public string currentText = "";

    /// <summary>
    /// The game's terminal sets itself up in Awake and Start; here both bodies are empty.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        if (node != null) currentText = node.clearPreviousText ? node.displayText : currentText + node.displayText;
    }

    // Host side: a player types a word and presses enter. The keyword with that word opens its node;
    // returns the screen text, or null when no keyword matches.
    public string Type(string word)
    {
        var w = (word ?? "").Trim().ToLowerInvariant();
        var key = terminalNodes?.allKeywords?.FirstOrDefault(k => k != null && k.word == w);
        if (key == null || key.specialKeywordResult == null) return null;
        LoadNewNode(key.specialKeywordResult);
        return currentText;
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }
    public string currentSaveFileName = "LCSaveFile1";
    public PlayerControllerB localPlayerController;
    void Awake() { Instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class MenuManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance { get; private set; }
    public AudioSource ambienceAudio, tempAudio2;
    public AudioClip[] waterSplashSFXSmall = new AudioClip[0];
    void Awake() { Instance = this; }
}

public class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance { get; private set; }
    public PlayerInput playerInput;
    void Awake() { Instance = this; }
}

namespace DunGen
{
    public class DungeonFlow : ScriptableObject { }
    public class DungeonGenerator { public DungeonFlow DungeonFlow; }
    public class RuntimeDungeon : MonoBehaviour { public DungeonGenerator Generator = new DungeonGenerator(); }
}
