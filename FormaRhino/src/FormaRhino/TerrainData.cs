/*
 * Builds a Rhino terrain from a GLB blob: parses vertices and flat triangle indices into a mesh,
 * scales it with the site transform, and derives a flat bounding-rectangle mesh that TerrainMesh
 * returns instead when the terrain licensing is not exportable. The constructor runs in a fixed
 * order: licensing lookup, parse, faces, the flat mesh, Constructed, scaling, normals, Enabled,
 * textures, and then the thickness skirt under ThreadLock. The satellite and map textures are
 * downloaded once and cached as JPEG files next to the saved document or in the temp folder, and
 * SwitchTexture swaps between them on the shared material. ProjectPoints and ProjectCurve drape
 * geometry onto the full terrain mesh by shooting rays upward in Z from below it.
 */
using Forma;
using static FormaRhinoCore.FormaClient;
using FormaTypes;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows;

using Authenticator = FormaRhinoCore.FormaClient.Authenticator;

namespace FormaRhino
{
    internal class TerrainData : MeshData
    {
        Mesh terrainMesh;
        Mesh basicMesh;
        Mesh terrainThickness;
        internal FormaRhinoCore.Utils.Licensing terrainLicensing;

        Rhino.DocObjects.Texture MapTexture = null;
        Rhino.DocObjects.Texture SatelliteTexture = null;
        public Mesh TerrainMesh
        {
            get
            {
                // A null licensing counts as not exportable, so basicMesh is returned; basicMesh
                // is only built when the terrain is not exportable, so it is null for exportable
                // terrain.
                if (!(terrainLicensing?.Exportable ?? false))
                    return basicMesh;
                else
                    return terrainMesh;
            }
            set { terrainMesh = value; }
        }

        public override List<GeometryBase> AllGeometry()
        {
            // terrainThickness stays null when the build stops early or the mesh has no naked
            // edge, so the list can hold a null entry.
            return new List<GeometryBase>() { TerrainMesh, terrainThickness };
        }

