// Stand-in for the game's content: its vanilla "Airport" scene (built in code when the scene
// loads), the rope item assets it registers with Resources, and the shared materials and meshes.
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class AirportScene
{
    public const string SceneName = "Airport";
    public const int TerrainLayer = 11;

    private struct Piece
    {
        public string path, mesh, material;
        public Vector3 position, euler, scale;
        // 'B' box collider, 'M' convex mesh collider, ' ' none.
        public char collider;
    }

    private static Piece P(string path, float x = 0f, float y = 0f, float z = 0f, string mesh = null,
        string material = null, char collider = ' ', Vector3? scale = null, float yaw = 0f)
    {
        return new Piece
        {
            path = path, mesh = mesh, material = material, collider = collider,
            position = new Vector3(x, y, z), euler = new Vector3(0f, yaw, 0f), scale = scale ?? Vector3.one
        };
    }

    private static Vector3 S(float x, float y, float z)
    {
        return new Vector3(x, y, z);
    }

    // The map, parents before children; positions are local. "Bolt" has a mesh but no renderer.
    private static readonly Piece[] Map =
    {
        P("Map"),
        P("Map/BL_Airport"),
        P("Map/BL_Airport/Seats", 10f, 0f, 4f),
        P("Map/BL_Airport/Seats/Seat (1)", 0f, 0.5f, 0f, "Cube", "Tiles_Floor"),
        P("Map/BL_Airport/Seats/Seat (2)", 1.2f, 0.5f, 0f, "Cube", "Tiles_Floor"),
        P("Map/BL_Airport/Fences"),
        P("Map/BL_Airport/Fences/Check In desk", 0f, 0f, 12f),
        P("Map/BL_Airport/Fences/Check In desk/AirportGateKiosk", 0f, 0.75f, 0f, "Cube", "Tiles_Floor", 'B', S(1f, 1.5f, 0.6f)),
        P("Map/Cube", 0f, -0.5f, 0f, "Cube", "Tiles_Floor", 'B', S(60f, 1f, 60f)),
        P("Map/Mirror (1)", -12f, 1.5f, 0f, "Cube", "Glass_Clear", ' ', S(3f, 3f, 0.1f), 90f),
        P("Map/Mirror (1)/Mirror Cam", 0f, 0f, -5f),
        P("Map/Photobooth", -20f, 0f, -10f, yaw: 90f),
        P("Map/Photobooth/Frame.003 (1)", 1f, 1.25f, 1f, "Cube", "Tiles_Floor", ' ', S(0.1f, 2.5f, 0.1f)),
        P("Map/Photobooth/Frame.003 (2)", -1f, 1.25f, 1f, "Cube", "Tiles_Floor", ' ', S(0.1f, 2.5f, 0.1f)),
        P("Map/Photobooth/Frame.003 (3)", 1f, 1.25f, -1f, "Cube", "Tiles_Floor", ' ', S(0.1f, 2.5f, 0.1f)),
        P("Map/Photobooth/Frame.003 (4)", -1f, 1.25f, -1f, "Cube", "Tiles_Floor", ' ', S(0.1f, 2.5f, 0.1f)),
        P("Map/Photobooth/PhotoBooth 1"),
        P("Map/Photobooth/PhotoBooth 1/Screen", 0f, 1.5f, -0.9f, "Cube", "Glass_Clear", 'B', S(1f, 0.6f, 0.05f)),
        P("Map/Photobooth/Door", -1f, 1.1f, 0f, "Cube", "Tiles_Floor", 'B', S(0.05f, 2.2f, 1.8f)),
        P("Map/Photobooth/Kiosk", 0f, 0f, 1.2f),
        P("Map/Photobooth/Kiosk/InsidePlane", 0f, 1f, 0f),
        P("Map/Photobooth/Kiosk/Display Camera", 0f, 1.5f, 0f),
        P("Map/InviteKiosk", -4f, 0.75f, 12f, "Cube", "Tiles_Floor", 'B', S(0.8f, 1.5f, 0.6f)),
        P("Hoop", 8f, 3f, -8f, "Cube", "Sign_Red", 'M', S(1.2f, 0.1f, 1.2f)),
        P("Hoop/Net", 0f, -5f, 0f, null, null, 'B', S(0.8f, 8f, 0.8f)),
        P("Basketball", 7f, 0.25f, -6f, "Sphere", "Sign_Red", 'B', S(0.5f, 0.5f, 0.5f)),
        P("Map/Signboard", 0f, 3f, 14f, "Cube", "Sign_Red", ' ', S(2f, 1f, 0.1f)),
        P("Map/Fan", -6f, 4f, 6f, "Cube", "Tiles_Floor", ' ', S(1f, 0.1f, 1f)),
        P("Map/Sign Post", 4f, 1f, 8f, "Cube", "Tiles_Floor"),
        P("Map/Sign Post/Plate", 0f, 0.8f, 0f, "Cube", "Glass_Clear", ' ', S(1.5f, 0.5f, 0.1f)),
        P("Map/Sign Post/Bolt", 0f, 0.8f, 0.1f, "Cube", null, ' ', S(0.1f, 0.1f, 0.1f)),
    };

    private static readonly Dictionary<string, GameObject> Built = new Dictionary<string, GameObject>();
    private static Material _floor, _glass, _red;
    private static Texture2D _checker;
    private static Mesh _cube, _sphere;

    static AirportScene()
    {
        EngineHost.Resetting += () =>
        {
            _floor = _glass = _red = null;
            _checker = null;
            _cube = _sphere = null;
        };
    }

    // SceneManager.SceneBuilder: every scene gets the game's assets; only "Airport" has content.
    public static void Build(string sceneName)
    {
        // The game's project settings name its layers.
        LayerMask.SetLayerName(TerrainLayer, "Terrain");
        EnsureShared();
        EnsureAssets();
        if (sceneName != SceneName)
            return;

        Built.Clear();
        foreach (Piece piece in Map)
            Built[piece.path] = Make(piece);

        Find("Map/Cube").layer = TerrainLayer;
        Find("Map/BL_Airport/Fences/Check In desk/AirportGateKiosk").AddComponent<AirportCheckInKiosk>();
        Find("Map/Mirror (1)/Mirror Cam").AddComponent<Camera>();
        Find("Map/InviteKiosk").AddComponent<AirportInviteFriendsKiosk>();

        AirportPhotoboothKiosk booth = Find("Map/Photobooth/Kiosk").AddComponent<AirportPhotoboothKiosk>();
        booth.insidePlaneTf = Find("Map/Photobooth/Kiosk/InsidePlane").transform;
        booth.screen = Find("Map/Photobooth/PhotoBooth 1/Screen");
        booth.displayCamera = Find("Map/Photobooth/Kiosk/Display Camera").AddComponent<Camera>();
        booth.displayCamera.enabled = false;

        GameObject ball = Find("Basketball");
        ball.AddComponent<Rigidbody>();
        ball.AddComponent<Item>().itemName = "Basketball";

        BuildAnimations(Find("Map/Signboard"), Find("Map/Fan"));
        BuildGui();
        new GameObject("PlayerSpawner").AddComponent<PlayerSpawner>().framesLeft = GameHost.PlayerSpawnDelayFrames;
    }

    private static GameObject Find(string path)
    {
        return Built[path];
    }

    private static GameObject Make(Piece p)
    {
        int slash = p.path.LastIndexOf('/');
        GameObject go = new GameObject(slash < 0 ? p.path : p.path.Substring(slash + 1));
        if (slash >= 0)
            go.transform.SetParent(Find(p.path.Substring(0, slash)).transform, false);
        go.transform.localPosition = p.position;
        go.transform.localEulerAngles = p.euler;
        go.transform.localScale = p.scale;
        if (p.mesh != null)
            AddMesh(go, p.mesh == "Sphere" ? _sphere : _cube, MaterialNamed(p.material));
        if (p.collider == 'B')
            go.AddComponent<BoxCollider>().size = Vector3.one;
        else if (p.collider == 'M')
        {
            MeshCollider mc = go.AddComponent<MeshCollider>();
            mc.sharedMesh = _cube;
            mc.convex = true;
        }
        return go;
    }

    private static Material MaterialNamed(string name)
    {
        switch (name)
        {
            case "Tiles_Floor": return _floor;
            case "Glass_Clear": return _glass;
            case "Sign_Red": return _red;
            default: return null;
        }
    }

    // A mesh filter, and a renderer when a material is given.
    private static void AddMesh(GameObject go, Mesh mesh, Material material)
    {
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        if (material != null)
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
    }

    private static void BuildAnimations(GameObject signboard, GameObject fan)
    {
        Animator animator = signboard.AddComponent<Animator>();
        // Unity's Animator has no clips list and no AddParameter method, because its clips and
        // parameters come from an AnimatorController asset; this stub sets them directly on the
        // component.
        animator.clips.Add(new AnimationClip { name = "Spin", length = 2f });
        animator.clips.Add(new AnimationClip { name = "Blink", length = 1f });
        animator.AddParameter("Pulse", AnimatorControllerParameterType.Trigger);
        animator.AddParameter("Lit", AnimatorControllerParameterType.Bool);

        Animation animation = fan.AddComponent<Animation>();
        AnimationClip spin = new AnimationClip { name = "FanSpin", length = 1.5f };
        animation.AddClip(spin, spin.name);
        animation.clip = spin;
    }

    // GUIManager root: the window manager and cursor handler, and a closed pause menu whose three
    // buttons carry TMP labels with LocalizedText.
    private static void BuildGui()
    {
        GameObject root = new GameObject("GUIManager");
        GUIManager gui = root.AddComponent<GUIManager>();
        root.AddComponent<CursorHandler>();
        GameObject pageGo = new GameObject("PauseMenu", typeof(RectTransform));
        pageGo.transform.SetParent(root.transform, false);
        pageGo.SetActive(false);
        PauseMenuMainPage page = pageGo.AddComponent<PauseMenuMainPage>();
        gui.pauseMenuMainPage = page;
        page.m_resumeButton = MenuButton(pageGo.transform, "Resume", "RESUME");
        page.m_settingsButton = MenuButton(pageGo.transform, "Settings", "SETTINGS");
        page.m_quitButton = MenuButton(pageGo.transform, "Quit", "QUIT");
        page.m_resumeButton.onClick.AddListener(() => pageGo.SetActive(false));
    }

    private static Button MenuButton(Transform parent, string label, string key)
    {
        GameObject go = new GameObject(label + "Button", typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        GameObject textGo = new GameObject("Text", typeof(RectTransform));
        textGo.transform.SetParent(go.transform, false);
        TextMeshProUGUI text = textGo.AddComponent<TextMeshProUGUI>();
        text.text = label;
        LocalizedText loc = textGo.AddComponent<LocalizedText>();
        loc.index = key;
        loc.tmp = text;
        Button button = go.GetComponent<Button>();
        button.targetGraphic = go.GetComponent<Image>();
        return button;
    }

    // Materials, texture and meshes are live objects shared by the scene and the rope items,
    // made once per engine run.
    private static void EnsureShared()
    {
        if (_floor != null)
            return;
        // Unity's Shader has no public constructor and is obtained through Shader.Find or an
        // asset; this stub builds one from a name and a list of property names instead.
        Shader lit = new Shader("Universal Render Pipeline/Lit",
            "_BaseColor", "_BaseMap", "_EmissionColor", "_Surface", "_SrcBlend", "_DstBlend", "_ZWrite");
        Shader standard = new Shader("Standard",
            "_Color", "_MainTex", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite", "_EmissionColor");
        _checker = new Texture2D(64, 64) { name = "Checker_Tile" };
        _floor = new Material(lit) { name = "Tiles_Floor" };
        _floor.SetColor("_BaseColor", new Color(0.8f, 0.8f, 0.78f, 1f));
        _floor.SetTexture("_BaseMap", _checker);
        _glass = new Material(standard) { name = "Glass_Clear" };
        _glass.SetColor("_Color", new Color(0.85f, 0.95f, 1f, 0.25f));
        _glass.SetFloat("_Mode", 3f);
        _red = new Material(standard) { name = "Sign_Red" };
        _red.SetColor("_Color", new Color(0.8f, 0.1f, 0.1f, 1f));
        // Unlike the models of a real scene, these meshes hold no vertices: each is empty apart
        // from a unit bounds box centred on the origin.
        _cube = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
        _sphere = new Mesh { name = "Sphere", bounds = new Bounds(Vector3.zero, Vector3.one) };
    }

    // The rope items as assets: "0_Items/Rope Cannon" (a RopeShooter whose anchor prefab hangs a
    // rope) and "0_Items/Rope Spool" (item 65: its rope prefab and, on its RopeTier, its anchor).
    private static void EnsureAssets()
    {
        if (Resources.Load<GameObject>("0_Items/Rope Spool") != null)
            return;

        // Two children come before the segments, as src's grab index expects.
        GameObject rope = new GameObject("Rope");
        Rope ropeComp = rope.AddComponent<Rope>();
        rope.AddComponent<PhotonView>();
        Child(rope, "Rope_Armature");
        ropeComp.ropeBoneVisualizer = Child(rope, "RopeBoneVisualizer").AddComponent<RopeBoneVisualizer>();

        GameObject cannonAnchor = Anchor("RopeAnchorWithRope");
        cannonAnchor.AddComponent<PhotonView>();
        RopeAnchorWithRope raw = cannonAnchor.AddComponent<RopeAnchorWithRope>();
        raw.ropePrefab = rope;
        raw.anchor = cannonAnchor.GetComponent<RopeAnchor>();
        GameObject spoolAnchor = Anchor("RopeAnchor");

        GameObject cannon = ItemAsset("Rope Cannon", 0);
        cannon.AddComponent<RopeShooter>().ropeAnchorWithRopePref = cannonAnchor;
        GameObject spool = ItemAsset("Rope Spool", 65);
        spool.AddComponent<RopeSpool>().ropePrefab = rope;
        spool.AddComponent<RopeTier>().anchorPrefab = spoolAnchor;
        ItemDatabase.Register(spool.GetComponent<Item>());

        // Unity's Resources has no Register method, and Resources.Load finds only assets built
        // into a Resources folder; this stub registers GameObjects by path at run time.
        Resources.Register("Ropes/Rope", rope);
        Resources.Register("Ropes/RopeAnchorWithRope", cannonAnchor);
        Resources.Register("Ropes/RopeAnchor", spoolAnchor);
        Resources.Register("0_Items/Rope Cannon", cannon);
        Resources.Register("0_Items/Rope Spool", spool);
    }

    private static GameObject Child(GameObject parent, string name)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    private static GameObject Anchor(string name)
    {
        GameObject go = new GameObject(name);
        AddMesh(go, _cube, _red);
        GameObject point = Child(go, "AnchorPoint");
        point.transform.localPosition = new Vector3(0f, -0.3f, 0f);
        go.AddComponent<RopeAnchor>().anchorPoint = point.transform;
        return go;
    }

    private static GameObject ItemAsset(string name, ushort id)
    {
        GameObject go = new GameObject(name);
        AddMesh(go, _cube, _red);
        Item item = go.AddComponent<Item>();
        item.itemID = id;
        item.itemName = name;
        return go;
    }
}

// Counts down the frames after the Airport scene loads, then brings in the local player.
public class PlayerSpawner : MonoBehaviour
{
    public int framesLeft;

    private void Update()
    {
        if (--framesLeft > 0)
            return;
        GameHost.SpawnPlayer(true);
        Destroy(gameObject);
    }
}
