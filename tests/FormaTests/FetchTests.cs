/*
 * Drives the Forma panel end to end in the test host, against proposals of the example site. Each
 * fact opens a new document, points MainVM at a proposal URL, runs the fetch, and then inspects
 * three things: what the display conduits drew, what was baked into blocks, layers and materials,
 * and which notifications were raised. Work on MainVM and the document goes through Host.Run, and
 * Host.WaitFor polls until the view model's background task has ended. MainVM.Instance is a single
 * shared object, so a test that depends on the terrain mode sets it before calling Fetch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FormaRhino;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.UI;
using Forma.Integrate;
using Forma.Proposal;
using FormaTypes;
using Xunit;
using static FormaRhino.Category;

namespace FormaTests
{
    /// <summary>
    /// The panel's fetch, show/hide, bake and terrain-map jobs, driven from MainVM on the UI thread
    /// against the example site.
    /// </summary>
    public class FetchTests
    {
        /// <summary>
        /// A proposal URL is this prefix plus the proposal id, and Fetch waits until
        /// SelectedProposal.Id equals that id, so the last path segment must be the id alone.
        /// </summary>
        const string Site = "https://app.autodeskforma.eu/designmode/pro_example/";

        /// <summary>A new document (prepared by prepare), the URL of the proposal set, and the fetch run to its end.</summary>
        static MainVM Fetch(string proposal = "example-proposal", Action prepare = null)
        {
            Host.SignInPlugIn();
            var vm = Host.Run(() => MainVM.Instance);
            // The new document is opened before prepare runs, so prepare changes the fresh
            // document. Setting Url comes last because it is what leads to the SelectedProposal
            // that the next wait checks.
            Host.Run(() => { RhinoDoc.New(null); prepare?.Invoke(); vm.Url = Site + proposal; });
            // The wait checks the proposal id as well as TaskIsRunning, so an idle state left over
            // from an earlier test cannot end it early.
            Host.WaitFor(() => !vm.TaskIsRunning && vm.SelectedProposal?.Id == proposal);
            // Notifications are cleared just before the fetch, so the assertions see only what
            // this fetch raised and nothing from URL resolution.
            Host.Run(() => { vm.Notifications.Clear(); vm.FetchFromForma(); });
            Host.WaitFor(() => !vm.TaskIsRunning);
            return vm;
        }

        static RhinoDoc Doc => RhinoDoc.ActiveDoc;
        /// <summary>
        /// The draw calls the active view's last redraw recorded: one entry per call, with its
        /// method name, geometry, model transform, colour and material.
        /// </summary>
        static List<(string Method, GeometryBase Geometry, Transform ModelTransform, System.Drawing.Color Color, Rhino.Display.DisplayMaterial Material)> Drawn =>
            Doc.Views.ActiveView.LastDisplay.Drawn;
        /// <summary>
        /// Single throws when a category is missing or listed twice, so every lookup also checks
        /// that the category has exactly one entry.
        /// </summary>
        static CategoryMeshData Item(MainVM vm, Category c) => vm.AllMeshData.Single(d => d.Category == c);
        /// <summary>
        /// SingleOrDefault gives null when no block of that definition name exists, and the tests
        /// use this to show that a bake made nothing.
        /// </summary>
        static InstanceObject Block(string name) => Doc.Objects.OfType<InstanceObject>().SingleOrDefault(o => o.InstanceDefinition.Name == name);
        /// <summary>
        /// For example, Texture("Map", "example-proposal") gives
        /// TerrainMapTexture_example-proposal.jpeg in the temp folder.
        /// </summary>
        static string Texture(string type, string proposal) => Path.Combine(Path.GetTempPath(), $"Terrain{type}Texture_{proposal}.jpeg");

        /// <summary>The terrain mesh as drawn: the finest mesh.</summary>
        static Mesh TerrainMesh => (Mesh)Drawn.OrderBy(d => (d.Geometry as Mesh)?.Faces.Count ?? 0).Last().Geometry;
        /// <summary>
        /// This is the bitmap texture of the first draw entry holding the terrain mesh. That mesh
        /// is the one with the most faces, and non-mesh geometry counts as zero faces.
        /// </summary>
        static Rhino.DocObjects.Texture TerrainTexture => Drawn.First(d => d.Geometry == TerrainMesh).Material.GetBitmapTexture(true);
        static BoundingBox Box(GeometryBase g) => g.GetBoundingBox(true);

        /// <summary>
        /// Projects p along Z onto the terrain with a 0.001 tolerance and returns the hit's Z.
        /// Single throws unless exactly one point comes back.
        /// </summary>
        static double Height(Mesh terrain, Point3d p) =>
            Intersection.ProjectPointsToMeshes(new[] { terrain }, new[] { p }, Vector3d.ZAxis, 0.001).Single().Z;

        [Fact]
        public void FetchPreviewsEveryCategoryOnTheTerrain()
        {
            // File.Delete does nothing when a file is absent. Deleting both textures first makes
            // the later FileName and File.Exists checks prove that this fetch wrote them.
            File.Delete(Texture("Satellite", "example-proposal"));
            File.Delete(Texture("Map", "example-proposal"));
            // Map mode is set before the fetch, so the drawn terrain uses the Map texture, while
            // the Satellite file is still expected on disk.
            Host.Run(() => MainVM.Instance.Settings.TerrainMode = (int)MapMode.Map);
            var vm = Fetch();
            Host.Run(() =>
            {
                // Sorting by enum order makes the check ignore the order in which the categories
                // were loaded.
                Assert.Equal(new[] { Terrain, Buildings, Constraints, Property_boundaries, Roads, Rails, Vegetation, Zones, Parking, Generic },
                    vm.AllMeshData.Select(c => c.Category).OrderBy(c => c).ToArray());
                Assert.All(vm.AllMeshData, c => Assert.True(c.CanBake));
                Assert.DoesNotContain(vm.Notifications, n => n.IsError);
                Assert.Contains(vm.Notifications, n => n.Title == "Open Data Attributions" && n.Body.Contains("Terrain from the Example Mapping Agency"));
                Assert.Contains(vm.Notifications, n => n.Title == "Licensing restrictions" && n.Body.StartsWith("Surrounding building data"));

                // After a fetch the site boundary is the only block in the document, because
                // nothing has been baked yet.
                var site = Assert.Single(Doc.Objects.OfType<InstanceObject>());
                Assert.Equal("FormaSiteBoundary", site.InstanceDefinition.Name);
                Assert.Equal("Forma layers::Site limits", Doc.Layers[site.Attributes.LayerIndex].FullPath);
                // Every category's conduit draws, placed by the site block.
                Assert.Equal(new[]
                {
                    "DrawCurve 150,150,150", "DrawCurve 150,150,150", "DrawCurve 25,25,25", "DrawCurve 255,255,224", "DrawCurve 255,255,224",
                    "DrawMeshShaded 156,156,156", "DrawMeshShaded 255,255,255", "DrawMeshShaded 255,255,255", "DrawMeshShaded 255,255,255",
                    "DrawMeshShaded 255,255,255", "DrawMeshShaded 255,255,255", "DrawMeshShaded 92,202,92", "DrawMeshShaded 92,202,92",
                    "DrawMeshShaded 92,202,92", "DrawMeshShaded 92,202,92", "DrawMeshWires 134,67,107",
                }, Drawn.Select(d => $"{d.Method} {d.Color.R},{d.Color.G},{d.Color.B}").OrderBy(s => s, StringComparer.Ordinal));
                // Every draw call shares the site block's transform, so the previews and the site
                // limit are placed alike.
                Assert.All(Drawn, d => Assert.Equal(site.InstanceXform, d.ModelTransform));

                var terrain = TerrainMesh;
                // The example terrain is drawn with 800 faces.
                Assert.Equal(800, terrain.Faces.Count);
                Assert.Equal(Texture("Map", "example-proposal"), TerrainTexture.FileName);
                Assert.True(File.Exists(Texture("Satellite", "example-proposal")));
                // The thickness: one wall per naked edge segment and a two-triangle floor one unit below.
                var thickness = (Mesh)Drawn.Single(d => d.Material == Drawn.First(t => t.Geometry == terrain).Material && d.Geometry != terrain).Geometry;
                // The single naked-edge polyline is closed, so n points give n − 1 wall segments.
                // With 81 points, for instance, the thickness would have 80 + 2 = 82 faces.
                Assert.Equal(terrain.GetNakedEdges().Single().Count - 1 + 2, thickness.Faces.Count);
                // The floor's lowest Z must be one unit below the terrain's lowest Z, checked to
                // three decimals.
                Assert.Equal(Box(terrain).Min.Z - 1, Box(thickness).Min.Z, 3);

                // Each point of the site-limit polylines must sit on the terrain surface, to three
                // decimals.
                foreach (Curve c in site.InstanceDefinition.GetObjects().Select(o => o.Geometry))
                    Assert.All(((PolylineCurve)c).ToPolyline(), p => Assert.Equal(Height(terrain, p), p.Z, 3));
                // Buildings, trees and the generic element stand on the terrain.
                foreach (var d in Drawn.Where(d => d.Method == "DrawMeshShaded" && d.Material.GetBitmapTexture(true) == null && d.Color.R != 156))
                {
                    // The filter above skips textured meshes, which drops the terrain and its
                    // thickness, and the road (red 156), which is laid above the terrain. Each
                    // remaining mesh must have its lowest Z within 0.1 of the terrain height under
                    // its box centre.
                    var box = Box(d.Geometry);
                    Assert.InRange(box.Min.Z - Height(terrain, box.Center), -0.1, 0.1);
                }
                // Curves lie on the terrain (parking a little above it); the rails stay an open line.
                foreach (var d in Drawn.Where(d => d.Method == "DrawCurve"))
                    Assert.All(((PolylineCurve)d.Geometry).ToPolyline(), p => Assert.Equal(d.Color.B == 224 ? 0.2 : 0, p.Z - Height(terrain, p), 3));
                // The rails are the curve drawn with red 25. Its first point must be (-100, 90)
                // and its last (100, 70), so the line is not closed back onto its start.
                var rails = ((PolylineCurve)Drawn.Single(d => d.Color.R == 25).Geometry).ToPolyline();
                Assert.Equal((-100, 90, 100, 70), (rails.First().X, rails.First().Y, rails.Last().X, rails.Last().Y));
                // The road is a mesh laid half a metre above the terrain.
                var road = (Mesh)Drawn.Single(d => d.Color.R == 156).Geometry;
                Assert.NotEmpty(road.Faces);
                // Each road vertex must be exactly 0.5 above the terrain at its own X and Y, to
                // three decimals.
                Assert.All(road.Vertices, v => Assert.Equal(Height(terrain, v) + 0.5, v.Z, 3));
            });
        }

        [Fact]
        public void RoadAndShapeOutlinesAreClosedRings()
        {
            // CurveData is looked up by name through reflection.
            // CreatePolygonFromClosedLineElement is found with the default (public) binding, while
            // ReadPolygonPoints needs NonPublic | Static.
            var curveData = typeof(MainVM).Assembly.GetType("FormaRhino.CurveData");
            // A loop road (its last point repeats the first) gives two closed offset rings.
            var square = new List<Point2D> { new(0, 0), new(10, 0), new(10, 10), new(0, 10), new(0, 0) };
            // The square's fifth point repeats the first, which makes it a loop road. The returned
            // tuple is unboxed into the two rings.
            var (left, right) = ((List<Point2D>, List<Point2D>))curveData.GetMethod("CreatePolygonFromClosedLineElement").Invoke(null, new object[] { square, 1.0 });
            // Each ring must have five points, with the fifth equal to the first: four corners
            // plus the closing point.
            foreach (var ring in new[] { left, right })
                Assert.Equal((5, ring[0].X, ring[0].Y), (ring.Count, ring[4].X, ring[4].Y));
            // A shape feature without polygon coordinates (here a multipolygon) gives an empty ring.
            var rings = (List<Polyline>)curveData.GetMethod("ReadPolygonPoints", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { new Forma.GeoJson.Feature { Geometry = new Forma.GeoJson.Geometry { MultiPolygonCoordinates = new() } } });
            // The list holds exactly one polyline, and that polyline has no points.
            Assert.Empty(rings.Single());
        }

        [Fact]
        public void MillimetreModelIsScaled()
        {
            // The document is switched to millimetres before the URL is set, so fetched metre
            // values come out scaled by 1000. For example, the terrain edge at -100 becomes
            // -100000, and the site limit at ±80 becomes ±80000.
            Fetch(prepare: () => Doc.ModelUnitSystem = UnitSystem.Millimeters);
            Host.Run(() =>
            {
                var terrain = TerrainMesh;
                Assert.Equal(-100000, Box(terrain).Min.X, 3);
                Assert.Equal(100000, Box(terrain).Max.Y, 3);
                var site = Block("FormaSiteBoundary");
                var limit = ((PolylineCurve)site.InstanceDefinition.GetObjects().Single().Geometry).ToPolyline();
                Assert.All(limit, p => Assert.Equal(80000, Math.Abs(p.X), 3));
                // The site limit must stay on the terrain within 1 mm after scaling.
                Assert.All(limit, p => Assert.InRange(p.Z - Height(terrain, p), -1, 1));
                // The view zooms to the scaled site.
                Assert.Equal(-80000, Doc.Views.ActiveView.ActiveViewport.ZoomExtents.Min.X, 3);
                // Building B, which spans X from 30 to 40 unscaled, must appear at 30000 to 40000.
                Assert.Contains(Drawn, d => Math.Abs(Box(d.Geometry).Min.X - 30000) < 1 && Math.Abs(Box(d.Geometry).Max.X - 40000) < 1);
                var road = (Mesh)Drawn.Single(d => d.Color.R == 156).Geometry;
                // The road's 0.5 offset becomes 500 mm, allowed ±1.
                Assert.All(road.Vertices, v => Assert.InRange(v.Z - Height(terrain, v), 499, 501));
            });
        }

        [Fact]
        public void LockedAndMissingContentIsReportedAndLockedContentIsNotBaked()
        {
            // This proposal has locked terrain and buildings, and some buildings without mesh
            // data.
            var vm = Fetch("variant-proposal");
            Host.Run(() =>
            {
                Assert.Contains(vm.Notifications, n => n.IsError && n.Body == "Some buildings could not be imported - mesh data missing.");
                Assert.Contains(vm.Notifications, n => n.Title == "Licensing restrictions" && n.Body.StartsWith("Terrain and surrounding building data"));
                // Building B loads; the locked terrain is shown as a flat box at its lowest point; the site limit is the terrain's box.
                Assert.Contains(Drawn, d => Box(d.Geometry).Min.X == 30 && Box(d.Geometry).Max.X == 40);
                Assert.Contains(Drawn, d => d.Geometry is Mesh m && m.Faces.Count == 2 && Box(m).Min.X == -100 && Box(m).Max.Z == Box(m).Min.Z);
                // The site limit's minimum Y of -100 matches the flat terrain's box.
                Assert.Equal(-100, Box(Block("FormaSiteBoundary").InstanceDefinition.GetObjects().Single().Geometry).Min.Y, 3);
                // Building B is the only one with a mesh and is not exportable; the flat terrain and its thickness are.
                Item(vm, Buildings).NotifyPropertyChanged("BakeRequested");
                // Raising a BakeRequested property change is how these tests start a bake for a
                // category.
                Item(vm, Terrain).NotifyPropertyChanged("BakeRequested");
                // No buildings block is made, because the only building with a mesh is not
                // exportable.
                Assert.Null(Block("FormaBuildings"));
                // Buildings stay shown because nothing was baked. Baked categories are hidden, as
                // the bake test checks.
                Assert.True(Item(vm, Buildings).Show);
                // The terrain block holds two objects: the flat terrain and its thickness.
                Assert.Equal(2, Block("FormaTerrain").InstanceDefinition.GetObjects().Length);
            });
            Host.Run(() => Assert.Contains(vm.Notifications, n => n.Title == "Export Limitations" && n.Body == "Buildings could not be exported due to licensing resrictions."));
        }

        [Theory]
        [InlineData(ShowMessageResult.Yes)]
        [InlineData(ShowMessageResult.No)]
        public void ContentSentFromThisDocumentIsAddedOnlyWhenConfirmed(ShowMessageResult answer)
        {
            // A generic element and trees sent from objects of this document (their sourceObjectId) in the proposal.
            void SendFromDocument()
            {
                // Builds a new revision of the variant proposal that keeps its first two children
                // as terrain and base. It then adds a generic element and a vegetation element,
                // each backed by the generic-glb blob.
                var client = SignIn.Client();
                var latest = client.GetLatestProposal("pro_example", "variant-proposal");
                var parts = UrnHandling.ParseElementUrn(latest.Urn);
                var body = new Body2
                {
                    Name = latest.Properties.Name,
                    Terrain = new Terrain2 { Urn = latest.Children.First().Urn, Key = "terrain" },
                    Base = new Base2 { Urn = latest.Children.ElementAt(1).Urn, Key = "base" },
                };
                foreach (var category in new[] { "generic", "vegetation" })
                {
                    var element = new CreateElementV2Input
                    {
                        Properties = new Properties { Category = category },
                        Representations = new Dictionary<string, Linked> { ["volumeMesh"] = new Linked { BlobId = "generic-glb", Selection = new Selection { Value = "generic-1" } } },
                    };
                    // Doc.Objects.Add returns the new empty mesh's id. Storing it as
                    // sourceObjectId marks the element as sent from this document.
                    element.Properties.AdditionalProperties["sourceObjectId"] = Doc.Objects.Add(new Mesh(), null).ToString();
                    body.Children.Add(new Children2 { Urn = client.Integrate.CreateElementV2Async("pro_example", element).Result.Urn, Key = category });
                }
                // The new revision is put against the parsed id and current revision of the latest
                // proposal.
                client.Proposal.PutProposalAsync(parts.Id, parts.Revision, "pro_example", body).Wait();
            }
            // Dialogs.Answer is static, so the finally block puts back the default Yes for the
            // tests that follow.
            Dialogs.Answer = answer;
            try
            {
                var vm = Fetch("variant-proposal", SendFromDocument);
                Host.Run(() =>
                {
                    // LastMessage shows that the question about content from this document was
                    // asked.
                    Assert.Contains("originated from Rhino", Dialogs.LastMessage);
                    Assert.Contains(Generic, vm.AllMeshData.Select(c => c.Category));
                    Assert.Contains(Vegetation, vm.AllMeshData.Select(c => c.Category));
                    // Both categories are listed whatever the answer. With Yes, two draw entries
                    // have a box ending at X = 3, and with No there are none.
                    Assert.Equal(answer == ShowMessageResult.Yes ? 2 : 0, Drawn.Count(d => Box(d.Geometry).Max.X == 3));
                });
            }
            finally
            {
                Dialogs.Answer = ShowMessageResult.Yes;
            }
        }

        [Fact]
        public void ShowTogglesTheCategoryPreviewAndRedraws()
        {
            var vm = Fetch();
            Host.Run(() =>
            {
                var all = Drawn.Count;
                var trees = Item(vm, Vegetation);
                trees.Show = false;
                // Hiding the vegetation removes four draw entries, the green (green channel 202)
                // shaded meshes, at once with no explicit redraw. Showing it again brings the
                // count back.
                Assert.Equal(all - 4, Drawn.Count);
                Assert.DoesNotContain(Drawn, d => d.Color.G == 202);
                trees.Show = true;
                Assert.Equal(all, Drawn.Count);
            });
        }

        [Fact]
        public void BakeMakesABlockOnTheCategoryLayerAndHidesThePreview()
        {
            // Satellite mode is set so that the baked terrain material is expected to use the
            // Satellite texture file.
            Host.Run(() => MainVM.Instance.Settings.TerrainMode = (int)MapMode.Satellite);
            var vm = Fetch();
            Host.Run(() =>
            {
                var all = Drawn.Count;
                foreach (var c in new[] { Terrain, Buildings, Constraints })
                    Item(vm, c).NotifyPropertyChanged("BakeRequested");
                var site = Block("FormaSiteBoundary");
                // Each tuple gives a category name, its material's diffuse colour and its
                // transparency. Constraints are expected fully transparent (1).
                foreach (var (name, color, transparency) in new[] { ("Terrain", "255,255,255", 0.0), ("Buildings", "255,255,255", 0), ("Constraints", "134,67,107", 1) })
                {
                    var block = Block("Forma" + name);
                    Assert.Equal("Forma layers::" + name, Doc.Layers[block.Attributes.LayerIndex].FullPath);
                    // Each baked block reuses the site block's transform, so it lands where the
                    // preview was drawn.
                    Assert.Equal(site.InstanceXform, block.InstanceXform);
                    var material = Doc.Materials.FindIndex(block.Attributes.MaterialIndex);
                    Assert.Equal("Forma" + name, material.Name);
                    Assert.Equal(color, $"{material.DiffuseColor.R},{material.DiffuseColor.G},{material.DiffuseColor.B}");
                    Assert.Equal(transparency, material.Transparency);
                    // Every object inside the block must carry the block's material index.
                    Assert.All(block.InstanceDefinition.GetObjects(), o => Assert.Equal(block.Attributes.MaterialIndex, o.Attributes.MaterialIndex));
                    // Baking a category hides its preview (Show becomes false).
                    Assert.False(Item(vm, (Category)Enum.Parse(typeof(Category), name)).Show);
                }
                var terrain = Block("FormaTerrain");
                Assert.Equal(Texture("Satellite", "example-proposal"), Doc.Materials.FindIndex(terrain.Attributes.MaterialIndex).GetTexture(TextureType.Bitmap).FileName);
                Assert.Equal(2, terrain.InstanceDefinition.GetObjects().Length);
                // The terrain block's user strings carry the attribution text and its two URLs,
                // which come from the element's licensing data.
                Assert.Equal("Terrain from the Example Mapping Agency", terrain.Attributes.GetUserString("Attribution"));
                Assert.Equal("https://vendor.example/terrain", terrain.Attributes.GetUserString("Attribution Url"));
                Assert.Equal("https://vendor.example/license", terrain.Attributes.GetUserString("License Url"));
                // Building B is not exportable: only building A is baked.
                var building = Assert.Single(Block("FormaBuildings").InstanceDefinition.GetObjects());
                Assert.Equal(-40, Box(building.Geometry).Min.X, 3);
                // The baked categories' previews are hidden: terrain and thickness, two buildings, the constraint.
                Assert.Equal(all - 5, Drawn.Count);
            });
            // The constraint's attribution must also appear among the notifications.
            Host.Run(() => Assert.Contains(vm.Notifications, n => n.Title == "Open Data Attributions" && n.Body.Contains("Noise zone from the Example Planning Office")));
        }

        [Fact]
        public void TerrainModeIsStoredAndSwitchesTheTexture()
        {
            Host.Run(() => MainVM.Instance.Settings.TerrainMode = (int)MapMode.Satellite);
            var vm = Fetch();
            Host.Run(() =>
            {
                foreach (var (mode, file) in new[] { (MapMode.Map, Texture("Map", "example-proposal")), (MapMode.None, null), (MapMode.Satellite, Texture("Satellite", "example-proposal")) })
                {
                    // The mode is changed on the terrain item, not on the settings object.
                    Item(vm, Terrain).TerrainMode = (int)mode;
                    // A new GeneralSettings reads back the selected mode, which shows that the
                    // change was stored. Ending on Satellite leaves the stored mode as it was set
                    // before Fetch.
                    Assert.Equal(mode, new GeneralSettings().SelectedMapMode);
                    // With MapMode.None the texture is disabled, which the check maps to null.
                    Assert.Equal(file, TerrainTexture.Enabled ? TerrainTexture.FileName : null);
                }
            });
        }
    }
}