        /// <summary>
        /// The data of the terrain
        /// </summary>
        /// <param name="dataRegion">Data region of the project</param>
        /// <param name="info">Site information</param>
        /// <param name="blobId">Id of the terrain GLB blob</param>
        /// <param name="project">Project data</param>
        public TerrainData(string dataRegion, SiteInfo info, string blobId, FormaRhinoCore.ProjectData project) : base(Color.White)
        {
            // Disable while building
            Enabled = false;
            terrainLicensing = FormaRhinoCore.Utils.GetLicensingData(info.Terrain, "Terrain");

            terrainMesh = new Mesh();
            Licensing[terrainMesh] = terrainLicensing;

            var (vertices, normals, triangles, error) = info.Caller.ParseGLBToMesh(blobId, true);
            if (error != null)
            {
                // Returning here leaves Constructed and Enabled false and the mesh empty, so
                // Dispose later does nothing for this instance.
                ErrorMessage = "The terrain failed to load. " + error;
                return;
            }

            if (terrainMesh == null) terrainMesh = new Mesh();

            //Add the vertices to the mesh
            terrainMesh.Vertices.AddVertices(vertices.Select(p => new Point3d(p.X, p.Y, p.Z)));

            //Add the triangles (faces) to the mesh
            List<MeshFace> faces = new List<MeshFace>();
            // triangles is a flat index list read three at a time, e.g. [0,1,2, 2,1,3] gives faces
            // (0,1,2) and (2,1,3).
            for (int i = 0; i < triangles.Count; i += 3)
            {
                faces.Add(new MeshFace((int)triangles[i], (int)triangles[i + 1], (int)triangles[i + 2]));
            }
            terrainMesh.Faces.AddFaces(faces);

            // construct the basic mesh
            if (!terrainLicensing.Exportable)
            {
                // The rectangle is taken in unscaled GLB coordinates and set at the lowest Z;
                // vertices X 0..100, Y 0..50 and lowest Z 2 give corners (0,0,2), (100,0,2),
                // (100,50,2) and (0,50,2), split into two triangles along the 0-2 diagonal.
                var minX = vertices.Min(p => p.X);
                var maxX = vertices.Max(p => p.X);
                var minY = vertices.Min(p => p.Y);
                var maxY = vertices.Max(p => p.Y);
                var minZ = vertices.Min(p => p.Z);

                basicMesh = new Mesh();
                // The flat stand-in is exportable, as the thickness is.
                Licensing[basicMesh] = new() { Exportable = true, DataType = "Terrain" };

                // add the vertices
                basicMesh.Vertices.AddVertices(
                    new[]
                    {
                        new Point3d(minX, minY, minZ),
                        new Point3d(maxX, minY, minZ),
                        new Point3d(maxX, maxY, minZ),
                        new Point3d(minX, maxY, minZ),
                    });

                // add the faces
                basicMesh.Faces.AddFaces(
                    new[]
                    {
                        new MeshFace(0, 1, 2),
                        new MeshFace(0, 2, 3),
                    });

                // transform the mesh
                basicMesh.Transform(info.ScaleTf);

                // recalculate mesh normals
                basicMesh.Normals.ComputeNormals();
                // The flat mesh is scaled by the same ScaleTf as the full terrain, so both end up
                // in the same model space.
                basicMesh.FaceNormals.ComputeFaceNormals();
            }

            // Set before the remaining steps so that Dispose releases the meshes even if a later
            // step throws.
            Constructed = true;

            terrainMesh.Transform(info.ScaleTf);

            // Set normals for the Mesh
            if (vertices.Count == normals?.Count)
            {
                // Supplied normals are used only when there is exactly one per vertex; they are
                // added after the transform, so they are taken as given.
                terrainMesh.Normals.AddRange(normals.Select(p => new Vector3f((float)p.X, (float)p.Y, (float)p.Z)).ToArray());
            }
            // If the normals count doesn't match, recalculate them to avoid faulty display
            else
            {
                terrainMesh.Normals.ComputeNormals();
            }

            // Needed to render display in Rhino
            terrainMesh.FaceNormals.ComputeFaceNormals();

            // Enable after working off thread
            Enabled = true;

            PrepareTextures(dataRegion, info, project);

            lock(ThreadLock)
                GenerateTerrainThickness(info.ScaleTf);
        }

        private void GenerateTerrainThickness(Transform scaleTf)
        {
            // Only the first naked-edge polyline is used; a mesh without open boundaries yields no
            // skirt and terrainThickness stays null.
            var edge = TerrainMesh.GetNakedEdges()?.FirstOrDefault();
            if (edge == null)
                return;

            // create a mesh block below the mesh sides
            // generate one mesh per edge segment to get the thickness
            // fill in the middle of the mesh
            // don't worry about adjacent faces not connecting
            var bbox = TerrainMesh.GetBoundingBox(false);
            // The base sits one unit below the lowest terrain point, scaled by the X scale of the
            // transform; min Z 5 with M00 0.001 gives depth 4.999.
            var depth = bbox.Min.Z - 1 * scaleTf.M00;

            terrainThickness = new Mesh();
            Licensing[terrainThickness] = new() { Exportable = true, DataType="Terrain" };
            // Consecutive edge points form segments; each one becomes a vertical wall between the
            // edge and the depth plane.
            var lastPt = edge![0];
            foreach (var pt in edge.Skip(1))
            {
                // create the top line
                var topLn = new LineCurve(lastPt, pt);

                // create the bottom line
                var projPt = new Point3d(pt.X, pt.Y, depth);
                // The bottom line lies directly below the top line at depth, so the straight loft
                // between them is a vertical quad.
                var bottomLn = new LineCurve(new Point3d(lastPt.X, lastPt.Y, depth), projPt);

                // construct a mesh - unroll edges
                var block = Mesh.CreateFromBrep(Brep.CreateFromLoft(new[] { topLn, bottomLn },
                    Point3d.Unset, Point3d.Unset, LoftType.Straight, false).FirstOrDefault(), MeshingParameters.DefaultAnalysisMesh);
                // Walls whose loft produced no mesh are skipped rather than stopping the skirt.
                if (block != null)
                    terrainThickness.Append(block);

                lastPt = pt;
            }

            // create the blockout floor
            var corners = bbox.GetCorners();
            // The floor covers the whole bounding-box footprint at depth, closing the underside of
            // the skirt.
            var minX = corners.Min(p => p.X);
            var maxX = corners.Max(p => p.X);
            var minY = corners.Min(p => p.Y);
            var maxY = corners.Max(p => p.Y);

            var floorMesh = new Mesh();
            floorMesh.Vertices.AddVertices(
                new[]
                {
                    new Point3d(minX, minY, depth),
                    new Point3d(maxX, minY, depth),
                    new Point3d(maxX, maxY, depth),
                    new Point3d(minX, maxY, depth),
                });

            // add the faces
            floorMesh.Faces.AddFaces(
                new[]
                {
                    new MeshFace(0, 1, 2),
                    new MeshFace(0, 2, 3),
                });

            terrainThickness.Append(floorMesh);
            // Merges coincident vertices shared by adjacent walls and the floor, then drops
            // vertices no face uses, before normals are computed.
            terrainThickness.Vertices.CombineIdentical(true, true);
            terrainThickness.Vertices.CullUnused();
            terrainThickness.Normals.ComputeNormals();
            terrainThickness.FaceNormals.ComputeFaceNormals();
        }

