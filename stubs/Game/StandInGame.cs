// Stand-in for the climbing game itself (its scenes and the player's input): builds the main menu page
// in the "Title"/"MainMenu" scenes (and goes online to Photon there) and a plain level in every "Level_N"
// scene, and offers the moves the host's commands make (climb, light a campfire, summit, die, play dead,
// spawn an item, describe).
// Every value in the level comes from these moves; nothing is scripted.
using System;
using System.Collections.Generic;
using System.Globalization;
using Peak.Network;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using Zorro.Core;

public static class StandInGame
{
    /// <summary>Names of the items in this game's item database (the vanilla item list).</summary>
    public static readonly string[] ItemNames =
    {
        "Rope", "Piton", "Lantern", "Canteen", "Trail Mix", "Energy Bar",
        "Bandage", "Compass", "Flare", "Chalk Bag", "Ice Axe", "Blanket",
    };

    /// <summary>Height gained per biome along the route.</summary>
    public const float BiomeHeight = 250f;
    /// <summary>Distance (z) covered per biome along the route.</summary>
    public const float BiomeDepth = 100f;

    /// <summary>Seconds (engine clock) a level takes to load behind the loading screen.</summary>
    public const float LevelLoadSeconds = 1f;

    /// <summary>The item a lit campfire hands out.</summary>
    private const string CampfireItem = "Trail Mix";
    /// <summary>The play-dead emote's animation name.</summary>
    private const string PlayDeadEmote = "A_Scout_Emote_PlayDead";

    private static int _lastViewId = 1000;

    // The current level's parts (null outside a level).
    private static Spawner _itemSpawner;
    private static readonly List<Campfire> _campfires = new List<Campfire>();

    /// <summary>Subscribes to the engine's scene building so the game's scenes get their content.</summary>
    public static void Install()
    {
        StandInPlayerLoop.SceneBuilding -= OnSceneBuilding;
        StandInPlayerLoop.SceneBuilding += OnSceneBuilding;
    }

    /// <summary>
    /// Biome titles of a level in climbing order: SHORE, TROPICS (even levels) or ROOTS (odd), ALPINE
    /// (when level/2 is even) or MESA, CALDERA, THE KILN, PEAK.
    /// </summary>
    public static string[] LevelBiomes(int levelIndex)
    {
        if (levelIndex < 0) throw new ArgumentOutOfRangeException(nameof(levelIndex));
        return new[]
        {
            "SHORE",
            levelIndex % 2 == 0 ? "TROPICS" : "ROOTS",
            (levelIndex / 2) % 2 == 0 ? "ALPINE" : "MESA",
            "CALDERA",
            "THE KILN",
            "PEAK",
        };
    }

    internal static int NextViewId()
    {
        return ++_lastViewId;
    }

    // ───────────── scenes ─────────────

