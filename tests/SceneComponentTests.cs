/*
 * Tests components of the main scene and of the lab scene, which Lab builds. Each test drives them
 * through Run.Do and checks meshes, materials, transforms or logged text. The tests cover orbital
 * lobe meshes; a reaction spawner that reads from a ReactionServer over a free localhost port;
 * drag handles moved by simulated hands; display routing and the monitor camera; molecule grab
 * handles; and inspector entry points. Logged swaps Console.Out for the duration of an action so
 * its output can be searched, and Near compares vectors to within 1e-3.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Host;
using ReactionService;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The components placed in the scene (and in the lab scene, start option --lab).</summary>
    public class SceneComponentTests
    {
        /// <summary>
        /// Builds the lab scene and runs one second of frames, so that its components have started
        /// before the test.
        /// </summary>
        static void Lab()
        {
            SceneBuilder.Build(lab: true);
            FrameRunner.RunSeconds(1f);
        }

        static Transform Find(string name) => Actions.Find(name).transform;

        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-3f, $"{expected} != {actual}");

        /// <summary>What the program logged while the actions ran.</summary>
        static string Logged(Action run)
        {
            var old = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { run(); } finally { Console.SetOut(old); }
            return log.ToString();
        }

        /// <summary>
        /// Projects p onto the line through a and b, clamping to [0,1] so that points past an end
        /// are measured to that end. For example, a=(0,0,0), b=(2,0,0) and p=(3,1,0) give 1.5,
        /// clamped to 1, so the distance is √2.
        /// </summary>
        static float DistanceToSegment(Vector3 a, Vector3 b, Vector3 p) =>
            Vector3.Distance(p, a + (b - a) * Mathf.Clamp01(Vector3.Dot(p - a, b - a) / (b - a).sqrMagnitude));

        /// <summary>
        /// The largest |y| among the vertices of that submesh's triangles: how far the lobe reaches
        /// along the y axis.
        /// </summary>
        static float Reach(Mesh mesh, int part) => mesh.GetTriangles(part).Max(i => Math.Abs(mesh.vertices[i].y));

        [Fact]
        public void OrbitalLobesAreDoubleSidedInTheirOwnColoursAndThe3pLobeIsNormalised()
        {
            Lab();
            var mesh = Find("Orbital").GetComponent<MeshFilter>().sharedMesh;
            var mats = Find("Orbital").GetComponent<MeshRenderer>().sharedMaterials;
            // Two submeshes, one per lobe, each with its own colour and a double-sided shader.
            Assert.Equal(2, mesh.subMeshCount);
            Assert.Equal(new[] { Color.red, Color.blue }, mats.Select(m => m.color).ToArray());
            Assert.All(mats, m => Assert.Equal("Custom/DoubleSideUnlit", m.shader.name));
            var v = mesh.vertices;
            for (int part = 0; part < 2; part++)
            {
                int[] t = mesh.GetTriangles(part);
                // Each submesh's index list is front faces followed by back faces of equal length,
                // so half marks where the back faces begin.
                int half = t.Length / 2;
                // The second half repeats the first with its winding reversed: the back faces.
                Assert.Equal(v[t[0]], v[t[half]]);
                // The back copy of triangle (i0,i1,i2) is (i0,i2,i1): its first index matches and
                // its third is the front's second.
                Assert.Equal(v[t[1]], v[t[half + 2]]);
                // Lobe 0 lies wholly above y = 0 and lobe 1 wholly below.
                Assert.All(t, i => Assert.True(part == 0 ? v[i].y > 0f : v[i].y < 0f));
            }
            // 2p: 0.2591·ρ·e^(−ρ/2) = 0.05 at ρ = 7.25, r = 3.84 Å on the axis.
            Assert.InRange(Reach(mesh, 0), 3.7f, 3.95f);

            // 3p: 0.1535·ρ(1 − ρ/6)·e^(−ρ/3) = 0.05 at ρ = 4.13, r = 2.18 Å; the outer lobe stays under 0.05.
            Run.Do("call Orbital n 3", "call Orbital Start");
            mesh = Find("Orbital").GetComponent<MeshFilter>().sharedMesh;
            Assert.InRange(Reach(mesh, 0), 2.05f, 2.3f);
            Assert.InRange(Reach(mesh, 1), 2.05f, 2.3f);
        }

        [Fact]
        public void ReactionServiceFileDrivesTheSpawnerAndANewSmilesReplaysIt()
        {
            // A temporary copy, so that editing the file later does not change the test data.
            string file = Path.Combine(Path.GetTempPath(), $"reaction_{Guid.NewGuid():N}.json");
            File.Copy(Path.Combine(SceneBuilder.RepoRoot, "tests", "data", "diels_alder.json"), file);
            // Binding to port 0 gets a free port, whose number is read before the listener is
            // stopped and reused for the server's URL.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = $"http://localhost:{((IPEndPoint)free.LocalEndpoint).Port}/current_status/";
            free.Stop();
            // The using declaration disposes of the server when the test ends.
            using var service = new ReactionServer(file, url);
            Lab();
            // Points the spawner at the server's URL; four seconds let it fetch the data and grow
            // the bonds.
            Run.Do($"call DA_ReactionSpawner pythonUrl {url}", "wait 4");
            var spawner = Find("DA_ReactionSpawner");
            Transform[] Bonds() => spawner.Cast<Transform>().Where(c => c.name == "Cylinder").ToArray();
            // Product C0 (−1.25, 1.2, 0.5) in Unity axes; four kept bonds and the two new ones grown to full width.
            Near(new Vector3(-1.25f, 0.5f, 1.2f), spawner.Find("C0").localPosition);
            // Six cylinder children are the bonds; a scale of 0.12 in x shows each has grown to
            // full width.
            Assert.Equal(6, Bonds().Length);
            Assert.All(Bonds(), b => Assert.Equal(0.12f, b.localScale.x, 3));

            // A new SMILES whose atoms stay where they are: from its first frame C4 sits at the reactant pose.
            var json = JsonNode.Parse(File.ReadAllText(file));
            // With product atoms equal to the reactant atoms, nothing moves, and the two new bonds
            // of the reaction should not be drawn.
            json["smiles"] = "C=CC=C.C=C";
            json["product_atoms"] = json["atoms"].DeepClone();
            File.WriteAllText(file, json.ToJsonString());
            // Steps up to 300 frames, stopping once the spawner has picked up the change and shows
            // four bonds.
            for (int i = 0; i < 300 && Bonds().Length != 4; i++) FrameRunner.Step();
            Assert.Equal(4, Bonds().Length);
            Near(new Vector3(0.67f, 3f, 2.2f), spawner.Find("C4").localPosition);
            File.Delete(file);
        }

        [Fact]
        public void DragHandlesFollowTheGrabbingHandInsideTheSphereAndAlongThePath()
        {
            Lab();
            // Pulled 1 m to the right: held on the boundary sphere (radius 0.3).
            Run.Do("aim right DragHandle", "grab right down", "hand right 1.25 1.2 -0.8", "grab right up");
            // The hand moved well past the handle, so its position is held on the sphere of radius
            // 0.3 along +x.
            Near(new Vector3(0.3f, 0f, 0f), Find("DragHandle").localPosition);

            // Dragged up the reaction path's curve, it stays on the curve; a second grab by the other
            // hand does not move it.
            Run.Do("aim left PathHandle", "grab left down", "hand left -0.25 1.35 -0.8", "grab left up");
            var dragged = Find("PathHandle").position;
            var line = Find("PathLine").GetComponent<LineRenderer>();
            // An x greater than −0.58 shows that the handle moved along the path.
            Assert.True(dragged.x > -0.58f, dragged.ToString());
            // The nearest distance to any segment of the line renderer's polyline must be under
            // 1e-3, so the handle lies on the drawn curve.
            Assert.True(Enumerable.Range(0, line.positionCount - 1).Min(i => DistanceToSegment(line.GetPosition(i), line.GetPosition(i + 1), dragged)) < 1e-3f);
            // The other hand grabs and holds for half a second without moving, and the handle's
            // position must not change.
            Run.Do("aim right PathHandle", "grab right down", "wait 0.5", "grab right up");
            Near(dragged, Find("PathHandle").position);
        }

        [Fact]
        public void DisplaysAreSwitchedOnLogClicksSwapAndTheMonitorFollowsTheHeadset()
        {
            Run.Start();
            // The second display is switched on when the scene starts.
            Assert.True(Display.displays[1].active);
            // A click at this screen point is logged with the display it landed on and the
            // molecule it hit.
            Assert.Contains("Display 1 上點到了 Molecule_1", Logged(() => Run.Do("mouse 2880 470", "mouse down", "mouse up")));

            var head = Camera.main;
            var monitor = Find("Display 2 Camera").GetComponent<Camera>();
            Run.Do("click _buttonSwapDisplays");
            // After the swap the headset camera renders to display index 1 and the monitor camera
            // to index 0.
            Assert.Equal((1, 0), (head.targetDisplay, monitor.targetDisplay));

            head.transform.position = new Vector3(0.2f, 1.5f, -1f);
            head.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
            // One frame lets the monitor camera take the headset's new pose, its position and its
            // forward direction.
            FrameRunner.Step();
            Near(head.transform.position, monitor.transform.position);
            Near(head.transform.forward, monitor.transform.forward);
        }

        [Fact]
        public void MoleculeOneAndTheActiveMoleculeStayGrabbable()
        {
            Run.Start();
            // At start molecule 2 is not the active molecule, so its grab is disabled.
            Assert.Contains("Molecule_2 Grab [grab disabled]", Run.Do("show Molecule Grab Handles"));
            Run.Do("toggle _toggleSwitchMolecule_2 on", "wait 1");
            // Once molecule 2 is active, both it and molecule 1 can be grabbed.
            var shown = Run.Do("show Molecule Grab Handles");
            Assert.Contains("Molecule_1 Grab [grab enabled]", shown);
            Assert.Contains("Molecule_2 Grab [grab enabled]", shown);
            Run.Do("toggle _toggleSwitchMolecule_1 on");
            // When molecule 1 is active again, molecule 2's grab is disabled once more.
            Assert.Contains("Molecule_2 Grab [grab disabled]", Run.Do("show Molecule Grab Handles"));
        }

        [Fact]
        public void InspectorEntriesRunByHand()
        {
            Lab();
            // The two atom indices are set through the tool's fields before CheckBondOrder runs,
            // and its log must report a double bond.
            string log = Logged(() => Run.Do("call CheckBondOrderTool queryAtomAIndex 1", "call CheckBondOrderTool queryAtomBIndex 2",
                "call CheckBondOrderTool CheckBondOrder"));
            Assert.Contains("Atom[1] - Atom[2] Bond Order = 2", log);

            Run.Load("03_CHFClBr_tagged.xyz");
            // TestDump logs the centre carbon and its substituents in the order they are ranked;
            // TestRSLabel writes R or S to the label.
            log = Logged(() => Run.Do("call ChiralCenterViewer TestDump", "call ChiralCenterViewer TestRSLabel"));
            Assert.Contains("中心碳 1 → 取代基 5, 4, 3, 2", log);
            Assert.Contains(Find("__RSLabel").GetComponent<TMP_Text>().text, new[] { "R", "S" });

            Run.Load("water_freq.log");
            var rest = Run.Local("H2");
            // Playing the first vibration mode moves H2 away from its rest position.
            Run.Do("call VibrationPlayer DebugPlayFirstMode");
            Assert.NotEqual(rest, Run.Local("H2"));
            Run.Do("call VibrationPlayer DebugStop");
            // DebugStop puts H2 back at exactly its rest position.
            Assert.Equal(rest, Run.Local("H2"));

            // Setting the boundary's alpha changes the alpha of its shared material's colour.
            Run.Do("call Boundary alpha 0.2");
            Assert.Equal(0.2f, Find("Boundary").GetComponent<Renderer>().sharedMaterial.color.a, 3);
        }
    }
}