        private void PrepareTextures(string dataRegion, SiteInfo info, FormaRhinoCore.ProjectData project)
        {
            // texture mapping
            var bb = TerrainMesh.GetBoundingBox(false);
            // Planar mapping over the bounding box stretches one image across the full XY extent
            // of the terrain.
            var mapping = TextureMapping.CreatePlaneMapping(
                Plane.WorldXY,
                new Interval(bb.Min.X, bb.Max.X),
                new Interval(bb.Min.Y, bb.Max.Y),
                new Interval(bb.Min.Z, bb.Max.Z));
            TerrainMesh.SetTextureCoordinates(mapping, Transform.Identity, false);

            // generate the textures
            var srid = GetSrid(info.Terrain?.Properties);
            var bbox = FormaRhinoCore.Utils.GetBbox(info.Terrain?.Properties);
            // Each request returns null on failure, which leaves that texture null; SwitchTexture
            // then shows a disabled texture for that mode.
            var satelliteImage = GetTerrainImage(dataRegion, srid, bbox, project, true);
            if (!string.IsNullOrWhiteSpace(satelliteImage))
                SatelliteTexture = new Rhino.DocObjects.Texture() { FileName = satelliteImage, Enabled = true };

            var osm = GetTerrainImage(dataRegion, srid, bbox, project, false);
            if (!string.IsNullOrWhiteSpace(osm))
                MapTexture = new Rhino.DocObjects.Texture() { FileName = osm, Enabled = true };

            // Applies the currently selected map mode as soon as the textures exist.
            SwitchTexture(MainVM.Instance.Settings.SelectedMapMode);
        }

        public void SwitchTexture(MapMode mode)
        {
            Rhino.DocObjects.Texture tex = null;
            // Any mode other than Satellite or Map, or a mode whose image failed to load, falls
            // through to a disabled texture, which clears the image from the material.
            switch(mode)
            {
                case MapMode.Satellite:
                    tex = SatelliteTexture;
                    break;
                case MapMode.Map:
                    tex = MapTexture;
                    break;
            }
            // none
            if(tex == null)
                tex = new Rhino.DocObjects.Texture() { Enabled = false };

            Material.SetBitmapTexture(tex, true);
            // Redraws the active view so the change is visible at once; this needs an active
            // document with an active view.
            Rhino.RhinoDoc.ActiveDoc.Views.ActiveView.Redraw();
        }

