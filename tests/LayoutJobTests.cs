using System.IO;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace telvedex.Airport_Remixed.Tests
{
    /// <summary>J14 layout file, J15 scene lookup and destroy, J16 materials, J17 colliders.</summary>
    public class LayoutJobTests
    {
        // One good function whose arrays hold null entries, then two without an id; placements last.
        private const string Functions = """
            {"version":"5","functions":[
             {"id":"fn-ring","kind":"trigger","target":"Map/Fan","triggerKind":"prompt","prompt":"Ring",
              "steps":[null,{"kind":"move","poses":[null,{"target":"Map/Fan","position":{"x":1,"y":2,"z":3}}]}],
              "states":[null,{"name":"Only","prompt":"Ring","steps":[{"kind":"move","poses":[null,{"target":"Map/Fan"}]}]}],
              "buttons":[null,{"label":"Go","steps":[{"poses":[{"target":"Map/Fan"}]}]}]},
             {"kind":"menu","name":"No id"},
             {"id":"","kind":"menu"}
            ],"placements":[{"id":"p1","op":"spawn"}]}
            """;

        [Fact]
        public void J14_FunctionsComeFromTheFilesBesideThePluginInOrder()
        {
            string dir = Path.GetDirectoryName(typeof(AirportLayoutLoader).Assembly.Location);
            string fns = Path.Combine(dir, AirportLayoutLoader.FunctionsFileName);
            string over = Path.Combine(dir, AirportLayoutLoader.OverrideFileName);
            string def = Path.Combine(dir, AirportLayoutLoader.DefaultFileName);
            try
            {
                // No file beside the plug-in: the embedded layout is read and written out there.
                File.Delete(def);
                TestHost.EnterAirport();
                Assert.True(TestHost.Logged("Parsed airport functions JSON: 12 function(s), 3 menu button(s), 10 pose(s)"));
                Assert.Contains("\"fn-0a61f3c2\"", File.ReadAllText(def));

                // A functions file without the key gives way to the override file, whose
                // unterminated array is read as empty.
                string noKey = "{\"version\":\"5\"}", unterminated = "{\"functions\":[{\"id\":\"fn-x\"";
                File.WriteAllText(fns, noKey);
                File.WriteAllText(over, unterminated);
                TestHost.EnterAirport();
                Assert.True(TestHost.Logged("Parsed airport functions JSON: 0 function(s), 0 menu button(s), 0 pose(s), 26 chars"));
                Assert.Empty(AirportLayoutFile.Parse(unterminated).functions);
                Assert.Null(AirportLayoutFile.Parse(noKey).functions);

                // The functions file comes first: entries without an id are dropped, null steps,
                // poses, states and buttons are skipped one by one; the file carries a BOM.
                File.WriteAllText(fns, Functions, new UTF8Encoding(true));
                TestHost.EnterAirport();
                Assert.True(TestHost.Logged("Parsed airport functions JSON: 1 function(s), 1 menu button(s), 3 pose(s)"));

                // The editor binds these functions instead of the baked ones.
                Chainloader.RegisterInfo("telvedex.Airport_Remixed_Editor", "Airport Remixed Editor", "1.0.0");
                AirportBehaviorBinder.ApplySaved();
                Assert.True(TestHost.Logged("1 bound, 0 skipped (1 functions from editor JSON)."));
                Assert.Equal("Ring", TestHost.Use("Map/Fan").text);

                // The editor's cut keeps everything up to the functions array.
                string cut = AirportLayoutFile.WithoutPlacements(Functions);
                Assert.EndsWith("{\"id\":\"\",\"kind\":\"menu\"}\n]\n}", cut.Replace("\r", ""));
                Assert.Single(AirportLayoutFile.Parse(cut).functions);
            }
            finally
            {
                File.Delete(fns);
                File.Delete(over);
                File.Delete(def);
            }
        }

        [Fact]
        public void J15_LookupAndDestroyByPath()
        {
            TestHost.EnterAirport();
            Transform map = TestHost.Find("Map").transform;
            GameObject a = Child(map, "Crate"), b = Child(map, "Crate"), c = Child(map, "Big Crate"), d = Child(map, "Big_Crate");
            b.SetActive(false);

            // Inactive objects, loose names, and "#n" by sibling index with a name check.
            Assert.Equal("Sign Post", TestHost.Find("Map/Sign_Post").name);
            Assert.Same(b, TestHost.Find("Map/Crate#" + b.transform.GetSiblingIndex()));
            Assert.Same(a, TestHost.Find("Map/Crate#0"));

            // A plain path takes every loosely matching sibling, "#n" only that one; kept vanilla
            // pieces leave a destroyed parent first, keeping their world pose.
            Transform stuff = TestHost.Find("Airport Remixed/AR_Main/AR_Photobooth_Stuff").transform;
            stuff.localPosition = new Vector3(1f, 2f, 3f);
            stuff.localEulerAngles = new Vector3(0f, 90f, 0f);
            Transform screen = stuff.Find("Screen");
            Vector3 screenAt = screen.position, screenFacing = screen.forward;
            AirportLayoutLoader.DestroyLayoutPath("Map/Big Crate");
            AirportLayoutLoader.DestroyLayoutPath("Map/Crate#" + a.transform.GetSiblingIndex());
            AirportLayoutLoader.DestroyLayoutPath("Airport Remixed/AR_Main/AR_Photobooth_Stuff");

            // Runtime ropes and small stray cubes at the root go; authored ropes and big cubes stay.
            GameObject rope = new GameObject("RopeDynamic"), stray = new GameObject("Cube (2)"), big = new GameObject("Cube");
            GameObject authored = new GameObject("RopeSegment");
            authored.AddComponent<AirportRemixedPiece>().source = AirportRopeSpawn.SourceId;
            big.transform.localScale = new Vector3(1f, 3f, 1f);
            AirportLayoutLoader.CleanupRuntimeRopes();
            TestHost.Frames(1);

            Assert.True(a == null && c == null && d == null && rope == null && stray == null);
            Assert.True(b != null && big != null && authored != null);
            Assert.Null(TestHost.Find("Airport Remixed/AR_Main/AR_Photobooth_Stuff"));
            Assert.Same(screen.gameObject, TestHost.Find("Airport Remixed/AR_Main/Screen"));
            Assert.True(Vector3.Distance(screenAt, screen.position) < 1e-4f);
            Assert.True(Vector3.Distance(screenFacing, screen.forward) < 1e-4f);
            Assert.NotNull(TestHost.Find("Airport Remixed/AR_Main/Frame.003 (1)"));
        }

        [Fact]
        public void J16_MaterialsOnTheBuiltPieces()
        {
            TestHost.EnterAirport();
            GameObject floor = TestHost.Find("Airport Remixed/AR_Main/AR_Lobby_Floor");
            GameObject sign = TestHost.Find("Airport Remixed/AR_Main/AR_Sign_Red");
            Material vanilla = TestHost.Find("Map/Cube").GetComponent<Renderer>().sharedMaterial;

            // The floor has its own copy of the named material, tiled; the vanilla one is untouched.
            Material mat = Mat(floor);
            Assert.NotSame(vanilla, mat);
            Assert.StartsWith("Tiles_Floor", mat.name);
            Assert.Equal(new Vector2(4f, 4f), mat.GetTextureScale("_BaseMap"));
            Assert.Equal(new Vector2(0.5f, 0f), mat.GetTextureOffset("_BaseMap"));
            Assert.Equal(Vector2.one, vanilla.GetTextureScale("_BaseMap"));
            Assert.Equal(new Color(1f, 0.25f, 0.2f, 1f), Mat(sign).GetColor("_Color"));

            // Forced colours go transparent below 0.999 and keep an HDR emission's intensity.
            mat.SetColor("_EmissionColor", new Color(0f, 2f, 4f, 1f));
            LayoutMaterials.ApplyColorForced(floor, new Color(1f, 0.5f, 0f, 1f));
            Assert.Equal(new Color(4f, 2f, 0f, 4f), Mat(floor).GetColor("_EmissionColor"));
            LayoutMaterials.ApplyColorForced(sign, new Color(0f, 0f, 1f, 0.995f));
            Assert.Equal("Transparent", Mat(sign).GetTag("RenderType", false));
            LayoutMaterials.ApplyColorForced(sign, new Color(0f, 0f, 1f, 1f));
            Assert.Equal("Opaque", Mat(sign).GetTag("RenderType", false));

            // The plain colour only goes transparent below 0.9; a zero tile falls back to (1,1);
            // "none" clears the texture slot.
            LayoutMaterials.ApplyColor(floor, new Color(1f, 1f, 1f, 0.95f));
            Assert.Equal(2000, Mat(floor).renderQueue);
            LayoutMaterials.ApplyColor(floor, new Color(1f, 1f, 1f, 0.5f));
            Assert.Equal(3000, Mat(floor).renderQueue);
            LayoutMaterials.ApplyUv(floor, Vector2.zero, Vector2.zero);
            Assert.Equal(Vector2.one, Mat(floor).GetTextureScale("_BaseMap"));
            LayoutMaterials.ApplyTexture(floor, "none");
            Assert.Null(Mat(floor).GetTexture("_BaseMap"));

            // The saved looks come back: the sign's colour and the floor's texture.
            LayoutMaterials.RestoreSavedPieceColors();
            Assert.Equal(new Color(1f, 0.25f, 0.2f, 1f), Mat(sign).GetColor("_Color"));
            Assert.Equal("Checker_Tile", Mat(floor).GetTexture("_BaseMap").name);

            // An exact name wins over an earlier partial match, and the renderer gets its own
            // copy; else the first partial match is taken.
            Material exact = new Material(vanilla) { name = "Tiles" };
            LayoutMaterials.Apply(floor, "Tiles");
            Assert.NotSame(exact, Mat(floor));
            Assert.Equal("Tiles", Mat(floor).name);
            LayoutMaterials.Apply(floor, "glass");
            Assert.Equal("Glass_Clear", Mat(floor).name);
        }

        [Fact]
        public void J17_CollidersOnTheBuiltScene()
        {
            TestHost.EnterAirport();

            // The load fixed the hoop: its mesh collider is not convex and the net is a trigger.
            Assert.False(TestHost.Find("Hoop").GetComponent<MeshCollider>().convex);
            Assert.True(TestHost.Find("Hoop/Net").GetComponent<Collider>().isTrigger);

            // Each mesh without a collider gets a mesh collider, on the floor's layer.
            Assert.Equal(2, LayoutColliders.EnsureSolid(TestHost.Find("Map/BL_Airport/Seats")));
            GameObject seat = TestHost.Find("Map/BL_Airport/Seats/Seat (2)");
            MeshCollider mc = seat.GetComponent<MeshCollider>();
            Assert.True(mc != null && !mc.convex && !mc.isTrigger);
            Assert.Equal(AirportScene.TerrainLayer, seat.layer);

            // An existing collider is made solid, none added.
            GameObject kiosk = TestHost.Find("Map/InviteKiosk");
            kiosk.GetComponent<Collider>().isTrigger = true;
            kiosk.GetComponent<Collider>().enabled = false;
            Assert.Equal(0, LayoutColliders.EnsureSolid(kiosk));
            Assert.Single(kiosk.GetComponents<Collider>());
            Assert.True(kiosk.GetComponent<Collider>().enabled && !kiosk.GetComponent<Collider>().isTrigger);

            // No mesh: a box around the first renderer, in the root's space.
            GameObject crate = new GameObject("Crate");
            crate.transform.localScale = new Vector3(2f, 2f, 2f);
            Child(crate.transform, "Look").AddComponent<MeshRenderer>().transform.localPosition = new Vector3(0f, 1f, 0f);
            Assert.Equal(1, LayoutColliders.EnsureSolid(crate));
            Assert.Equal(new Vector3(0f, 1f, 0f), crate.GetComponent<BoxCollider>().center);

            // Kept gameplay and hoop objects are left alone.
            GameObject ball = TestHost.Find("Basketball"), hoop = new GameObject("Street_Hoop");
            hoop.AddComponent<MeshFilter>().sharedMesh = ball.GetComponent<MeshFilter>().sharedMesh;
            ball.GetComponent<Collider>().isTrigger = true;
            Assert.Equal(0, LayoutColliders.EnsureSolid(ball) + LayoutColliders.EnsureSolid(hoop));
            Assert.True(ball.GetComponent<Collider>().isTrigger && hoop.GetComponent<Collider>() == null);
            Assert.Equal(0, ball.layer);
        }

        private static GameObject Child(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go;
        }

        private static Material Mat(GameObject go)
        {
            return go.GetComponent<Renderer>().sharedMaterial;
        }
    }
}
