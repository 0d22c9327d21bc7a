// The host's part, played in one process: BepInEx loading the plug-in, the game's ship and a Tidewater moon
// made of plain objects, and the game's calls on landing. The example and the tests start the plug-in through it.
using System.Linq;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using LethalLib.Modules;
using ReservedItemSlotCore;
using ReservedItemSlotCore.Data;
using TMPro;
using Tidewater;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example;

public static class Host
{
    public const string Moon = "TidewaterBay";
    public static NetworkManager Network;
    public static PlayerControllerB Player;
    public static Terminal Terminal;
    public static InputAction Jump;
    public static Scene MoonScene;

    /// <summary>Like BepInEx's chainloader: ModMenu is listed, then the plug-in is added to a game object.</summary>
    public static void LoadPlugin()
    {
        Chainloader.PluginInfos["zenlebex.lethalcompany.modmenu"] = new BepInEx.PluginInfo();
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        manager.AddComponent<Plugin>();
    }

    /// <summary>Like the game: the ship scene with the managers, the terminal, the HUD and the local player.</summary>
    public static void BuildShip()
    {
        SceneManager.LoadScene("SampleSceneRelay", LoadSceneMode.Single, s =>
        {
            Network = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            foreach (var (name, scrap, value) in new[] { ("Jetpack", false, 0), ("Boombox", false, 0), ("Gold bar", true, 210), ("Brass bell", true, 80) })
                Network.AddNetworkPrefab(ItemPrefab(name, scrap, value));
            var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            gnm.currentSaveFileName = "LCSaveFile1";
            new GameObject("MenuManager").AddComponent<MenuManager>();
            var ship = new GameObject("HangarShip");
            var sor = ship.AddComponent<StartOfRound>();
            sor.randomMapSeed = 1000;
            sor.elevatorTransform = ship.transform;
            sor.shipLandingPosition = new GameObject("ShipLanding").transform;
            sor.shipLandingPosition.position = new Vector3(0f, 0f, -30f);
            ship.transform.position = sor.shipLandingPosition.position;
            var room = new GameObject("ShipInnerRoomBounds");
            room.transform.position = ship.transform.position;
            var roomBox = room.AddComponent<BoxCollider>();
            roomBox.isTrigger = true; roomBox.size = new Vector3(12f, 4f, 8f);
            sor.shipInnerRoomBounds = roomBox;
            MonitorWall(ship.transform, sor);
            var tod = ship.AddComponent<TimeOfDay>();
            tod.effects = Enumerable.Range(0, 6).Select(i => new WeatherEffect { name = ((LevelWeatherType)i).ToString() }).ToArray();
            tod.effects[4].effectObject = FloodObject();
            tod.waterSplashParticle = new GameObject("SplashParticle").AddComponent<ParticleSystem>();
            tod.waterSplashParticle.transform.SetParent(ship.transform, false);
            tod.waterSplashParticle.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Unlit")) { name = "Splash" };
            var hud = new GameObject("HUD").AddComponent<HUDManager>();
            hud.breathingUnderwaterAudio = hud.gameObject.AddComponent<AudioSource>();
            hud.HUDContainer = new GameObject("HUDContainer", typeof(RectTransform));
            hud.HUDContainer.transform.SetParent(hud.transform, false);
            hud.underwaterScreenFilter = new GameObject("UnderwaterScreenFilter").AddComponent<Volume>();
            hud.underwaterScreenFilter.transform.SetParent(hud.transform, false);
            hud.underwaterScreenFilter.sharedProfile = ScriptableObject.CreateInstance<VolumeProfile>();
            hud.underwaterScreenFilter.sharedProfile.Add<Fog>();
            var sounds = new GameObject("SoundManager").AddComponent<SoundManager>();
            sounds.waterSplashSFXSmall = Enumerable.Range(1, 3).Select(i => AudioClip.Create("WaterSplashSmall" + i, 22050, 1, 44100, false)).ToArray();
            var weather = new GameObject("TimeAndWeather");
            new GameObject("LocalFog").AddComponent<LocalVolumetricFog>().transform.SetParent(weather.transform, false);
            new GameObject("RoundManager").AddComponent<RoundManager>();
            var settings = new GameObject("IngamePlayerSettings").AddComponent<IngamePlayerSettings>();
            settings.playerInput = settings.gameObject.AddComponent<PlayerInput>();
            settings.playerInput.actions = ScriptableObject.CreateInstance<InputActionAsset>();
            settings.playerInput.actions.actions.Add(Jump = new InputAction("Jump"));
            Terminal = new GameObject("Terminal").AddComponent<Terminal>();
            Terminal.terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();
            Player = LocalPlayer();
            sor.localPlayerController = Player;
            sor.allPlayerScripts = new[] { Player };
            sor.ClientPlayerList[0] = 0;
            sor.activeCamera = Player.gameplayCamera;
            gnm.localPlayerController = Player;
        });
    }

