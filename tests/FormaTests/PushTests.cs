/*
 * Drives the layer list and the Push button end to end against the server. Each test first calls
 * Open for a fresh millimetre document with a site block, then builds layers and objects on the UI
 * thread through Host.Run. Push starts MainVM's push and waits until its task ends, and Pushed
 * then reads the latest proposal back with a separate client. It decodes each child's GLB into
 * triangles, keyed by source object id, so assertions are made in metres from the site block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Forma;
using Forma.Elements;
using Forma.Proposal;
using FormaRhino;
using FormaTypes;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using SharpGLTFWrapper;
using Xunit;
using Transform = Rhino.Geometry.Transform;

namespace FormaTests
{
    /// <summary>
    /// The layer list and the Push button: MainVM pushes the checked layers of the host document to
    /// proposal push-proposal of project pro_push (US); the tests read back what the server holds.
    /// </summary>
    public class PushTests
    {
        /// <summary>
        /// Site and Prop are the project and proposal ids that Url's path ends with; the reads in
        /// Pushed use them directly.
        /// </summary>
        const string Site = "pro_push", Prop = "push-proposal", Url = "https://app.autodeskforma.com/designmode/pro_push/push-proposal";
        /// <summary>
        /// Read on each use, because Open replaces the active document.
        /// </summary>
        static MainVM Vm => MainVM.Instance;
        static RhinoDoc Doc => RhinoDoc.ActiveDoc;
        /// <summary>
        /// A client of the tests' own, with its own access token, so server state is read
        /// independently of the view model.
        /// </summary>
        static readonly FormaClient Client = new FormaClient(new SignIn.Token(SignIn.Tokens().Access)).WithAuth().WithRegion(null);

        /// <summary>
        /// One pushed proposal child, its element and the triangles decoded from its volume mesh
        /// GLB.
        /// </summary>
        class Sent { public Children3 Child; public FormaElement Element; public List<List<Point3D>> Triangles; }

        /// <summary>A new document in millimetres with the site block at (10 m, 20 m), and the panel on the url.</summary>
        static void Open(string url = Url)
        {
            // Sign-in comes first so that setting Url below can load the proposal.
            Host.SignInPlugIn();
            Host.Run(() =>
            {
                RhinoDoc.New(null);
                Doc.ModelUnitSystem = UnitSystem.Millimeters;
                var site = Doc.InstanceDefinitions.Add("FormaSiteBoundary", "", Point3d.Origin, new[] { new LineCurve(Point3d.Origin, P(1, 0, 0)) }, null);
                // The block sits on "Forma layers"; that layer and its children never show in the
                // layer list (see the first layer test).
                Doc.Objects.AddInstanceObject(site, Transform.Translation(new Vector3d(10000, 20000, 0)), new ObjectAttributes { LayerIndex = AddLayer("Forma layers").Index });
                Vm.Url = url;
            });
            // For the default Url the wait also covers the selection of the proposal; other urls,
            // such as the no-access one, only wait for the task to end.
            Host.WaitFor(() => !Vm.TaskIsRunning && (url != Url || Vm.SelectedProposal != null));
        }

        /// <summary>A point given in metres from the site block, in the document's millimetres.</summary>
        static Point3d P(double x, double y, double z) => new Point3d(10000 + 1000 * x, 20000 + 1000 * y, 1000 * z);
        static Brep Box(Point3d a, Point3d b) => Brep.CreateFromBox(new BoundingBox(a, b));
        /// <summary>
        /// Guid.Empty as the parent makes a top-level layer.
        /// </summary>
        static Layer AddLayer(string name, Layer parent = null) => Doc.Layers[Doc.Layers.Add(new Layer { Name = name, ParentLayerId = parent?.Id ?? Guid.Empty })];
        static Guid Add(GeometryBase g, Layer l) => Doc.Objects.Add(g, new ObjectAttributes { LayerIndex = l.Index });
        static LayerItem Item(string name) => Vm.Layers.First(l => l.Name == name);

        /// <summary>
        /// Four corners give a quad, three a triangle, and fewer no face at all, which is how the
        /// tests make a mesh that yields no GLB.
        /// </summary>
        static Mesh MeshOf(params Point3d[] corners)
        {
            var m = new Mesh();
            m.Vertices.AddVertices(corners);
            if (corners.Length > 2)
                m.Faces.AddFace(corners.Length == 4 ? new MeshFace(0, 1, 2, 3) : new MeshFace(0, 1, 2));
            return m;
        }

        /// <summary>Clicks Push, runs meanwhile while it works, and returns the notifications it added.</summary>
        static List<FormaNotification> Push(Action meanwhile = null)
        {
            // The count is read in the same UI call that starts the push, so the notifications
            // after it are exactly the ones this push adds.
            int before = Host.Run(() => { Vm.PushGeometry(); return Vm.Notifications.Count; });
            // meanwhile runs on the test thread while the UI thread goes on with the push.
            meanwhile?.Invoke();
            Host.WaitFor(() => !Vm.TaskIsRunning);
            return Host.Run(() => Vm.Notifications.Skip(before).ToList());
        }

        /// <summary>The proposal's children sent from the host, by sourceObjectId, with their GLB's triangles.</summary>
        static Dictionary<string, Sent> Pushed(out Results proposal)
        {
            proposal = Client.GetLatestProposal(Site, Prop);
            var tree = ProposalTreeFetcher.Fetch(Client, Site, Prop);
            var reader = new Reader();
            var sent = new Dictionary<string, Sent>();
            // Only children sent from the host are kept; terrain and base children are skipped.
            foreach (var c in proposal.Children.Where(c => c.Name == "Sent from Rhino"))
            {
                var e = tree.ElementsByUrn[c.Urn];
                var rep = e.Representations["volumeMesh"];
                reader.ParseAndCacheGLB(rep.BlobId, tree.GetBlobBytes(rep.BlobId));
                // Keyed by sourceObjectId: an object's id for per-object elements, or the layer's
                // id for a layer sent as one element (see "many").
                sent[e.Properties.AdditionalProperties["sourceObjectId"].ToString()] =
                    new Sent { Child = c, Element = e, Triangles = reader.GetMeshesForNode(rep.BlobId, rep.Selection.Value, false).Single() };
            }
            return sent;
        }

        /// <summary>Triangle count and bounding box (metres from the site block).</summary>
        static void AssertMesh(Sent s, int triangles, double x0, double y0, double z0, double x1, double y1, double z1)
        {
            // Coordinates are rounded to 3 decimals before the exact comparison to absorb float
            // error from the meshing and the unit change.
            Assert.Equal(triangles, s.Triangles.Count);
            var p = s.Triangles.SelectMany(t => t).ToList();
            Assert.Equal(new[] { x0, y0, z0, x1, y1, z1 },
                new[] { p.Min(q => q.X), p.Min(q => q.Y), p.Min(q => q.Z), p.Max(q => q.X), p.Max(q => q.Y), p.Max(q => q.Z) }.Select(v => Math.Round(v, 3)));
        }

        /// <summary>
        /// The revision is the last part of the proposal URN, read as an integer.
        /// </summary>
        static int Revision(Results p) => int.Parse(UrnHandling.ParseElementUrn(p.Urn).Revision);

        [Fact]
        public void LayerListMirrorsTheDocumentAndDecidesWhatIsPushed()
        {
            Open();
            Host.Run(() =>
            {
                var b = AddLayer("B");
                AddLayer("B2", b);
                // B gets two children, B1 and B2, and B1 in turn holds B1a.
                AddLayer("B1a", AddLayer("B1", b));
                var a = AddLayer("A");
                AddLayer("Site limits", Doc.Layers.FindName("Forma layers"));
                // Only top-level layers are listed, sorted by name; the new document brings
                // Default.
                Assert.Equal(new[] { "A", "B", "Default" }, Vm.Layers.Select(l => l.Name));
                Assert.Equal(new[] { "B1", "B2" }, Item("B").Items.Select(l => l.Name));

                // State is kept by layer id across a rebuild (here: a rename).
                Item("A").IsChecked = true;
                Item("A").Category = new UxItem(DisplayType.Vegetation);
                Item("B").SelectionMode = LayerSelectionMode.ThisLayerOnly;
                // Renaming rebuilds the list, and the checked state, category and mode follow the
                // layer under its new name C.
                a.Name = "C";
                Assert.Equal(new[] { "B", "C", "Default" }, Vm.Layers.Select(l => l.Name));
                Assert.Equal(true, Item("C").IsChecked);
                Assert.Equal("vegetation", Item("C").Category.Id);
                Assert.Equal(LayerSelectionMode.ThisLayerOnly, Item("B").SelectionMode);
                // Null, since only some layers are checked.
                Assert.Null(Vm.AllNoneLayers);
                Assert.Equal("1 layer selected", Vm.LayersCount);

                // No rebuild while a task runs; deleting a layer rebuilds.
                Vm.TaskIsRunning = true;
                AddLayer("D");
                Assert.DoesNotContain(Vm.Layers, l => l.Name == "D");
                Vm.TaskIsRunning = false;
                // Deleting C rebuilds, and only now does D, added while the task ran, appear.
                Doc.Layers.Delete(a.Index, true);
                Assert.Equal(new[] { "B", "D", "Default" }, Vm.Layers.Select(l => l.Name));

                // Checking a layer selected with others checks them all.
                Item("B").UiSelected = Item("Default").UiSelected = true;
                Item("B").IsChecked = true;
                // B and Default are checked, while D, not selected, stays unchecked.
                Assert.Equal(new bool?[] { true, false, true }, Vm.Layers.Select(l => l.IsChecked));
                Assert.Null(Vm.AllNoneLayers);

                // SelectionMode and Category decide the pushed layers and their category.
                var item = Item("B");
                item.Category = new UxItem(DisplayType.Constraints);
                item.Items[0].Category = new UxItem(DisplayType.Vegetation);
                // ThisLayerOnly, set earlier, gives B alone.
                Assert.Equal(new[] { "B" }, item.GetAllSelectedLayers().Select(l => l.Name));
                item.SelectionMode = LayerSelectionMode.NestedOnly;
                // NestedOnly gives the sublayers depth first, without B.
                Assert.Equal(new[] { "B1", "B1a", "B2" }, item.GetAllSelectedLayers().Select(l => l.Name));
                item.SelectionMode = LayerSelectionMode.InheritGlobal;
                // B keeps constraints, B1a takes B1's vegetation, and B2, with no category set, is
                // generic.
                Assert.Equal(new[] { "B:constraints", "B1:vegetation", "B1a:vegetation", "B2:generic" }, item.GetAllSelectedLayers().Select(l => l.Name + ":" + l.Category.Id));
                // B's four layers plus the checked Default.
                Assert.Equal("5 layers selected", Vm.LayersCount);

                // False unchecks every layer, and the count line turns into the prompt.
                Vm.AllNoneLayers = false;
                Assert.False(Vm.HasSelectedLayers);
                Assert.Equal("Select All Layers:", Vm.LayersCount);
            });
        }

        [Fact]
        public void PushSendsTheObjectsOfTheCheckedLayersAsElementsOfTheProposal()
        {
            Open();
            var ids = Host.Run(() =>
            {
                Layer push = AddLayer("Push"), many = AddLayer("Many"), other = AddLayer("Other");
                var inner = Doc.InstanceDefinitions.Add("Inner", "", Point3d.Origin,
                    new[] { new PlaneSurface(Plane.WorldXY, new Interval(0, 1000), new Interval(0, 1000)) }, new[] { new ObjectAttributes { LayerIndex = push.Index } });
                // Outer holds a 1 m box on Push, a box 5 m up on Other, and Inner raised by 1 m on
                // Push.
                var outer = Doc.InstanceDefinitions.Add("Outer", "", Point3d.Origin, new GeometryBase[]
                {
                    Box(new Point3d(0, 0, 0), new Point3d(1000, 1000, 1000)),
                    Box(new Point3d(0, 0, 5000), new Point3d(1000, 1000, 6000)),
                    new InstanceReferenceGeometry(Doc.InstanceDefinitions.FindIndex(inner).Id, Transform.Translation(new Vector3d(0, 0, 1000))),
                }, new[] { push, other, push }.Select(l => new ObjectAttributes { LayerIndex = l.Index }));
                // Labels map to the ids that Pushed keys by; "many" maps to the layer id, since
                // that layer goes as one element.
                var r = new Dictionary<string, Guid>
                {
                    ["mesh"] = Add(MeshOf(P(0, 0, 0), P(1, 0, 0), P(1, 1, 0), P(0, 1, 0)), push),
                    ["brep"] = Add(Box(P(2, 0, 0), P(3, 1, 1)), push),
                    ["extrusion"] = Add(Extrusion.Create(new PolylineCurve(new[] { P(4, 0, 0), P(5, 0, 0), P(5, 1, 0), P(4, 1, 0), P(4, 0, 0) }), 2000, true), push),
                    ["surface"] = Add(new PlaneSurface(new Plane(P(6, 0, 0), Vector3d.XAxis, Vector3d.YAxis), new Interval(0, 1000), new Interval(0, 1000)), push),
                    ["subd"] = Add(SubD.CreateFromMesh(MeshOf(P(8, 0, 0), P(9, 0, 0), P(8, 1, 0))), push),
                    ["block"] = Doc.Objects.AddInstanceObject(outer, Transform.Translation(P(10, 0, 0) - Point3d.Origin), new ObjectAttributes { LayerIndex = push.Index }),
                    ["other"] = Add(Box(P(0, 0, 0), P(1, 1, 1)), other),
                    ["many"] = many.Id,
                };
                // 51 triangles, one more than the 50 that still give one element per object.
                for (int i = 0; i < 51; i++)
                    Add(MeshOf(P(i, 2, 0), P(i + 0.5, 2, 0), P(i, 3, 0)), many);
                // The joined mesh is sent even when the layer's last object gives an empty mesh.
                Add(new Mesh(), many);
                Item("Push").IsChecked = Item("Many").IsChecked = true;
                Item("Many").Category = new UxItem(DisplayType.Vegetation);
                return r.ToDictionary(kv => kv.Key, kv => kv.Value.ToString());
            });

            Assert.Equal(new[] { "All geometry was sent to Forma. Refresh to see the changes." }, Push().Select(n => n.Body));
            var sent = Pushed(out var proposal);
            Assert.Contains(proposal.Children, c => c.Urn == "urn:adsk-forma-elements:terrain:pro_push:push-terrain:1");
            Assert.Contains(proposal.Children, c => c.Urn == "urn:adsk-forma-elements:group:pro_push:push-base:1");
            Assert.False(sent.ContainsKey(ids["other"]));
            // Triangle counts: the quad gives 2, each box 12 (6 faces of 2), the capped extrusion
            // 12, the plane 2 and the SubD's one face 1.
            AssertMesh(sent[ids["mesh"]], 2, 0, 0, 0, 1, 1, 0);
            AssertMesh(sent[ids["brep"]], 12, 2, 0, 0, 3, 1, 1);
            AssertMesh(sent[ids["extrusion"]], 12, 4, 0, 0, 5, 1, 2);
            AssertMesh(sent[ids["surface"]], 2, 6, 0, 0, 7, 1, 0);
            AssertMesh(sent[ids["subd"]], 1, 8, 0, 0, 9, 1, 0);
            // The box and the nested block's surface on Push; the member on Other is left out.
            AssertMesh(sent[ids["block"]], 14, 10, 0, 0, 11, 1, 1);
            // More than 50 objects on a layer make one element for the layer.
            AssertMesh(sent[ids["many"]], 51, 0, 2, 0, 50.5, 3, 0);
            foreach (var s in ids.Values.Where(sent.ContainsKey).Select(i => sent[i]))
            {
                var urn = UrnHandling.ParseElementUrn(s.Child.Urn);
                // A child's key is its element id and revision joined by a dot.
                Assert.Equal(urn.Id + "." + urn.Revision, s.Child.Key);
                // Only the layer sent as one element carries the Many layer's vegetation category;
                // the rest are generic.
                Assert.Equal(s == sent[ids["many"]] ? "vegetation" : "generic", s.Element.Properties.Category);
            }

            // Push lights up again when content changes on a checked layer only.
            Host.Run(() =>
            {
                // A push that just ended leaves the button unlit.
                Assert.False(Vm.PushButtonHighlighted);
                Add(Box(P(0, 0, 0), P(1, 1, 1)), Doc.Layers.FindName("Other"));
                Assert.False(Vm.PushButtonHighlighted);
                Add(Box(P(0, 0, 0), P(1, 1, 1)), Doc.Layers.FindName("Push"));
                Assert.True(Vm.PushButtonHighlighted);
            });
        }

        [Fact]
        public void SecondPushUpdatesTheElementsAndRemovesTheObjectsGoneFromTheLayers()
        {
            Open();
            // Three boxes and a triangle mesh, all on the checked layer; each gets its own change
            // below.
            var (a, b, c, d) = Host.Run(() =>
            {
                Layer push = AddLayer("Push");
                AddLayer("Other");
                Item("Push").IsChecked = true;
                return (Add(Box(P(0, 0, 0), P(1, 1, 1)), push).ToString(), Add(Box(P(2, 0, 0), P(3, 1, 1)), push).ToString(), Add(Box(P(4, 0, 0), P(5, 1, 1)), push).ToString(),
                    Add(MeshOf(P(6, 0, 0), P(7, 0, 0), P(7, 1, 0)), push).ToString());
            });
            Push();
            var first = Pushed(out var p1);
            Host.Run(() =>
            {
                // a is deleted, c moves to the unchecked Other layer, and b is raised by 1 m.
                Doc.Objects.Delete(Guid.Parse(a), true);
                Doc.Objects.FindId(Guid.Parse(c)).Attributes.LayerIndex = Doc.Layers.FindName("Other").Index;
                Doc.Objects.Transform(Guid.Parse(b), Transform.Translation(new Vector3d(0, 0, 1000)), true);
                // A mesh without faces gives no GLB, so its update fails.
                ((Mesh)Doc.Objects.FindId(Guid.Parse(d)).Geometry).Faces.Clear();
            });
            // Only d fails, so the push gives one error notification.
            Assert.True(Push().Single().IsError);
            var second = Pushed(out var p2);

            // The whole push advances the proposal by exactly one revision.
            Assert.Equal(Revision(p1) + 1, Revision(p2));
            Assert.False(second.ContainsKey(a));
            // Neither a's element nor b's old revision remains in the new proposal.
            Assert.DoesNotContain(p2.Children, ch => ch.Urn == first[a].Child.Urn || ch.Urn == first[b].Child.Urn);
            // The element of an object on a layer left out of the push stays, and so does the old one of a failed update.
            Assert.Equal(first[c].Child.Urn, second[c].Child.Urn);
            Assert.Equal(first[d].Child.Urn, second[d].Child.Urn);
            UrnHandling.Components u1 = UrnHandling.ParseElementUrn(first[b].Child.Urn), u2 = UrnHandling.ParseElementUrn(second[b].Child.Urn);
            // An updated element keeps its id and its revision goes up by one, and only that
            // revision stays in the proposal.
            Assert.Equal(u1.Id, u2.Id);
            Assert.Equal(int.Parse(u1.Revision) + 1, int.Parse(u2.Revision));
            Assert.Single(p2.Children, ch => UrnHandling.ParseElementUrn(ch.Urn).Id == u1.Id);
            // b's box now spans 1 to 2 m in Z.
            AssertMesh(second[b], 12, 2, 0, 1, 3, 1, 2);
        }

        [Fact]
        public void PushReportsWhatWasNotSent()
        {
            Open();
            var layer = Host.Run(() => { var l = AddLayer("Push"); Item("Push").IsChecked = true; return l; });
            // A checked layer with no objects gives this message and no push.
            Assert.Equal("No valid objects found on the selected layers.", Push().Single().Body);

            // A mesh without faces gives no GLB: it is listed, the others are sent.
            var (bad, good) = Host.Run(() => (Add(MeshOf(P(0, 0, 0), P(1, 0, 0)), layer), Add(Box(P(0, 0, 0), P(1, 1, 1)), layer)));
            var error = Push().Single();
            Assert.True(error.IsError);
            // Each failed object is listed by layer name and object id; TrimEnd drops the trailing
            // line break.
            Assert.Equal($"Failed to send 1 of 2 changed elements to Forma:{Environment.NewLine}- Push ({bad}): Failed to generate a mesh for this element.", error.Body.TrimEnd());
            Assert.True(Pushed(out _).ContainsKey(good.ToString()));

            // Removing the sent object is a change; then nothing is created, updated or removed.
            Host.Run(() => Doc.Objects.Delete(good, true));
            // This push removes good's element from the proposal.
            Push();
            Assert.False(Pushed(out var before).ContainsKey(good.ToString()));
            // With nothing changed since, no new proposal revision is made, and the URN stays the
            // same.
            Assert.Equal(new[] { "No changes were sent to Forma." }, Push().Select(n => n.Body));
            Assert.Equal(before.Urn, Client.GetLatestProposal(Site, Prop).Urn);

            // No access (the project is not in the EMEA region): the log-in notification.
            Open("https://app.autodeskforma.eu/designmode/pro_push/push-proposal");
            Host.Run(() => { Add(Box(P(0, 0, 0), P(1, 1, 1)), AddLayer("Push")); Item("Push").IsChecked = true; });
            // Here the notification's title is checked, not its body.
            Assert.Equal("No access to this Forma data", Push().Single().Title);
        }

        [Fact]
        public void PushAfterTheProposalChangedOnTheServerGivesThePreconditionMessage()
        {
            Open();
            Host.Run(() => { Add(Box(P(0, 0, 0), P(1, 1, 1)), AddLayer("Push")); Item("Push").IsChecked = true; });
            // The element uploads wait for the shared task slots; another client changes the proposal meanwhile.
            var slots = (SemaphoreSlim)typeof(BasicTaskRunner).GetField("semaphore", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // SemaphoreSlim's private count of waiters; once it is above zero, the push has
            // reached its uploads.
            var waiting = typeof(SemaphoreSlim).GetField("m_waitCount", BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < 6; i++)
                slots.Wait();
            string changed = null;
            var notes = Push(() =>
            {
                try
                {
                    // Polls for up to 60 s, so a push that never reaches the uploads fails the
                    // test instead of hanging.
                    for (var end = DateTime.Now.AddSeconds(60); (int)waiting.GetValue(slots) == 0; Thread.Sleep(20))
                        Assert.True(DateTime.Now < end, "the push did not start its uploads");
                    var p = Client.GetLatestProposal(Site, Prop);
                    var urn = UrnHandling.ParseElementUrn(p.Urn);
                    // Picks the first child whose URN has the given system.
                    Children3 Of(string system) => p.Children.First(ch => UrnHandling.ParseElementUrn(ch.Urn).System == system);
                    // Writes the proposal at its current revision with terrain and base only, as
                    // another client would, and keeps the new URN.
                    changed = Client.Proposal.PutProposalAsync(urn.Id, urn.Revision, Site, new Body2
                    {
                        Terrain = new Terrain2 { Urn = Of("terrain").Urn, Key = Of("terrain").Key },
                        Base = new Base2 { Urn = Of("group").Urn, Key = Of("group").Key },
                    }).Result.Urn;
                }
                finally
                {
                    // Released in finally so the push can go on even if the wait or the write
                    // fails; otherwise Push's wait would time out.
                    slots.Release(6);
                }
            });
            Assert.Equal("Unable to update the Forma proposal because it isn't using the latest version.", notes.Single().Body);
            // The other client's version stays as the latest on the server.
            Assert.Equal(changed, Client.GetLatestProposal(Site, Prop).Urn);
        }
    }
}