    private static void OnSceneBuilding(Scene scene)
    {
        EnsurePersistentObjects();
        string name = scene.name ?? "";
        if (name == "Title" || name == "MainMenu")
        {
            BuildMainMenu();
            // The main menu goes online (Photon's master server) unless the client is connected or offline.
            if (!PhotonNetwork.IsConnected) NetworkingUtilities.ConnectToNetwork(null, false);
        }
        else if (name.StartsWith("Level_", StringComparison.Ordinal))
        {
            int index;
            if (!int.TryParse(name.Substring("Level_".Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out index) || index < 0)
                index = 0;
            BuildLevel(name, index);
        }
    }

    /// <summary>The game's objects that live across scenes: the Photon callback target and the sound player.</summary>
    private static void EnsurePersistentObjects()
    {
        if (SFX_Player.instance != null && UnityEngine.Object.FindAnyObjectByType<NetworkConnector>() != null) return;
        GameObject systems = new GameObject("GameSystems");
        UnityEngine.Object.DontDestroyOnLoad(systems);
        systems.AddComponent<NetworkConnector>();
        SFX_Player sfx = systems.AddComponent<SFX_Player>();
        AudioMixerGroup group = new AudioMixerGroup();
        group.name = "SFX";
        sfx.defaultMixerGroup = group;
    }

    private static void BuildMainMenu()
    {
        GameObject canvasGo = new GameObject("MainMenuCanvas", typeof(RectTransform));
        canvasGo.AddComponent<Canvas>();

        GameObject page = new GameObject("MainMenuMainPage", typeof(RectTransform));
        page.transform.SetParent(canvasGo.transform, false);
        page.AddComponent<MainMenuMainPage>();

        GameObject passGo = new GameObject("BoardingPass", typeof(RectTransform));
        passGo.transform.SetParent(canvasGo.transform, false);
        BoardingPass pass = passGo.AddComponent<BoardingPass>();
        GameObject descGo = new GameObject("AscentDesc", typeof(RectTransform));
        descGo.transform.SetParent(passGo.transform, false);
        pass.ascentDesc = descGo.AddComponent<TextMeshProUGUI>();
        pass.ascentDesc.text = "";
    }

    private static void BuildLevel(string sceneName, int levelIndex)
    {
        _campfires.Clear();
        _itemSpawner = null;

        // The loading screen covers the level until it has started and its load time has passed; a level
        // loaded inside an online room also waits while the connection is down.
        bool online = false;
        try { online = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode; } catch { }
        float readyAt = Time.realtimeSinceStartup + LevelLoadSeconds;
        GameHandler.AddStatus(new SceneSwitchingStatus(sceneName));
        LoadingScreenHandler.Show(sceneName, delegate
        {
            if (SceneManager.GetActiveScene().name != sceneName) return true;   // the level went away
            MountainProgressHandler h = Singleton<MountainProgressHandler>.Instance;
            if (h == null || !h.IsInitialized || Character.localCharacter == null) return false;
            if (Time.realtimeSinceStartup < readyAt) return false;
            if (online && !PhotonNetwork.IsConnected) return false;
            GameHandler.ClearStatus<SceneSwitchingStatus>();
            return true;
        });

        string[] biomes = LevelBiomes(levelIndex);

        GameObject map = new GameObject("Map");
        map.AddComponent<MapHandler>();

        // Route: one marker per biome start; the last one is the summit.
        GameObject progress = new GameObject("MountainProgress");
        MountainProgressHandler handler = progress.AddComponent<MountainProgressHandler>();
        for (int i = 0; i < biomes.Length; i++)
        {
            GameObject marker = new GameObject(biomes[i]);
            marker.transform.SetParent(progress.transform, false);
            marker.transform.position = RoutePoint(i);
            handler.routeMarkers.Add(marker.transform);
        }

        // A campfire at the end of every biome but the last.
        for (int i = 0; i + 1 < biomes.Length; i++)
        {
            GameObject fireGo = new GameObject("Campfire_" + i);
            fireGo.transform.position = RoutePoint(i + 1);
            Campfire fire = fireGo.AddComponent<Campfire>();
            fire.campfireIndex = i;
            fire.advanceToSegment = (Segment)(i + 1);
            SingleItemSpawner single = fireGo.AddComponent<SingleItemSpawner>();
            single.itemName = CampfireItem;
            fire.itemSpawner = single;
            _campfires.Add(fire);
        }

        GameObject dbGo = new GameObject("ItemDatabase");
        ItemDatabase db = dbGo.AddComponent<ItemDatabase>();
        for (int i = 0; i < ItemNames.Length; i++) db.Register(ItemNames[i]);

        GameObject spawnerGo = new GameObject("ItemSpawner");
        _itemSpawner = spawnerGo.AddComponent<Spawner>();

        GameObject ghostGo = new GameObject("GhostBallSpawner");
        ghostGo.transform.position = RoutePoint(3);
        ghostGo.AddComponent<GhostBallSpawner>();

        // Wind blows through the third biome.
        Vector3 windCentre = (RoutePoint(2) + RoutePoint(3)) * 0.5f;
        GameObject windGo = new GameObject("WindZone");
        windGo.transform.position = windCentre;
        WindChillZone wind = windGo.AddComponent<WindChillZone>();
        wind.windZoneBounds = new Bounds(windCentre, new Vector3(300f, BiomeHeight, BiomeDepth));
        GameObject stormGo = new GameObject("StormVisual");
        stormGo.transform.SetParent(windGo.transform, false);
        StormVisual storm = stormGo.AddComponent<StormVisual>();
        storm.Bind(wind);
        storm.part = new[] { AddParticles(stormGo, "Snow"), AddParticles(stormGo, "Gusts") };
        GameObject quad = new GameObject("StormQuad");
        quad.transform.SetParent(stormGo.transform, false);
        storm.quadRend = quad.AddComponent<MeshRenderer>();
        storm.quadRend.enabled = false;

        // Spray at the first campfire, culled by distance.
        GameObject sprayGo = new GameObject("Spray");
        sprayGo.transform.position = RoutePoint(1);
        ParticleCuller culler = sprayGo.AddComponent<ParticleCuller>();
        culler.systems = new[] { AddParticles(sprayGo, "Mist"), AddParticles(sprayGo, "Drops") };

        GameObject ambience = new GameObject("Ambience");
        ambience.AddComponent<AmbienceManager>();
        ambience.AddComponent<DayNightManager>();

        GameObject camGo = new GameObject("MainCamera");
        camGo.AddComponent<Camera>();
        camGo.AddComponent<MainCamera>();

        new GameObject("PauseMenuHandler").AddComponent<PauseMenuHandler>();

        BuildLocalCharacter(RoutePoint(0));
        Debug.Log("[Game] level " + sceneName + " built: " + string.Join(" > ", biomes));
    }

    private static ParticleSystem AddParticles(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go.AddComponent<ParticleSystem>();
    }

    private static void BuildLocalCharacter(Vector3 position)
    {
        string who = StandInSteam.SignedIn && StandInSteam.PersonaName.Length > 0 ? StandInSteam.PersonaName : "Player";
        GameObject go = new GameObject("Character [" + who + "]");
        go.transform.position = position;
        Character ch = go.AddComponent<Character>();
        ch.isLocal = true;
        ch.refs.view = go.AddComponent<PhotonView>();
        ch.refs.view.ViewID = NextViewId();
        ch.refs.stats = go.AddComponent<CharacterStats>();
        ch.refs.stats.Bind(ch);
        ch.refs.animations = go.AddComponent<CharacterAnimations>();
        ch.refs.animations.Bind(ch);
        Character.localCharacter = ch;
    }

    /// <summary>Start of biome i along the route (i = biome count - 1 is the summit).</summary>
    private static Vector3 RoutePoint(int i)
    {
        return new Vector3(0f, BiomeHeight * i, BiomeDepth * i);
    }

    // ───────────── the player's moves ─────────────

    /// <summary>Climbs by metres (negative climbs down), between the foot of the route and the summit.</summary>
    public static string Climb(float metres)
    {
        Character ch;
        string why = CheckCanMove(out ch);
        if (why != null) return why;
        float top = PeakHeight();
        float y = Mathf.Clamp(ch.Center.y + metres, 0f, top);
        MoveTo(ch, y);
        ch.data.isClimbingAnything = y < top;
        return "climbed to height " + F(y);
    }

    /// <summary>
    /// Lights the lowest unlit campfire at or below the character; when every unlit campfire is higher,
    /// climbs up to the lowest of them first.
    /// </summary>
    public static string LightCampfire()
    {
        Character ch;
        string why = CheckCanMove(out ch);
        if (why != null) return why;
        Campfire next = null;
        for (int i = 0; i < _campfires.Count; i++)
        {
            Campfire c = _campfires[i];
            if (c != null && !c.lit) { next = c; break; }
        }
        if (next == null) return "no unlit campfire left";
        float fireY = next.transform.position.y;
        if (fireY > ch.Center.y) MoveTo(ch, fireY);
        ch.data.isClimbingAnything = false;
        next.Light_Rpc(true);
        return "lit campfire " + next.campfireIndex + " at height " + F(fireY) + ", segment " + (int)MapHandler.CurrentSegmentNumber;
    }

    /// <summary>Climbs to the summit and runs the win check.</summary>
    public static string Summit()
    {
        Character ch;
        string why = CheckCanMove(out ch);
        if (why != null) return why;
        MoveTo(ch, PeakHeight());
        ch.data.isClimbingAnything = false;
        ch.RunWinCheck();
        return ch.refs.stats.won ? "reached the summit: won" : "reached the summit: win not granted";
    }

    public static string Die()
    {
        Character ch = Character.localCharacter;
        if (ch == null) return "no character (not in a level)";
        if (LoadingScreenHandler.loading) return "the level is still loading";
        if (ch.data.dead) return "already dead";
        ch.data.dead = true;
        ch.data.isClimbingAnything = false;
        Debug.Log("[Game] " + ch.name + " died at height " + F(ch.Center.y));
        return "died at height " + F(ch.Center.y);
    }

    /// <summary>Plays the play-dead emote.</summary>
    public static string PlayDead()
    {
        Character ch = Character.localCharacter;
        if (ch == null) return "no character (not in a level)";
        if (LoadingScreenHandler.loading) return "the level is still loading";
        ch.refs.animations.playingEmote = "";   // any earlier emote has ended
        if (ch.photonView != null) ch.photonView.RPC("RPCA_PlayRemove", RpcTarget.All, PlayDeadEmote);
        else ch.refs.animations.RPCA_PlayRemove(PlayDeadEmote);
        return ch.refs.animations.playingEmote == PlayDeadEmote ? "playing dead" : "play-dead emote did not play";
    }

    /// <summary>Spawns an item beside the character through the level's item spawner (any name).</summary>
    public static string SpawnItem(string itemName)
    {
        Character ch = Character.localCharacter;
        if (ch == null || _itemSpawner == null) return "no level";
        if (LoadingScreenHandler.loading) return "the level is still loading";
        if (string.IsNullOrWhiteSpace(itemName)) return "no item name";
        _itemSpawner.transform.position = ch.Center + ch.transform.forward;
        _itemSpawner.items.Clear();
        _itemSpawner.items.Add(itemName.Trim());
        List<PhotonView> spawned = _itemSpawner.TrySpawnItems();
        if (spawned.Count == 0) return "nothing spawned (only the room's master client spawns items)";
        PhotonView view = spawned[0];
        return "spawned " + view.gameObject.name + " (view " + view.ViewID + ")";
    }

    /// <summary>One line: scene, loading, height, progress point reached, segment, dead, won.</summary>
    public static string Describe()
    {
        string scene = SceneManager.GetActiveScene().name;
        Character ch = Character.localCharacter;
        MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
        if (ch == null || handler == null)
            return "scene=" + scene + " loading=" + LoadingScreenHandler.loading + " (no level)";
        int reached = handler.maxProgressPointReached;
        string title = handler.progressPoints != null && reached >= 0 && reached < handler.progressPoints.Length
            ? handler.progressPoints[reached].title : "?";
        return "scene=" + scene
            + " loading=" + LoadingScreenHandler.loading
            + " height=" + F(ch.Center.y)
            + " progress=" + reached + " (" + title + ")"
            + " segment=" + (int)MapHandler.CurrentSegmentNumber
            + " dead=" + ch.data.dead
            + " won=" + (ch.refs.stats != null && ch.refs.stats.won);
    }

    // ───────────── helpers ─────────────

    private static string CheckCanMove(out Character ch)
    {
        ch = Character.localCharacter;
        if (ch == null || Singleton<MountainProgressHandler>.Instance == null) return "no character (not in a level)";
        if (LoadingScreenHandler.loading) return "the level is still loading";
        if (ch.data.dead) return "the character is dead";
        return null;
    }

    private static float PeakHeight()
    {
        MountainProgressHandler handler = Singleton<MountainProgressHandler>.Instance;
        Transform peak = handler != null ? handler.PeakMarker() : null;
        if (peak == null && handler != null && handler.routeMarkers.Count > 0) peak = handler.routeMarkers[handler.routeMarkers.Count - 1];
        return peak != null ? peak.position.y : 0f;
    }

    /// <summary>Puts the character on the route at height y (z follows the route).</summary>
    private static void MoveTo(Character ch, float y)
    {
        Vector3 p = ch.transform.position;
        ch.transform.position = new Vector3(p.x, y, y / BiomeHeight * BiomeDepth);
    }

    private static string F(float v)
    {
        return v.ToString("0.0", CultureInfo.InvariantCulture);
    }
}