    /// <summary>A host session, as the game opens a lobby.</summary>
    public static void HostSession()
    {
        Network.StartHost();
        Frames.Step();
    }

    /// <summary>Like the game landing on the moon: the moon scene, the dungeon, then the scrap and enemy spawns.</summary>
    public static void Land(float globalTime = 100f)
    {
        var sor = StartOfRound.Instance;
        sor.currentLevel = ScriptableObject.CreateInstance<SelectableLevel>();
        sor.currentLevel.PlanetName = "Tidewater"; sor.currentLevel.sceneName = Moon;
        MoonScene = SceneManager.LoadScene(Moon, LoadSceneMode.Additive, BuildMoon);
        var rm = RoundManager.Instance;
        rm.currentLevel = sor.currentLevel;
        rm.dungeonCompletedGenerating = true;
        rm.SetExitIDs(new Vector3(0f, -3f, -20f));
        rm.GetOutsideAINodes();
        if (Network.IsServer)
        {
            rm.SpawnScrapInLevel();
            rm.BeginEnemySpawning();
        }
        sor.inShipPhase = false;
        sor.shipHasLanded = true;
        TimeOfDay.Instance.globalTime = globalTime;
        TimeOfDay.Instance.currentDayTimeStarted = true;
        Frames.Step();
    }

    /// <summary>Taking off: the moon is unloaded and the ship goes back to orbit.</summary>
    public static void TakeOff()
    {
        var sor = StartOfRound.Instance;
        sor.shipHasLanded = false; sor.inShipPhase = true;
        TimeOfDay.Instance.currentDayTimeStarted = false;
        SceneManager.UnloadSceneAsync(MoonScene);
        Frames.Step();
    }