        private string GetTerrainImage(string dataRegion, string srid, List<List<double>> bbox, FormaRhinoCore.ProjectData project, bool isSatellite)
        {
            var terrainTextureTypeName = isSatellite ? "Satellite" : "Map";
            // The name is keyed by texture type and proposal id, so each proposal gets one
            // satellite and one map image per folder.
            var textureFileName = $"Terrain{terrainTextureTypeName}Texture_{project.ProposalId}.jpeg";
            // An unsaved document has no path, and any directory that IsDirectoryWritable rejects
            // is replaced by the temp folder.
            var directoryInSaveLocation = Rhino.RhinoDoc.ActiveDoc.Path is string p ?
                System.IO.Path.GetDirectoryName(p) :
                null;

            directoryInSaveLocation = FormaRhinoCore.Utils.IsDirectoryWritable(directoryInSaveLocation) ? directoryInSaveLocation : System.IO.Path.GetTempPath();
            var texturePath = System.IO.Path.Combine(directoryInSaveLocation, textureFileName);

            // An existing file is reused without downloading, so an image is fetched only once per
            // proposal and folder.
            if(System.IO.File.Exists(texturePath))
                return texturePath;

            try
            {
                var task = Forma.TerrainTextureClient.GetImageBytesAsync(dataRegion,
                    srid,
                    bbox,
                    project.ProjectId,
                    isSatellite,
                    new Authenticator());
                // Blocks on the async download; any exception, including one wrapped by Wait,
                // lands in the catch and yields null.
                task.Wait();
                var textureBytes = task.Result;

                if(textureBytes == null)
                    return null;

                return WriteTextureImage(textureBytes, texturePath);
            }
            catch
            {
                return null;
            }
        }

        private static string GetSrid(Forma.Elements.Properties properties)
        {
            if(FormaRhinoCore.Utils.TryGetAdditionalProperty(properties, "geoReference", out var geoReferenceProperty) &&
                geoReferenceProperty.ValueKind == System.Text.Json.JsonValueKind.Object &&
                geoReferenceProperty.TryGetProperty("srid", out var sridProperty))
            {
                // The srid may be stored as text or as a number; a number such as 4326 is returned
                // as "4326".
                if(sridProperty.ValueKind != System.Text.Json.JsonValueKind.Number)
                    return sridProperty.GetString();
                else
                    return sridProperty.GetInt64().ToString();
            }
            else
            {
                return null;
            }
        }

        private static string WriteTextureImage(byte[] rawTextureBytes, string texturePath)
        {
            try
            {
                // Bytes that do not convert to an Image give null, and converter exceptions are
                // caught below.
                if (new ImageConverter().ConvertFrom(rawTextureBytes) is not Image image)
                    return null;
                // Ties the decoded image to a using so it is disposed on every return path.
                using var decoded = image;

                if (image.Width == 0 || image.Height == 0)
                {
                    return null;
                }
                else
                {
                    using Image converted = new Bitmap(image);
                    // The image is copied into a new Bitmap and re-encoded as JPEG;
                    // FileMode.Create overwrites any file at the path.
                    using var fileStream = new System.IO.FileStream(texturePath, System.IO.FileMode.Create);
                    converted.Save(fileStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                    fileStream.Flush();
                    return texturePath;
                }
            }
            catch
            {
                return null;
            }
        }

        /* The following method is used to obtain better land snaps in Rhino.
         * Instead of using the ClosestPoint method, it pushes up points to find
         * the next point on the mesh in Z.
         */
        internal Point3d[] ProjectPoints(Point3d[] pts)
        {
            // project the points relative to the z position of the site
            // faster than attempting to find closest point
            // needed since sometimes we are intended to be below the terrain with obstructions
            if (terrainMesh == null)
                return pts;

            var minPtZ = terrainMesh.GetBoundingBox(false).Min.Z;
            var zPos = minPtZ - 1;
            var ptList = new Point3d[pts.Length];
            var meshList = new[] { terrainMesh };
            var ptArray = new[] { new Point3d() };
            var offset = 0.1;
            for (int i = 0; i < pts.Length; i++)
            {
                var pt = pts[i];
                ptArray[0] = new Point3d(pt.X, pt.Y, zPos);
                var ray = Vector3d.ZAxis;

                // 0.1 is the projection tolerance passed to Rhino, in model units.
                var ptPrj = Intersection.ProjectPointsToMeshes(meshList, ptArray, ray, offset);
                if (ptPrj == null || ptPrj.Length == 0)
                {
                    // With no hit, the Z of the closest mesh point is used while X and Y are kept.
                    var cPt = terrainMesh.ClosestPoint(ptArray[0]);
                    ptList[i] = new Point3d(pt.X, pt.Y, cPt.Z);
                    continue;
                }

                // The first returned point is taken as the hit for this input point.
                ptList[i] = ptPrj[0];
            }

            return ptList;
        }

        // projects a curve onto the terrain mesh
        internal Polyline ProjectCurve(PolylineCurve c, double offset, double unitsScale, bool closeCurve = true)
        {
            // translation in z
            var vec = new Vector3d(0, 0, offset);
            // The Z offset is applied last, after projection, so the curve floats that far above
            // the surface.
            var transform = Transform.Translation(vec);

            // just offset if no mesh
            if (terrainMesh == null)
            {
                // Without a mesh the curve is only lifted by the offset.
                var pl1 = c.ToPolyline();
                pl1.Transform(transform);
                return pl1;
            }

            var minZ = terrainMesh.GetBoundingBox(false).Min.Z;
            // All points are flattened to this Z before projection; terrain min Z 20 and curve min
            // Z 30 give -11.
            var projectionBase = (minZ - c.GetBoundingBox(false).Min.Z) * 1.1;
            var pts = new List<Point3d>(c.ToPolyline().Select(p => new Point3d(p.X, p.Y, projectionBase)));

            // Densifies the curve so no segment is longer than 10 model-scaled units, e.g. with
            // unitsScale 1 two points 25 apart get points inserted at 10 and 20, leaving segments
            // of 10, 10 and 5.
            var maxSegLength = 10 * unitsScale; // use the model unit scale here
            var maxSegLengthSqrd = maxSegLength * maxSegLength;
            var i = 1;
            while (true)
            {
                if (i == pts.Count)
                    break;

                var idx = i - 1;
                // Short segments advance the index; for long ones a point is inserted one step
                // along the segment, and the remainder is checked again on the next pass.
                if (pts[i].DistanceToSquared(pts[idx]) <= maxSegLengthSqrd)
                {
                    ++i;
                    continue;
                }

                var vect = pts[i] - pts[idx];
                vect.Unitize();
                pts.Insert(i, pts[idx] + vect * maxSegLength);
                ++i;
            }

            // project the points in z
            var ray = Vector3d.ZAxis;
            var offsetVal = 0.1 * unitsScale; // use the model unit scale here

            // The densified points are projected upward onto the full mesh; when nothing comes
            // back, null is returned.
            var pPrj = Intersection.ProjectPointsToMeshes(new[] { terrainMesh }, pts, ray, offsetVal);

            if (pPrj == null || pPrj.Length == 0)
                return null;

            var pl = new Polyline(pPrj);
            pl.Transform(transform);

            // needs to be greater then deviation depending on units
            var maxSegLengthDev = 0.05 * unitsScale; // use the model unit scale here
            // Simplifies the draped polyline within this deviation, so many of the points added on
            // flat ground go away again.
            pl.ReduceSegments(maxSegLengthDev);

            // A closed result is made by repeating the first point at the end.
            if (closeCurve && !pl.IsClosed)
                pl.Add(pl[0]);

            return pl;
        }

        public override void Dispose()
        {
            // Instances whose build stopped before Constructed was set release nothing here,
            // including their licensing entries.
            if (!Constructed)
                return;
            terrainMesh?.Dispose();
            terrainMesh = null;
            basicMesh?.Dispose();
            basicMesh = null;
            terrainThickness?.Dispose();
            terrainThickness = null;
            // Removes the licensing entries of all meshes this terrain registered, then disables
            // it.
            Licensing.Clear();
            Enabled = false;
        }
    }
}