    /// <summary>
    /// The bay: high shore and the ship at the back, mudflats in front, the sea beyond them at +z, a beach down
    /// to the flats in the east, and a deep channel from the culvert fire exit out to the sea. Ground only (no art).
    /// </summary>
    static void BuildMoon(Scene moon)
    {
        Ground("ShoreWest", -200f, -64f, -60f, 20f, -3f);
        Ground("ShoreEast", -56f, 65f, -60f, 20f, -3f);
        Ground("ChannelHead", -64f, -56f, -60f, 14f, -3f);
        Ground("FlatsWest", -200f, -64f, 20f, 74f, -9f);
        Ground("FlatsEast", -56f, 65f, 20f, 74f, -9f);
        Ground("Channel", -64f, -56f, 14f, 74f, -10.5f);
        Ground("SeaFloor", -200f, 65f, 74f, 90f, -11f);
        // A beach stepping down from the east shore to the flats, half a metre a metre.
        for (int i = 1; i <= 11; i++) Ground("Beach" + i, 45f, 65f, 20f, 20f + i, -3f - 0.5f * i);
        Entrance("MainEntrance", 0, true, new Vector3(0f, -3f, -20f));
        Entrance("MainEntranceInside", 0, false, new Vector3(0f, -203f, -20f));
        Entrance("CulvertExit", 2, true, new Vector3(-60f, -8f, 14f));
        Entrance("CulvertExitInside", 2, false, new Vector3(-60f, -225f, 30f));
        var dungeon = new GameObject("Dungeon").AddComponent<DunGen.RuntimeDungeon>();
        dungeon.Generator.DungeonFlow = ScriptableObject.CreateInstance<DunGen.DungeonFlow>();
        dungeon.Generator.DungeonFlow.name = "PumpingWorksFlow";
        RoundManager.Instance.dungeonGenerator = dungeon;
        // The culvert silt trap near the inside fire exit: its pond's gravel.
        var trap = new GameObject("PW_K_SiltTrap");
        trap.transform.SetParent(dungeon.transform, false);
        trap.transform.position = new Vector3(-60f, -225f, 40f);
        var gravel = new GameObject("Gravel") { tag = "Gravel" };
        gravel.transform.SetParent(trap.transform, false);
        gravel.AddComponent<BoxCollider>().size = new Vector3(4f, 0.5f, 4f);
        foreach (var at in new[] { new Vector3(-180f, -3f, -40f), new Vector3(50f, -3f, -40f), new Vector3(0f, -3f, 0f),
                     new Vector3(-180f, -9f, 70f), new Vector3(50f, -9f, 70f), new Vector3(-100f, -9f, 40f), new Vector3(-30f, -9f, 50f) })
            new GameObject("OutsideAINode") { tag = "OutsideAINode" }.transform.position = at;
        var sun = new GameObject("Sun").AddComponent<Light>();
        sun.type = LightType.Directional;
        sun.gameObject.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>().intensity = 12f;
        var kit = new GameObject("TidewaterKit");
        var rock = new GameObject("Rock");
        rock.transform.SetParent(kit.transform, false);
        rock.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        rock.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("HDRP/Lit")) { name = "Kit_rock" };
        var weed = new GameObject("Weed");
        weed.transform.SetParent(kit.transform, false);
        var cutout = new Material(Shader.Find("HDRP/Lit")) { name = "Kit_weed" };
        cutout.EnableKeyword("_ALPHATEST_ON");
        weed.AddComponent<MeshRenderer>().sharedMaterial = cutout;
        var glass = new Material(Shader.Find("HDRP/Lit")) { name = "Kit_glass_lit" };
        glass.SetColor("_EmissiveColor", new Color(1f, 0.8f, 0.5f));
        foreach (var (name, at) in new[] { ("KitLamp_lamp_dock_01", new Vector3(-20f, -3f, 18f)), ("KitLamp_lamp_post_01", new Vector3(10f, -3f, -10f)) })
        {
            var lamp = new GameObject(name);
            lamp.transform.SetParent(kit.transform, false);
            lamp.transform.position = at;
            lamp.AddComponent<Light>().intensity = 400f;
            lamp.AddComponent<MeshRenderer>().sharedMaterial = glass;
        }
    }

    static void Ground(string name, float x0, float x1, float z0, float z1, float top)
    {
        var go = new GameObject(name) { layer = LayerMask.NameToLayer("Terrain") };
        go.transform.position = new Vector3((x0 + x1) / 2f, top - 1f, (z0 + z1) / 2f);
        go.AddComponent<BoxCollider>().size = new Vector3(x1 - x0, 2f, z1 - z0);
    }

    static void Entrance(string name, int id, bool outside, Vector3 at)
    {
        var e = new GameObject(name).AddComponent<EntranceTeleport>();
        e.entranceId = id; e.isEntranceToBuilding = outside;
        e.transform.position = at;
    }

    /// <summary>The game's flood weather object, which the plug-in copies for its sea.</summary>
    static GameObject FloodObject()
    {
        var flood = new GameObject("FloodWeather");
        flood.AddComponent<FloodWeather>();
        var audio = new GameObject("FloodAudio");
        audio.transform.SetParent(flood.transform, false);
        audio.AddComponent<AudioSource>();
        var trigger = new GameObject("WaterTrigger");
        trigger.transform.SetParent(flood.transform, false);
        trigger.AddComponent<QuicksandTrigger>();
        trigger.AddComponent<BoxCollider>().isTrigger = true;
        flood.SetActive(false);
        return flood;
    }

    /// <summary>The ship's monitor wall: its mesh, the deadline and quota texts and a BG panel.</summary>
    static void MonitorWall(Transform ship, StartOfRound sor)
    {
        var wall = new GameObject("MonitorWall");
        wall.transform.SetParent(ship, false);
        wall.transform.localPosition = new Vector3(-2f, 1.5f, 2f);
        wall.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new Vector3[1383] };
        var canvas = new GameObject("Canvas");
        canvas.transform.SetParent(wall.transform, false);
        sor.deadlineMonitorText = Text(canvas.transform, "DeadlineText", new Vector3(-0.3f, 0.45f, -0.386f));
        sor.profitQuotaMonitorText = Text(canvas.transform, "QuotaText", new Vector3(-0.3f, -0.5f, -0.386f));
        var bg = new GameObject("BG");
        bg.transform.SetParent(canvas.transform, false);
        bg.transform.localPosition = new Vector3(-0.28f, 0.45f, -0.386f);
        bg.AddComponent<Image>();
    }

    static TextMeshProUGUI Text(Transform parent, string name, Vector3 at)
    {
        var t = new GameObject(name).AddComponent<TextMeshProUGUI>();
        t.transform.SetParent(parent, false);
        t.transform.localPosition = at;
        t.fontSize = 20f;
        return t;
    }

    static PlayerControllerB LocalPlayer()
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("Player") };
        go.transform.position = new Vector3(0f, 0f, -30f);
        var p = go.AddComponent<PlayerControllerB>();
        p.thisController = go.AddComponent<CharacterController>();
        p.thisPlayerBody = go.transform;
        var head = new GameObject("PlayerEye");
        head.transform.SetParent(go.transform, false);
        head.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        p.gameplayCamera = head.AddComponent<Camera>();
        p.playerGlobalHead = head.transform;
        p.isInHangarShipRoom = true;
        // ReservedItemSlotCore's data for the player, with the back bone it holsters items on.
        var back = new GameObject("spine.003");
        back.transform.SetParent(go.transform, false);
        back.transform.localPosition = new Vector3(0f, 1.3f, -0.1f);
        new ReservedPlayerData(p).boneMap.bones[PlayerBone.Back] = back.transform;
        return p;
    }

    /// <summary>Another player joins the host session: the game's player object for them, in the next player slot (their own again on a rejoin).</summary>
    public static PlayerControllerB Join(ulong clientId)
    {
        var sor = StartOfRound.Instance;
        var p = sor.allPlayerScripts.FirstOrDefault(x => x.actualClientId == clientId);
        if (p == null)
        {
            p = LocalPlayer();
            p.name = "Player" + clientId;
            OnShip(p.gameObject);
            p.playerClientId = (ulong)sor.allPlayerScripts.Length;
            p.actualClientId = clientId;
            sor.ClientPlayerList[clientId] = sor.allPlayerScripts.Length;
            sor.allPlayerScripts = sor.allPlayerScripts.Append(p).ToArray();
        }
        Network.AddRemoteClient(clientId);
        return p;
    }

    /// <summary>
    /// Like a player buying a shop item and picking it up: the item spawned, owned by the player and
    /// put by ReservedItemSlotCore into its reserved slot.
    /// </summary>
    public static GrabbableObject Wear(PlayerControllerB p, string itemName)
    {
        var item = Items.shopItems.First(s => s.item.itemName == itemName).item;
        var g = Object.Instantiate(item.spawnPrefab).GetComponent<GrabbableObject>();
        OnShip(g.gameObject);
        g.NetworkObject.Spawn();
        g.NetworkObject.ChangeOwnership(p.actualClientId);
        g.isHeld = g.isPocketed = true;
        g.playerHeldBy = p;
        var slot = SessionManager.unlockedReservedItemSlots.First(s => s.reservedItemData.ContainsKey(itemName));
        ReservedPlayerData.allPlayerData[p].SetReservedItem(slot, g);
        return g;
    }

    /// <summary>
    /// A player moved to a spot, marked as the game's triggers mark them: in the ship room inside its
    /// bounds, in the water (isUnderwater, underwaterCollider) inside a water trigger.
    /// </summary>
    public static void Move(PlayerControllerB p, Vector3 at)
    {
        p.transform.position = at;
        p.isInHangarShipRoom = StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(at);
        var water = Object.FindObjectsOfType<QuicksandTrigger>().Select(q => q.GetComponent<Collider>())
            .FirstOrDefault(c => c != null && c.GetComponent<QuicksandTrigger>().isWater && c.bounds.Contains(at));
        p.isUnderwater = water != null;
        p.underwaterCollider = water;
    }

    /// <summary>Players and the items they carry belong to the ship's scene, not the moon's.</summary>
    static void OnShip(GameObject go) => SceneManager.MoveGameObjectToScene(go, SceneManager.GetSceneByName("SampleSceneRelay"));

    static GameObject _prefabs;

    /// <summary>An item prefab, kept asleep under an inactive holder as the game's assets are.</summary>
    static GameObject ItemPrefab(string name, bool scrap, int value)
    {
        if (_prefabs == null) { _prefabs = new GameObject("Prefabs"); _prefabs.SetActive(false); Object.DontDestroyOnLoad(_prefabs); }
        var go = new GameObject(name.Replace(" ", ""));
        go.transform.SetParent(_prefabs.transform, false);
        go.AddComponent<NetworkObject>();
        var item = ScriptableObject.CreateInstance<Item>();
        item.itemName = name; item.isScrap = scrap; item.minValue = value / 2; item.maxValue = value; item.spawnPrefab = go;
        go.AddComponent<GrabbableObject>().itemProperties = item;
        return go;
    }
}
