/*
 * Links the active Rhino document to a Forma proposal. It meshes the objects on chosen layers,
 * turns them into GLB blobs and creates or updates Forma elements from them. It can also fetch a
 * proposal's site content into per-category preview data, which can later be shown, hidden,
 * re-textured or baked into block instances. The FormaSiteBoundary block carries the placement
 * between the two worlds: its instance transform is inverted on push and applied on bake, and it
 * is rebuilt on every fetch. PreviousUrnMap remembers, per project, which URN was last sent for
 * each Rhino object or layer id, so a later push updates elements in place and prunes stale ones.
 * The model also forwards document events to the UI and runs the plug-in version check.
 */
using Forma;
using Forma.Elements;
using Forma.Integrate;
using Forma.Proposal;
using FormaRhinoCore;
using static FormaRhinoCore.FormaClient;
using static FormaRhinoCore.Utils;
using FormaTypes;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Geometry.Collections;
using Rhino.Runtime.Notifications;
using Rhino.UI.Controls;
using SharpGLTFWrapper;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Windows.Threading;

using Licensing = FormaRhinoCore.Utils.Licensing;
using Properties = Forma.Integrate.Properties;
using Transform = Rhino.Geometry.Transform;

namespace FormaRhino
{
    public class MainModel
    {
        /// <summary>
        /// Set by CheckForUpdates when an update is found and read by OpenUpdateDownload to hide
        /// the dialog, so it stays null until a check reports an update.
        /// </summary>
        internal Notification UpdateNotification = null;
        /// <summary>
        /// Per project, maps a Rhino object id, or a layer id for a joined layer, to the last URN
        /// sent for it. PushAction uses it to choose between update and create and to find children
        /// that must be removed.
        /// </summary>
        private readonly FormaUrnLookup PreviousUrnMap = new FormaUrnLookup();
        /// <summary>
        /// One preview entry per fetched category. CurveData instances are stored here too.
        /// FetchFromForma fills it, ClearBackgroundPreview disposes and empties it, and the bake,
        /// show/hide and terrain-material calls only act on categories present here.
        /// </summary>
        private readonly Dictionary<Category, MeshData> Meshes = new Dictionary<Category, MeshData>();
        /// <summary>
        /// Used to delay SiteBlockMoved. The tick handler stops the timer before raising the event,
        /// so each start produces a single event one interval after a move of the site block was
        /// seen.
        /// </summary>
        private readonly DispatcherTimer LogSiteMovedTimer = new DispatcherTimer();

        /// <summary>
        /// HttpClient used exclusively for uploading GLB blobs to Forma's storage URL.
        /// </summary>
        private static readonly HttpClient GlbUploadHttpClient = new HttpClient();

        /// <summary>GLBs larger than this (in bytes) are reported to the user before upload.</summary>
        private const long LargeGlbWarningBytes = 90_000_000;

        /// <summary>
        /// Compared by equality against each object's ObjectType inside block definitions, in
        /// AddInstanceGeometry only. Top-level objects use the filter flags in GetAllGeometryAsMesh
        /// instead.
        /// </summary>
        private static readonly ObjectType[] ValidGeometry = new[]
        {
            ObjectType.Surface,
            ObjectType.PolysrfFilter,
            ObjectType.Extrusion,
            ObjectType.Brep,
            ObjectType.Mesh,
            ObjectType.SubD,
        };

        /// <summary>
        /// Resolved on every access, so each method works on whichever document is active at that
        /// moment, and the value can be null when no document is open.
        /// </summary>
        public RhinoDoc Doc => RhinoDoc.ActiveDoc;

        /// <summary>
        /// Fired when the current document is closing.
        /// </summary>
        public event Action DocumentClosing;
        /// <summary>
        /// Fired when a layer is added, modified or deleted.
        /// </summary>
        public event Action LayersChanged;
        /// <summary>
        /// Fired when object is added or removed.
        /// </summary>
        public event Action<Guid> RhinoContentChanged;

        /// <summary>
        /// Fired when a block with the site boundary is moved.
        /// </summary>
        public event Action SiteBlockMoved;

        /// <summary>
        /// The block that holds the site boundary curves. GetSiteTransform reads its instance
        /// transform, CheckIfSiteIsMoved watches it, and AddSiteLimitsBlock replaces it on every
        /// fetch.
        /// </summary>
        internal const string SiteBoundaryBlockName = "FormaSiteBoundary";
        internal const string SiteBoundaryLayer = "Site limits";
        /// <summary>
        /// Parent of every layer made by AddOrGetSmLayer. UpdateLayers leaves it out of the list
        /// offered for pushing, so fetched content is not sent back.
        /// </summary>
        internal const string RootLayerName = "Forma layers";
        /// <summary>
        /// Subscribes to static RhinoDoc events. The public events are raised without a null check,
        /// so the UI must attach handlers to all four before any document activity reaches these
        /// callbacks.
        /// </summary>
        public MainModel()
        {
            LogSiteMovedTimer.Interval = TimeSpan.FromSeconds(1);
            LogSiteMovedTimer.Tick += (s, e) => { LogSiteMovedTimer.Stop(); SiteBlockMoved(); };
            // A transform is only noticed before it happens, which is why the moved event is
            // raised later from the timer rather than from this callback.
            RhinoDoc.LayerTableEvent += RhinoDoc_LayerTableEvent;
            RhinoDoc.BeforeTransformObjects += CheckIfSiteIsMoved;
            RhinoDoc.CloseDocument += (s,e)=> DocumentClosing();
            RhinoDoc.AddRhinoObject += RhinoDoc_AddRhinoObject;
            // Deletions go through the same handler, so listeners get the layer id for both
            // additions and removals.
            RhinoDoc.DeleteRhinoObject += RhinoDoc_AddRhinoObject;
        }
        /// <summary>
        /// Only additions, modifications and deletions raise LayersChanged; every other layer table
        /// event type is ignored.
        /// </summary>
        private void RhinoDoc_LayerTableEvent(object sender, LayerTableEventArgs e)
        {
            if (e.EventType == LayerTableEventType.Added ||
                e.EventType == LayerTableEventType.Modified ||
                e.EventType == LayerTableEventType.Deleted)
                LayersChanged();
        }
        /// <summary>
        /// Converts the object's layer index to the layer's Guid, because listeners identify layers
        /// by unique id.
        /// </summary>
        private void RhinoDoc_AddRhinoObject(object sender, RhinoObjectEventArgs e)
        {
            RhinoContentChanged(LayerUniqueId(e.TheObject.Attributes.LayerIndex));
        }
        /// <summary>
        /// Starts the timer at the first instance of the site boundary block among the transformed
        /// objects and stops scanning, so one transform call starts the timer at most once.
        /// </summary>
        private void CheckIfSiteIsMoved(object sender, RhinoTransformObjectsEventArgs e)
        {
            foreach (var o in e.Objects)
                if (o is InstanceObject inst && inst.InstanceDefinition.Name == SiteBoundaryBlockName)
                {
                    LogSiteMovedTimer.Start();
                    return;
                }
        }

        /// <summary>
        /// Rebuilds vm.Layers from the top-level, non-deleted layers other than the Forma root,
        /// sorted by name. The old items, both top-level and sublayer, are first collected by
        /// unique id so that each new LayerItem can Match against its predecessor.
        /// </summary>
        public void UpdateLayers(MainVM vm)
        {
            // The query is deferred, so the LayerItems are created only when the loop below
            // enumerates it, after vm.Layers has been cleared.
            var newlayers = (from l in Doc.Layers
                             where !(l.IsDeleted) && l.ParentLayerId == Guid.Empty && l.Name != RootLayerName
                             select new LayerItem(l)).OrderBy(l => l.Name);
            // One flat lookup holds parents and children together, so a sublayer can be matched
            // even if its parent has changed.
            var existingLayers = new Dictionary<Guid, LayerItem>();
            foreach (var l in vm.Layers)
            {
                existingLayers[l.UniqueId] = l;
                foreach (var si in l.Items)
                {
                    existingLayers[si.UniqueId] = si;
                }
            }
            // Clearing is safe because the previous items are still referenced by existingLayers
            // for the Match calls below.
            vm.Layers.Clear();
            foreach (var l in newlayers)
            {
                // Each sublayer item is matched against the same flat lookup as its parent.
                l.Match(existingLayers);
                foreach (var si in l.Items)
                    si.Match(existingLayers);
                l.Items.Sort(i => i.Name, true);
                vm.Layers.Add(l);
            }
        }

        /// <summary>
        /// Pushes the chosen layers to the project's proposal. It returns an error text for early
        /// failures, or null once the outcome has been reported through notifications. numGeo
        /// counts the objects and block instances found, including those that produce no mesh. GLB
        /// files are built here one after another; uploads and element create/update calls are
        /// queued as tasks, and their results are paired with sentIds by index.
        /// </summary>
        internal string PushAction(Logging logging, ProjectData Project, List<LayerItem> layers, out int numGeo)
        {
            numGeo = 0;
            // With no site block the transform is the identity, so geometry is sent in model
            // coordinates without any offset.
            GetSiteTransform(Doc, out Transform siteTf);
            siteTf.TryGetInverse(out Transform inv);
            // Model units to metres; in a millimetre model this scales by 0.001.
            var scaleTf = GetScaleTransform(true, out _);
            var client = new Forma.FormaClient(new Authenticator()).WithAuth().WithRegion(Project.DataRegion);
            // The proposal revision is read before meshing; that revision is sent with the final
            // put, which is why a concurrent server change ends in the 412 branch.
            Results latestProp = client.GetLatestProposal(Project.ProjectId, Project.ProposalId);
            if (latestProp == null)
                return $"Failed to get proposal element.";
            // A single writer serves every element in this push, so CreateGlb must only be called
            // from this loop, never from inside the tasks.
            var glb = new Writer();
            // Each entry is added next to exactly one AddTask call, including elements whose GLB
            // failed, so results[i] belongs to sentIds[i].
            var sentIds = new List<Guid> { };
            // Ids whose last stored URN is to be dropped from the proposal: object ids of a joined
            // layer, or the layer id of a layer sent per object. This removes the old element when
            // a layer switches between joined and per-object mode.
            var syncedRhinoChildIds = new HashSet<Guid>();
            // URNs of children to remove from the rewritten child list.
            var oldKeys = new HashSet<string> { };

            var taskRunner = new Forma.BasicTaskRunner(true);
            foreach (var layerItem in layers)
            {
                var category = layerItem.Category.Id;
                // Also adds this layer's object and instance count to numGeo.
                var allMeshes = GetAllGeometryAsMesh(LayerIndex(layerItem.UniqueId), ref numGeo);
                // Some layers (e.g. buildings) produce a large number of small meshes.
                // Rather than create one Forma element per object, consolidate them into a single mesh.
                const int elementsPerLayerLimit = 50;
                // For example, a layer with 51 meshes becomes one element keyed by the layer id,
                // while a layer with 50 meshes gives 50 elements keyed by object id.
                bool joinMeshes = allMeshes.Count > elementsPerLayerLimit;  
                Mesh joinedMesh = joinMeshes ? new Mesh() : null;
                // Objects with an empty mesh are skipped before they are added to
                // syncedRhinoChildIds, so their earlier elements are left alone here.
                for (int i = 0; i < allMeshes.Count; ++i)
                {
                    var (mesh, elemId) = allMeshes[i];
                    // When joining, the last index goes on to export the joined mesh even if its own
                    // mesh has no vertices.
                    if (!mesh.Vertices.Any() && !(joinMeshes && i == allMeshes.Count - 1)) continue;
                    if (joinMeshes)
                    {
                        joinedMesh.Append(mesh);
                        syncedRhinoChildIds.Add(elemId);
                        // When joining, only the last index falls through to export.
                        if (i != allMeshes.Count - 1) continue;
                    }
                    // A joined layer is keyed by the layer's own id in PreviousUrnMap and
                    // sourceObjectId, so the same joined element is updated on every push while
                    // the layer stays above the limit.
                    var meshToExport = joinMeshes ? joinedMesh : mesh;
                    var elementId = joinMeshes ? layerItem.UniqueId : elemId;
                    // Merging duplicate vertices and culling unused ones shrinks the GLB before it
                    // is written.
                    meshToExport.Vertices.CombineIdentical(true, true);
                    meshToExport.Vertices.CullUnused();
                    // The meshes here were built by GetMeshGeometry or AddInstanceGeometry, not
                    // taken from the document. The product applies the inverse site transform
                    // first and then the metre scale, giving Forma site coordinates in metres.
                    meshToExport.Transform(scaleTf * inv);
                    var di = SerializeMesh(meshToExport);
                    var (glbData, glbKey) = CreateGlb(di, glb);
                    // Integer division of the byte count by 1,000,000: for example 120,500,000
                    // bytes is reported as 120MB. Null data skips the warning and fails later in
                    // its task.
                    if (glbData?.Length > LargeGlbWarningBytes)
                    {
                        MainVM.Instance.AddNotification("Warning", $"The mesh generated for '{layerItem.Name}' is very large ({glbData.Length / 1_000_000}MB) and may be slow to upload or fail.");
                    }

                    // Added even when glbData is null, so the index pairing with task results is
                    // kept.
                    sentIds.Add(elementId);
                    // A URN already stored for this element means the element is updated in place.
                    // Its old URN is removed from the child list once the update has returned a
                    // new URN (see the results below).
                    PreviousUrnMap.GetPreviousUrn(Project.ProjectId, elementId, out string elemPreviousUrn);

                    // Joined elements are labelled by layer name alone; separate ones also carry
                    // the object id, so failure messages can point to the object.
                    var elementLabel = joinMeshes ? layerItem.Name : $"{layerItem.Name} ({elemId})";
                    // The task captures only per-iteration locals (bytes, key, ids, label,
                    // category) and no Rhino objects, so each task has its own values.
                    taskRunner.AddTask(() =>
                    {
                        // A failed GLB becomes an error result without any network call.
                        if (glbData == null)
                            return new ElementPushResult { ElementLabel = elementLabel, ErrorMessage = "Failed to generate a mesh for this element." };

                        // The blob must be stored before the element can refer to it by blobId.
                        var (blobId, uploadError, uploadStatus) = UploadGLB(Project, client, glbData);
                        if (blobId == null)
                            return new ElementPushResult { ElementLabel = elementLabel, ErrorMessage = uploadError, StatusCode = uploadStatus };
                        try
                        {
                            // A stored URN means the element already exists in Forma and is
                            // updated, which keeps its identity across pushes; otherwise a new
                            // element is created.
                            if (elemPreviousUrn == null)
                            {
                                // Create new element
                                CreateElementV2Input createElement = new CreateElementV2Input
                                {
                                    Properties = new Properties
                                    {
                                        Category = category,
                                        ElementProvider = FormaConstants.ElementProvider
                                    },
                                    Representations = new Dictionary<string, Linked>
                                    {
                                        ["volumeMesh"] = new Linked
                                        {
                                            Type = LinkedType.Reference,
                                            BlobId = blobId,
                                            Selection = new Selection
                                            {
                                                Type = SelectionType.Glb,
                                                Value = glbKey,
                                            }
                                        }
                                    }
                                };
                                // Records the Rhino object id, or the layer id for a joined layer,
                                // on the Forma element.
                                createElement.Properties.AdditionalProperties["sourceObjectId"] = elementId.ToString();
                                // A missing response leaves Urn null, and that is counted as a
                                // failure when results are read.
                                var response = client.Integrate.CreateElementV2Async(Project.ProjectId, createElement).GetAwaiter().GetResult();
                                return new ElementPushResult { Urn = response?.Urn, ElementLabel = elementLabel };
                            }
                            else
                            {
                                // Update old element
                                UpdateElementV2Input updateElement = new UpdateElementV2Input
                                {
                                    Properties = new Properties2
                                    {
                                        Category = category,
                                        ElementProvider = FormaConstants.ElementProvider
                                    },
                                    Representations = new Dictionary<string, Anonymous2>
                                    {
                                        ["volumeMesh"] = new Anonymous2
                                        {
                                            Type = Forma.Integrate.Type.Reference,
                                            BlobId = blobId,
                                            Selection = new Selection2
                                            {
                                                Type = Selection2Type.Glb,
                                                Value = glbKey,
                                            }
                                        }
                                    }
                                };
                                updateElement.Properties.AdditionalProperties["sourceObjectId"] = elementId.ToString();
                                // The previous URN addresses the element being revised; the
                                // response carries the URN of its new revision.
                                var response = client.Integrate.UpdateElementV2Async(elemPreviousUrn, Project.ProjectId, updateElement).GetAwaiter().GetResult();
                                return new ElementPushResult { Urn = response?.Urn, ElementLabel = elementLabel };
                            }
                        }
                        catch (Exception ex)
                        {
                            // API errors are turned into a message and status code so one failed
                            // element does not stop the others.
                            var info = ApiErrorInfo.From(ex);
                            return new ElementPushResult { ElementLabel = elementLabel, ErrorMessage = info.Message, StatusCode = info.StatusCode };
                        }
                    });

                }

                // GLB creation is done on the main thread as we use an instance of writer for the whole push.
                if (!joinMeshes) {
                    // When a layer is sent per object, its layer id is queued so that any joined
                    // element stored for this layer from an earlier push is removed.
                    syncedRhinoChildIds.Add(layerItem.UniqueId);
                }
            }
            // No objects on any chosen layer; the proposal is not touched.
            if (numGeo == 0)
                return $"No valid objects found on the selected layers.";
            // Objects were found but none produced a mesh with vertices.
            if (sentIds.Count == 0)
                return $"Failed to extract meshes from the geometry on the selected layers.";

            using (new Authenticator.AuthThreadCallSuppress())
            {
                bool changed = false;
                var failedOperations = new List<ElementPushResult>();
                // Results come back indexed like sentIds; the loop below depends on that order.
                var results = taskRunner.GetResults<ElementPushResult>();
                // Create UpdateElementV2 child objects from the mesh operations
                var terrainChild = latestProp.Children?.FirstOrDefault(c => UrnHandling.ParseElementUrn(c.Urn)?.System == "terrain");
                var baseChild = latestProp.Children?.FirstOrDefault(c => UrnHandling.ParseElementUrn(c.Urn)?.System == "group");
                // Copies the remaining children into the request type, keeping their URN, key,
                // transform and name.
                var existingChildren = (latestProp.Children ?? Enumerable.Empty<Forma.Proposal.Children3>()).Where(c => c != terrainChild && c != baseChild).Select(c => new Children2 { Urn = c.Urn, Key = c.Key, Transform = c.Transform, Name = c.Name }).ToList();
                for (int i = 0; i < sentIds.Count; ++i)
                {
                    var id = sentIds[i];
                    var res = results[i];
                    // On success the old URN, if any, is queued for removal and the map is pointed
                    // at the new one, so each id keeps exactly one child in the proposal.
                    var newUrn = res.Urn;
                    // A blank URN means the create or update failed. That element keeps its old
                    // URN mapping and its old child, so the next push retries the same update rather
                    // than creating a duplicate.
                    if (string.IsNullOrWhiteSpace(newUrn))
                    {
                        failedOperations.Add(res);
                        continue;
                    }
                    // Read before StorePreviousUrn overwrites it; this is the revision the new
                    // child replaces.
                    if (PreviousUrnMap.GetPreviousUrn(Project.ProjectId, id, out var updatedUrn))
                        oldKeys.Add(updatedUrn);
                    PreviousUrnMap.StorePreviousUrn(Project.ProjectId, id, newUrn);
                    var components = UrnHandling.ParseElementUrn(newUrn);
                    // The child key joins the parsed id and revision with a dot, for example id
                    // "abc" and revision "3" give "abc.3".
                    var newKey = components.Id + "." + components.Revision;
                    changed = true;
                    existingChildren.Add(new Children2 { Urn = newUrn, Key = newKey, Name = "Sent from Rhino" });
                }
                // Delete previously-synced Rhino-origin children that are no longer in Rhino.
                // Tracked via PreviousUrnMap: every URN we send (create or update) is recorded
                // against the Rhino object's GUID. At push-time we diff that set against what's
                // currently in the document — any missing GUID whose URN is still in the
                // proposal's child list is an orphan and is removed below.
                var trackedGuids = PreviousUrnMap.GetRhinoIds(Project.ProjectId);
                // Any tracked GUID not sent in this push belongs to an object (or joined layer) that
                // has been deleted or gives no mesh any more, or to one on a layer left out of this
                // push. Its last URN is treated as stale and removed from the proposal, except in
                // the last case: objects and layers still in the document on layers that were not
                // pushed keep their elements.
                trackedGuids.ExceptWith(sentIds);
                // Layer ids taken part in this push.
                var pushedLayerIds = layers.Select(l => l.UniqueId).ToHashSet();
                // For example, an object moved from a pushed layer to a layer not pushed is still
                // found in the document, its layer is not in pushedLayerIds, so it leaves the set
                // and its element is kept. A deleted object is not found and no live layer has its
                // id, so it stays in the set and its element is removed.
                trackedGuids.RemoveWhere(id => Doc.Objects.FindId(id) is { } o
                    ? !pushedLayerIds.Contains(LayerUniqueId(o.Attributes.LayerIndex))
                    : Doc.Layers.FindId(id) is { IsDeleted: false } && !pushedLayerIds.Contains(id));
                // Both sources are looked up in PreviousUrnMap below; sent ids are never in this
                // set, so freshly stored URNs are not removed.
                syncedRhinoChildIds.UnionWith(trackedGuids);
                foreach (var id in syncedRhinoChildIds)
                {
                    if (PreviousUrnMap.GetPreviousUrn(Project.ProjectId, id, out var lingeringUrn))
                        oldKeys.Add(lingeringUrn);
                }
                // Walks backwards so RemoveAt does not shift entries that have not been checked
                // yet.
                for (int i = existingChildren.Count - 1; i >= 0; --i)
                {
                    if(oldKeys.Contains(existingChildren[i].Urn))
                    {
                        changed = true;
                        existingChildren.RemoveAt(i);
                    }
                }
                // No element succeeded and nothing was removed, so the proposal is left unchanged.
                if (!changed)
                {
                    MainVM.Instance.AddNotification("Information", "No changes were sent to Forma.");
                    return null;
                }
                var parsedLatest = UrnHandling.ParseElementUrn(latestProp.Urn);
                // Name, terrain and base are carried over from the latest proposal. When there is
                // no terrain or group child, their fields are simply null.
                var newProp = new Body2 { Name = latestProp.Properties?.Name, Terrain = new Terrain2 { Urn = terrainChild?.Urn, Key = terrainChild?.Key, Transform = terrainChild?.Transform, Name = terrainChild?.Name}, Base = new Base2 { Urn = baseChild?.Urn, Key =  baseChild?.Key, Transform =  baseChild?.Transform, Name = baseChild?.Name}, Children = existingChildren };
                // Update proposal children to include new elements                
                try
                {
                    // Sends the revision read at the start, which the server checks against its
                    // current one.
                    client.Proposal.PutProposalAsync(parsedLatest.Id, parsedLatest.Revision, Project.ProjectId, newProp).GetAwaiter().GetResult();
                }
                catch (Forma.Proposal.ApiException aex) when (aex.StatusCode == 412) // Precondition failed, throws where the model has been updated on the server
                {
                    // The proposal changed on the server after it was read at the start of the
                    // push.
                    MainVM.Instance.AddErrorNotification("Unable to update the Forma proposal because it isn't using the latest version.", aex.StatusCode);
                    return null;
                }
                catch (Forma.Proposal.ApiException aex)
                {
                    MainVM.Instance.AddErrorNotification($"Failed to update the Forma proposal with the changes: {aex.Message}", aex.StatusCode);
                    return null;
                }
                // Failures are reported only after the proposal update succeeded. Elements that
                // did succeed have already replaced their children.
                if(failedOperations.Count > 0)
                {
                    // An authentication or permission failure is shown on its own, since it likely
                    // applies to every element.
                    var authFail = failedOperations.FirstOrDefault(f => f.StatusCode == 401 || f.StatusCode == 403);
                    if(authFail != null)
                        MainVM.Instance.AddErrorNotification(authFail.ErrorMessage, authFail.StatusCode);
                    else
                    {
                        // Lists each failed element with its label and message, for example
                        // "Failed to send 2 of 10 changed elements to Forma:" followed by one line
                        // per element.
                        var failureBody = new StringBuilder();
                        failureBody.AppendLine($"Failed to send {failedOperations.Count} of {sentIds.Count} changed elements to Forma:");
                        failedOperations.ForEach(f => failureBody.AppendLine($"- {f.ElementLabel}: {f.ErrorMessage ?? "unknown error"}"));
                        MainVM.Instance.AddErrorNotification(failureBody.ToString(), null);
                    }
                }
                else
                    MainVM.Instance.AddNotification("Information", "All geometry was sent to Forma. Refresh to see the changes.");

                // Null tells the caller that any outcome has already been shown to the user.
                return null;
            } // End AuthThreadCallSuppress scope
        }

        /// <summary>
        /// Result of a single element create/update operation
        /// executed on a worker thread in PushAction.
        /// </summary>
        private class ElementPushResult
        {
            /// <summary>
            /// Null when the create or update failed; PushAction treats a blank value as failure.
            /// </summary>
            public string Urn;
            public string ElementLabel;
            public string ErrorMessage;
            /// <summary>
            /// HTTP or API status code when known; 401 and 403 pick the single authentication
            /// message.
            /// </summary>
            public int? StatusCode;
        }

        /// <summary>
        /// Requests an upload link for the GLB blob and uploads its bytes directly to storage.
        /// </summary>
        /// <returns>The blobId on success, otherwise an error message and the HTTP status code.</returns>
        private (string BlobId, string ErrorMessage, int? StatusCode) UploadGLB(ProjectData Project, Forma.FormaClient client, byte[] glbData)
        {
            // Works in two steps: ask Forma for an upload link, then PUT the bytes to the link's
            // URL with the shared HttpClient. On success it returns the link's blobId with a null
            // error; every failure returns a null blobId, which the caller checks first.
            try
            {
                // Requests an upload link for the project.
                var uploadLink = client.Integrate.GetUploadLinkAsync(Project.ProjectId).GetAwaiter().GetResult();
                // Both the blob id and the URL are needed: one for the element reference, the
                // other for the upload.
                if (uploadLink?.BlobId == null || uploadLink.Url == null)
                    return (null, "Forma did not return an upload link for the mesh.", null);

                using var content = new ByteArrayContent(glbData);
                content.Headers.ContentType = new MediaTypeHeaderValue("model/gltf-binary");
                // Blocks the calling task until the storage response arrives.
                var storageResponse = GlbUploadHttpClient.PutAsync(uploadLink.Url, content).GetAwaiter().GetResult();
                // Non-success storage responses report their numeric code and reason phrase, for
                // example "(403 Forbidden)".
                if (!storageResponse.IsSuccessStatusCode)
                    return (null, $"Uploading the mesh failed ({(int)storageResponse.StatusCode} {storageResponse.ReasonPhrase}).", (int)storageResponse.StatusCode);

                return (uploadLink.BlobId, null, null);
            }
            catch (Exception ex)
            {
                var info = ApiErrorInfo.From(ex);
                return (null, info.Message, info.StatusCode);
            }
        }

        /// <summary>
        /// Adds the geometry to the writer, writes a GLB file, reads it back into memory and
        /// deletes the file. The key returned by WriteGLB is used as the Glb selection value of the
        /// element's volumeMesh. Any failure, or an empty file, gives (null, null).
        /// </summary>
        private (byte[] GlbData, string ChildKey) CreateGlb(MeshGeometry geom, Writer gltfCaller)
        {
            string file;
            string child;
            try
            {
                // A null geometry still writes whatever the writer already holds.
                if (geom != null)
                {
                    gltfCaller.AddFace(geom.Verts, geom.Faces); // might throw if something goes wrong
                }

                (file, child) = gltfCaller.WriteGLB();
            }
            catch (Exception)
            {
                return (null, null);
            }
            byte[] glbData = null;
            try
            {
                // A read failure leaves glbData null, which gives (null, null) at the end.
                glbData = System.IO.File.ReadAllBytes(file);
            }
            catch { }
            // The temporary file is deleted even when reading failed; a failed delete is ignored.
            try
            {
                System.IO.File.Delete(file);
            }
            catch { }
            return glbData == null || glbData.Length == 0 ? (null, null) : (glbData, child);
        }

        /// <summary>
        /// Flat buffers for the writer: Verts holds x, y, z per vertex and Faces holds three vertex
        /// indices per triangle.
        /// </summary>
        private class MeshGeometry
        {
            /// <summary>
            /// Set by SerializeMesh for meshes that are not closed.
            /// </summary>
            public bool DoubleSided;
            public List<double> Verts = new List<double>();
            public List<uint> Faces = new List<uint>();
        }

        /// <summary>
        /// Takes the instance transform of the first reference of the site boundary block. With no
        /// block, or no instance of it, this returns false with the identity: PushAction still goes
        /// on, while BakeCategory refuses to bake.
        /// </summary>
        public static bool GetSiteTransform(RhinoDoc doc, out Transform siteTf)
        {
            var inst = doc?.InstanceDefinitions?.Find(SiteBoundaryBlockName)?
                .GetReferences(0).FirstOrDefault();
            if (inst == null)
            {
                siteTf = Transform.Identity; return false;
            }
            siteTf = inst.InstanceXform;
            return true;
        }

        /// <summary>
        /// Union of the world bounding boxes of the instance's sub-objects that have geometry; it
        /// is used to zoom to a newly placed site block.
        /// </summary>
        private BoundingBox GetBlockExtents(InstanceObject inst)
        {
            var bBox = BoundingBox.Empty;
            foreach (var item in inst.GetSubObjects().Where(item => item.Geometry != null))
                bBox.Union(item.Geometry.GetBoundingBox(false));
            return bBox;
        }

        /// <summary>
        /// Lowest vertex Z, or 0 for a mesh without vertices.
        /// </summary>
        private static double GetElevation(Mesh mesh)
        {
            if (!mesh.Vertices.Any()) return 0;
            return mesh.Vertices.Select(v => v.Z).Min();
        }

        /// <summary>
        /// Flattens a mesh into MeshGeometry. Each quad is split along its A–C diagonal, so quad
        /// (0,1,2,3) gives triangles (0,1,2) and (0,2,3).
        /// </summary>
        private static MeshGeometry SerializeMesh(Mesh joinedMesh)
        {
            var geom = new MeshGeometry();
            // Vertices are single precision and are widened to double here.
            foreach (var v in joinedMesh.Vertices)
            {
                geom.Verts.Add(v.X);
                geom.Verts.Add(v.Y);
                geom.Verts.Add(v.Z);
            }

            foreach (var f in joinedMesh.Faces)
            {
                geom.Faces.Add((uint)f.A);
                geom.Faces.Add((uint)f.B);
                geom.Faces.Add((uint)f.C);
                if (f.IsQuad)
                {
                    // as far as glb goes, we need to generate a triangle from A,C,D as the faces has to be triangulated
                    geom.Faces.Add((uint)f.A);
                    geom.Faces.Add((uint)f.C);
                    geom.Faces.Add((uint)f.D);
                }
            }
            // An open mesh has visible back faces, so it is marked double-sided.
            if (!joinedMesh.IsClosed)
            {
                geom.DoubleSided = true;
            }

            return geom;
        }

        // Thread based tasks can't include Rhino objects, so get layer id here and pass it in
        private int LayerIndex(Guid uniqueId)
        {
            // The id must belong to a layer in the current document; the index is what the object
            // filters and the task-free code below need.
            return Doc.Layers.FindId(uniqueId).Index;
        }

        /// <summary>
        /// The inverse of LayerIndex, used for event arguments and for the push-time orphan check.
        /// </summary>
        private Guid LayerUniqueId(int layerIndex)
        {
            return Doc.Layers[layerIndex].Id;
        }
        /// <summary>
        /// Meshes every top-level surface, extrusion, Brep, mesh and SubD on the layer, then every
        /// block instance on it, paired with the source object's id. Objects whose conversion gives
        /// null are dropped, and instances whose layer-filtered content has no vertices are
        /// dropped; top-level meshes without vertices are kept and skipped later by PushAction.
        /// </summary>
        private List<(Mesh m, Guid id)> GetAllGeometryAsMesh(int layerIndex, ref int numGeo)
        {
            var settings = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.Surface | ObjectType.Extrusion |
                                         ObjectType.Brep | ObjectType.Mesh | ObjectType.SubD,
                LayerIndexFilter = layerIndex,
                DeletedObjects = false
            };
            // Only objects whose own layer index matches are found, so sublayers are not included.
            var objs = Doc.Objects.FindByFilter(settings);
            var meshes = new List<(Mesh mh, Guid id)>();
            foreach (var o in objs)
            {
                var mesh = GetMeshGeometry(o.Geometry);
                if (mesh != null)
                {
                    FixMeshOrientation(mesh);
                    meshes.Add((mesh, o.Id));
                }
            }
            settings = new ObjectEnumeratorSettings
            {
                ObjectTypeFilter = ObjectType.InstanceReference,
                LayerIndexFilter = layerIndex,
                DeletedObjects = false
            };
            var blocks = Doc.Objects.FindByFilter(settings);
            // Counts every object found, whether or not it meshed.
            numGeo += objs.Length + blocks.Length;
            foreach (var block in blocks)
            {
                // The layer index is passed on because only the block contents that sit on this
                // same layer are meshed.
                var mesh = AddInstanceGeometry(block as InstanceObject, layerIndex);
                if (mesh != null && mesh.Vertices.Count > 0)
                    meshes.Add((mesh, block.Id));
            }
            return meshes;
        }

        /// <summary>
        /// Builds a new Mesh for each supported type, so the caller can weld, transform and flip it
        /// without touching document geometry. Breps and extrusions use the default analysis
        /// meshing parameters, and unsupported types return null.
        /// </summary>
        private static Mesh GetMeshGeometry(GeometryBase geo)
        {
            Mesh meshOut = null;
            // Brep meshing gives one mesh per face, and they are appended into a single mesh.
            if (geo is Brep brep)    //Is a Brep?
            {
                var mesh = Mesh.CreateFromBrep(brep, MeshingParameters.DefaultAnalysisMesh);
                if (mesh != null)
                {
                    meshOut = new Mesh();
                    meshOut.Append(mesh);
                }
            }
            else if (geo is Extrusion extrusion)    //Is an Extrusion?
            {
                var b = extrusion.ToBrep();
                if (b != null)
                {
                    var mesh = Mesh.CreateFromBrep(b, MeshingParameters.DefaultAnalysisMesh);
                    if (mesh != null)
                    {
                        meshOut = new Mesh();
                        meshOut.Append(mesh);
                    }
                }
            }
            else if (geo is SubD subd)  //Is a SubD?
            {
                //Convert to mesh
                meshOut = Mesh.CreateFromSubD(subd, 5);
            }
            else if (geo is Surface surf)//Is a surface?
            {
                // Surfaces are meshed with the default settings of CreateFromSurface.
                meshOut = Mesh.CreateFromSurface(surf);//Just do the usual
            }
            else if (geo is Mesh mesh)   //Is a Mesh?
            {
                //Copy the mesh
                meshOut = new Mesh();
                // Meshes are copied so the document's mesh is never altered.
                meshOut.CopyFrom(mesh);
            }
            return meshOut;
        }

        /// <summary>
        /// Collects the mesh geometry of a block instance and its nested instances.
        /// </summary>
        /// <param name="instance">The instance we're getting mesh geometry from</param>
        /// <param name="layerIndex">We know we've got this, and it saves looking it up each time</param>
        /// <param name="mesh">An existing mesh to append this and all sub-objects, if null create a new one</param>
        /// <param name="transform">We've already extracted the transform, so pass it in</param>
        /// <returns>A mesh containing all the mesh patches from this and all the sub-objects. Null means no object geometry was found.</returns>
        private Mesh AddInstanceGeometry(InstanceObject instance, int layerIndex, Mesh mesh = null, Transform transform = default(Transform))
        {
            // Returns null only when there is no instance or definition; otherwise it returns a
            // mesh that may have no vertices, which callers check. An unset transform argument
            // becomes the identity.
            var definition = instance?.InstanceDefinition;
            if (definition == null) return null;
            if (transform == default(Transform))
            {
                transform = Transform.Identity;
            }
            // Outer transform times this instance's transform: the instance's placement is applied
            // first. For example, a nested block moved by (0,5,0) inside a block moved by (10,0,0)
            // ends up moved by (10,5,0).
            var objTransform = transform * instance.InstanceXform;
            if (mesh == null)
            {
                mesh = new Mesh();
            }
            foreach (var obj in definition.GetObjects())
            {
                // A nested instance is itself an InstanceReference, not in ValidGeometry, so only
                // its recursion adds geometry.
                if (obj is InstanceObject iObj)
                {
                    // Nested blocks append into the same mesh. Their own objects are filtered by
                    // layerIndex, just as the outer block's objects are.
                    AddInstanceGeometry(iObj, layerIndex, mesh, objTransform);
                }
                // Block contents on another layer are ignored. For example, an instance on layer A
                // whose contents sit on layer B adds nothing for layer A.
                if (obj.Attributes.LayerIndex == layerIndex && ValidGeometry.Contains(obj.ObjectType))
                {
                    var meshObj = GetMeshGeometry(obj.Geometry);
                    if (meshObj != null)
                    {
                        FixMeshOrientation(meshObj);
                        meshObj.Transform(objTransform);
                        mesh.Append(meshObj);
                    }
                }
            }
            return mesh;
        }

        /// <summary>
        /// Divides each point by the count before summing, so an empty list returns the origin with
        /// no division.
        /// </summary>
        private static Point3d PointAverage(IList<Point3f> items)
        {
            var res = Point3d.Origin;
            int cnt = items.Count;
            // Points are widened to double before division.
            foreach (var p in items)
            {
                res += (new Point3d(p)) / cnt;
            }
            return res;
        }

        /// <summary>
        /// Flips the face orientation when the normals point inward. It samples vertices, sums
        /// their distances from the vertex average, and compares that with the summed distances of
        /// the same vertices moved one unit along their normals. If the moved points are closer to
        /// the centre overall, the normals face inward.
        /// </summary>
        private void FixMeshOrientation(Mesh mesh)
        {
            // Normals are unified and recomputed first so the sampled normals are consistent and
            // unit length.
            mesh.UnifyNormals();
            mesh.Normals.ComputeNormals();
            MeshVertexList verts = mesh.Vertices;
            int vertsCount = verts.Count;
            // Mesh orientation is important to decide if an object is overhead (e.g. tree canopy) or below (terrain)
            // Choose a number of vertices, and create a new offset mesh some distance along their normals (outwards). Overhead objects will then have a lower average elevation.
            int numSamples = vertsCount / 10; // 10% of vertices
            // For example, 2000 vertices give 200 samples, 500 vertices give 80 samples, and 30
            // vertices give all 30.
            if (numSamples < 80)
                numSamples = vertsCount < 80 ? vertsCount : 80; // Too few vertices, just pick them all
            // The average of all vertices, not just the sampled ones, is used as the centre.
            var vertMid = PointAverage(verts);
            // The same indices select both the vertices and their normals, so Zip pairs each
            // vertex with its own normal.
            int[] indices = Utils.SelectKItems(Enumerable.Range(0, vertsCount).ToList(), numSamples);
            var items = indices.Select(i => verts[i]);
            var normals = indices.Select(i => mesh.Normals[i]);
            // Vector between the bounding box center
            double dist1 = items.Sum(v => vertMid.DistanceTo(v));
            //New offset mesh vertices
            double dist2 = items.Zip(normals, (v, n) => vertMid.DistanceTo(v + n)).Sum();
            // Only the face orientation is flipped; the vertex and face normal arrays are left as
            // they are.
            if (dist1 > dist2)
            {
                // Original mesh is wrongly oriented, flip it
                mesh.Flip(false, false, true);
            }
        }

        /// <summary>
        /// Disposes each preview entry before clearing the dictionary, so no stale display data
        /// survives a refetch.
        /// </summary>
        internal void ClearBackgroundPreview(bool redraw = false)
        {
            foreach (var mesh in Meshes.Values)
                mesh.Dispose();
            Meshes.Clear();
            if (redraw)
                Doc?.Views?.ActiveView?.Redraw();
        }

        /// <summary>
        /// Replaces the preview with the proposal's site content. It returns an empty string when
        /// there are no errors, one error message as it stands, or a header followed by every
        /// message. Each category that got data adds one CategoryMeshData to newCategoryData, even
        /// if that category also reported an error.
        /// </summary>
        internal string FetchFromForma(ProjectData proj, List<CategoryMeshData> newCategoryData)
        {
            // Cleared first, so a failed fetch leaves no previous preview on screen.
            ClearBackgroundPreview();
            if (proj == null)
            {
                return "Invalid Forma URL.";
            }
            // SiteInfo is disposed when this method returns, after all categories have been built
            // from it.
            using var info = GetSiteInformation(proj);
            if (info == null)
            {
                return "Unable to get proposal info";
            }
            // Metres to model units. isIdentity is true only for metre models, and it later
            // decides whether to zoom to the site.
            info.ScaleTf = GetScaleTransform(false, out bool isIdentity);
            string terrainUrn = null;
            // The terrain is loaded from the blob id of its volumeMesh representation; without one
            // there is no terrain and nothing is projected onto it.
            if (info.Terrain?.Representations != null)
            {
                info.Terrain.Representations.TryGetValue("volumeMesh", out Representation terrainWithBlob);
                terrainUrn = terrainWithBlob?.BlobId;
            }
            // Null when there is no terrain; AddSiteLimitsBlock and the curve categories then keep
            // their points as they are.
            TerrainData terrain = null;
            if (terrainUrn != null)
            {
                terrain = new TerrainData(proj.DataRegion, info, terrainUrn, proj);
                Meshes[Category.Terrain] = terrain;
            }
            // The site block is rebuilt before the categories, so its transform is in place by the
            // time any bake reads it.
            AddSiteLimitsBlock(info, isIdentity, terrain);
            bool baseLayers = false;
            // When the proposal holds content that came from Rhino, the user may decline it, and
            // FromChildElements then skips those children.
            if (info.MayHaveDuplicateGeometry)
            {
                // Answering No sets baseLayers, which FromChildElements uses to skip those children.
                if (Rhino.UI.Dialogs.ShowMessage($"Some of the fetched Forma content originated from Rhino. Would you still like to add it to your project?{Environment.NewLine}{Environment.NewLine}Note that this might lead to duplicate geometry.", "Duplicate Content", Rhino.UI.ShowMessageButton.YesNo, Rhino.UI.ShowMessageIcon.Question) == Rhino.UI.ShowMessageResult.No)
                    baseLayers = true;
            }

            MeshData bdg = null;
            // Each category is only created when the site has elements of that kind, so absent
            // categories never appear in Meshes or newCategoryData.
            if (info.Buildings.Any())
            {
                bdg = new MeshData(Color.White);
                bdg.FromChildElements(info, Category.Buildings, baseLayers);
                Meshes[Category.Buildings] = bdg;
            }

            // Vegetation and constraints - these ones are colours
            if (info.Trees.Any())
            {
                // Categories built from child elements each get their own display colour.
                var trees = new MeshData(Color.FromArgb(92, 202, 92));
                trees.FromChildElements(info, Category.Vegetation, baseLayers);
                Meshes[Category.Vegetation] = trees;
            }

            if (info.Constraints.Any())
            {
                var constr = new MeshData(Color.FromArgb(134, 67, 107), 1);
                Meshes[Category.Constraints] = constr;
                constr.FromChildElements(info, Category.Constraints, baseLayers);
            }
            // Curve based geometry
            if(info.Roads.Any())
            {
                // Roads are kept as a mesh. The temporary CurveData is disposed as soon as
                // FromRoadData has converted it, draped over the terrain when there is one.
                var roads = new MeshData(Color.FromArgb(156, 156, 156), transparency: 0);
                Meshes[Category.Roads] = roads;
                // The colour argument is the default colour because only the converted mesh is
                // displayed.
                using (var curveData = new CurveData(info, default(System.Drawing.Color), Category.Roads, curveThickness: 1))
                    roads.FromRoadData(curveData, terrain, info.ScaleTf);
            }

            if (info.Rails.Any())
                Meshes[Category.Rails] = new CurveData(info, System.Drawing.Color.FromArgb(25, 25, 25), Category.Rails, terrain, 10);

            if (info.Boundaries.Any())
                Meshes[Category.Property_boundaries] = new CurveData(info, System.Drawing.Color.FromArgb(150, 150, 150), Category.Property_boundaries, terrain, 1);

            if (info.Zones.Any())
            {
                Meshes[Category.Zones] = new CurveData(info, System.Drawing.Color.FromArgb(150, 150, 150), Category.Zones, terrain, 3);
            }

            if (info.Parking.Any())
                Meshes[Category.Parking] = new CurveData(info, Color.LightYellow, Category.Parking, terrain, 2);

            if (info.Generic.Any())
            {
                var generic = new MeshData(Color.White);
                Meshes[Category.Generic] = generic;
                generic.FromChildElements(info, Category.Generic, baseLayers);
            }
            // Licence records from all categories are deduplicated with the equality comparer, so
            // each distinct licence produces at most one notification.
            foreach(var data in from l in Meshes.Values.SelectMany(m => m.Licensing.Values).ToHashSet(new LicensingEqualityComparer())
                select HandleLicensingDataForLoad(l))
            {
                // Item1 is the notification title and Item2 its text; an empty text means there is
                // nothing to show.
                if (!string.IsNullOrWhiteSpace(data.Item2))
                    MainVM.Instance.AddNotification(data.Item1, data.Item2);
            }
            // Reported after all categories are built, so blocked terrain and blocked buildings
            // share one message.
            NotifyOnExportLimitations(terrain, bdg, info);
            Doc.Views.ActiveView.Redraw();
            List<string> errors = new List<string>();
            // Empty or blank messages are ignored when collecting errors.
            foreach (var m in Meshes)
            {
                newCategoryData.Add(new CategoryMeshData(m.Key));
                string errMsg = m.Value?.ErrorMessage;
                if (!string.IsNullOrWhiteSpace(errMsg))
                    errors.Add(errMsg);
            }
            if (errors.Count == 0)
                return "";
            if (errors.Count == 1)
                return errors[0];
            StringBuilder errMsgFull = new StringBuilder();
            errMsgFull.AppendLine("Multiple errors occurred:");
            errors.ForEach(e=>errMsgFull.AppendLine(e));
            return errMsgFull.ToString();
        }

        /// <summary>
        /// Draws the site limits as polylines in a FormaSiteBoundary block on the site limits
        /// layer. The limits are scaled to model units and projected onto the terrain when there is
        /// one. The definition keeps the curves where they are, and the instance transform moves
        /// their common centre to the origin. That instance transform is the site transform that
        /// push inverts and bake applies.
        /// </summary>
        private void AddSiteLimitsBlock(SiteInfo siteInfo, bool notScaled, TerrainData terrainData)
        {
            // The layer is created under the Forma root if it is missing.
            var layer = AddOrGetSmLayer(SiteBoundaryLayer, SiteBoundary, RootLayerName, SiteBoundaryPlotWeight);
            var siteLimitAttrs = new ObjectAttributes() { LayerIndex = layer.Index, };
            var polylines = new List<PolylineCurve>();
            var allPlotsBounds = BoundingBox.Empty;
            // Each site limit becomes its own polyline, and their combined bounds give the centre
            // used below.
            foreach (var l in siteInfo.SiteLimits)
            {
                // Points arrive in metres and are converted to model units before any projection.
                var pointsArray = siteInfo.ScaleTf.TransformList(l);
                if (terrainData != null) // project points to terrain if we have a terrain
                    pointsArray = terrainData.ProjectPoints(pointsArray);
                var crv = new PolylineCurve(pointsArray);
                polylines.Add(crv);
                allPlotsBounds.Union(crv.GetBoundingBox(false));
            }

            // For example, bounds centred at (500,300,12) give a translation of (-500,-300,-12).
            Vector3d dist = new Vector3d(allPlotsBounds.Center);
            //Reverse the vector. Now it is a translation vector that you can use to move
            //geometry back to put its center on the origin
            dist.Reverse();
            //Create a transform based on it
            var xLimBlock = Transform.Translation(dist);

            // Every curve in the block gets the same layer attributes.
            var attributes = Enumerable.Repeat(siteLimitAttrs, polylines.Count);
            // An earlier block's placement is kept so the user's own moves or rotations survive a
            // refetch.
            var prevBlock = Doc.InstanceDefinitions.Find(SiteBoundaryBlockName);
            if (prevBlock != null)
            {
                // Preserve the position of an existing block as there's no way to know what is manually articulated versus an artifact
                // of the Forma bounds and orientation (getting it to origin puts the original xform of the block into the xform column)
                var inst = prevBlock?.GetReferences(0).FirstOrDefault();
                if (inst != null)
                {
                    // Rotation and X/Y come from the old instance transform.
                    var prevTf = inst.InstanceXform;
                    var prevBounds = BoundingBox.Empty;
                    foreach (RhinoObject obj in prevBlock.GetObjects())
                        prevBounds.Union(obj.Geometry.GetBoundingBox(false));
                    prevBounds.Transform(prevTf);
                    // World height of the old block's centre.
                    var prevTranslation = prevBounds.Center.Z;
                    // We've already got the translation in the Z as the plots are all off the ground.
                    // What we want to do here is replace the translation in X and Y with the old block translations.
                    xLimBlock = prevTf;
                    // Sets the Z translation so the new centre sits at the old height; for
                    // example, a new centre Z of 12 and an old world centre Z of 0 give M23 = -12.
                    xLimBlock.M23 = dist.Z + prevTranslation;
                }
                // The old definition is removed so the name can be reused for the new definition.
                Doc.InstanceDefinitions.Delete(prevBlock);
            }
            // The base point is the origin, so the instance transform alone places the curves.
            var indx = Doc.InstanceDefinitions.Add(SiteBoundaryBlockName, "Site boundary loaded from Forma", Point3d.Origin, polylines, attributes);
            // Insert an instance of the site boundary block into the model and get its id
            var rhino_id = Doc.Objects.AddInstanceObject(indx, xLimBlock, siteLimitAttrs);
            // Zooms only for models not in metres; then the block extents are shown.
            if (!notScaled && Doc.Objects.FindId(rhino_id) is InstanceObject inst2)
            {
                var extents = GetBlockExtents(inst2);
                Doc.Views.ActiveView.ActiveViewport.ZoomBoundingBox(extents);
            }
        }

        /// <summary>
        /// Fetches the proposal's element tree with a 60-second timeout and fills a new SiteInfo
        /// from it; it returns null when the fetch gives nothing.
        /// </summary>
        private static SiteInfo GetSiteInformation(ProjectData project)
        {
            var client = new Forma.FormaClient(new Authenticator()).WithAuth().WithRegion(project.DataRegion).WithTimeout(60);
            var children = SiteTreeFetcher.Fetch(client, project.ProjectId, project.ProposalId);
            if (children == null) return null;
            var info = new SiteInfo();
            children.Populate(info);

            return info;
        }

        /// <summary>
        /// Builds a single sentence about data that could not be loaded because of licensing. For
        /// example, blocked terrain together with blocked buildings reads "Terrain and surrounding
        /// building data could not be extracted…".
        /// </summary>
        private void NotifyOnExportLimitations(TerrainData terrainData, MeshData bdgData, SiteInfo info)
        {
            var issues = "";
            // Only an explicit false blocks the terrain; a missing licence record does not.
            if(terrainData?.terrainLicensing?.Exportable == false)
            {
                issues += "Terrain ";
            }
            
            if (info.ElementsBlockedByLicenseRestrictions)
            {
                issues = issues.Length == 0 ? "Surrounding building data" : issues + "and surrounding building data";
            }

            // Nothing blocked, so nothing is shown.
            if (issues.Length == 0) return;

            issues += " could not be extracted from Forma due to export restrictions or attribution requirements from their data providers that can not currently be satisfied.";
            MainVM.Instance.AddNotification("Licensing restrictions", issues);

        }
            
        /// <summary>
        /// With inverse true, the transform scales model units to metres (push); with inverse
        /// false, metres to model units (fetch). For millimetres that is 0.001 and 1000
        /// respectively; a metre model gets the identity with isIdentity left true.
        /// </summary>
        private Transform GetScaleTransform(bool inverse, out bool isIdentity)
        {
            isIdentity = true;
            var currUnit = Doc.ModelUnitSystem;
            if (currUnit == UnitSystem.Meters)
            {
                return Transform.Identity;
            }
            isIdentity = false;
            // Scaling is about the world origin, so it must come after the site transform is
            // removed on push.
            return inverse ? Transform.Scale(Point3d.Origin, RhinoMath.UnitScale(currUnit, UnitSystem.Meters)) :
                Transform.Scale(Point3d.Origin, RhinoMath.UnitScale(UnitSystem.Meters, currUnit));
        }

        /// <summary>
        /// Bakes a fetched category as one block instance placed by the site transform, so it lines
        /// up with the site boundary. It returns false when the category is absent, has no
        /// geometry, no site block exists, or every item is blocked by licensing.
        /// </summary>
        public bool BakeCategory(CategoryMeshData cd)
        {
            if (!Meshes.TryGetValue(cd.Category, out var d))
                return false;
            // Held for the whole bake so the category's geometry cannot change while it is read.
            lock (d.ThreadLock)
            {
                var geo = d.AllGeometry();
                // Baking needs the site block; without it the content could not be placed.
                var hasTf = GetSiteTransform(Doc, out var siteTf);
                if (geo == null || !hasTf) return false;
                // A layer named after the category, under the Forma root, in the category's
                // display colour.
                var layer = AddOrGetSmLayer(cd.Name, d.DisplayColor);
                string instanceDefName = "Forma" + cd.Name;
                string instanceDefDesc = $"{cd.Name} loaded from Forma";
                var licensing = d.Licensing;
                // A bake replaces any earlier definition of the same name, so repeated bakes leave
                // one definition.
                var idef = Doc.InstanceDefinitions.Find(instanceDefName);

                if (idef != null) Doc.InstanceDefinitions.Delete(idef);

                var toBake = new List<GeometryBase>();
                var licenseData = new HashSet<Licensing>(new LicensingEqualityComparer());
                // Null entries in the category's geometry are skipped.
                foreach (var g in geo.Where(g => g != null))
                {
                    licensing.TryGetValue(g, out var l);

                    // Items without a licence record count as exportable.
                    if (l?.Exportable ?? true)
                    {
                        toBake.Add(g);
                        licenseData.Add(l);
                    }
                }

                if (toBake.Count == 0)
                {
                    MainVM.Instance.AddNotification("Export Limitations", cd.Name + " could not be exported due to licensing resrictions.");
                    return false;
                }

                // The material is found by name and reused, so repeated bakes do not add a new
                // material each time.
                var mIdx = Doc.Materials.Find(instanceDefName, true);
                if (mIdx == -1) mIdx = Doc.Materials.Add();
                var mat = Doc.Materials.FindIndex(mIdx);
                mat.DiffuseColor = d.Material.Diffuse;
                mat.Transparency = d.Material.Transparency;
                mat.Name = instanceDefName;
                // The texture is applied only when the category's material provides one.
                var tex = d.Material.GetBitmapTexture(true);
                if (tex != null)
                {
                    mat.SetTexture(tex, TextureType.Bitmap);
                }
                // Writes the colour, transparency, name and texture back to the document's
                // material table.
                Doc.Materials.Modify(mat, mIdx, true);
                // Meshes are welded and their coplanar faces merged before they are stored in the
                // definition.
                var xformedObjects = CleanGeometry(toBake);
                var attributes = new ObjectAttributes { LayerIndex = layer.Index, MaterialIndex = mIdx, MaterialSource = ObjectMaterialSource.MaterialFromObject };
                var idIndex = Doc.InstanceDefinitions.Add(instanceDefName, instanceDefDesc, Point3d.Origin, xformedObjects,
                    Enumerable.Repeat(attributes, xformedObjects.Count));
                // The instance uses the site transform, which maps site coordinates back to where
                // the site block sits in the model.
                var rhinoId = Doc.Objects.AddInstanceObject(idIndex, siteTf, attributes);
                // Each distinct licence is recorded against the new instance; a returned message
                // is shown as a notification.
                foreach (var licenseElem in licenseData)
                {
                    var commitResult = HandleLicensingDataForExport(Doc, licenseElem, rhinoId);
                    if (!string.IsNullOrWhiteSpace(commitResult.Item2))
                        MainVM.Instance.AddNotification(commitResult.Item1, commitResult.Item2);
                }

                return true;
            }
        }
        /// <summary>
        /// Welds each mesh at a 3 degree angle and merges coplanar faces within 3 degrees, in
        /// place. Other geometry passes through unchanged.
        /// </summary>
        private List<GeometryBase> CleanGeometry(List<GeometryBase> geo)
        {
            return geo.Select(g =>
            {
                if (g is Mesh m1)
                {
                    m1.Weld(RhinoMath.ToRadians(3));
                    m1.MergeAllCoplanarFaces(RhinoMath.ToRadians(3));
                }

                return g;
            }).ToList();
        }
        /// <summary>
        /// Toggles the category's visibility; the view is redrawn even when the category is not
        /// loaded.
        /// </summary>
        internal void ShowHideCategory(Category c)
        {
            if (Meshes.TryGetValue(c, out var d))
            {
                d.Enabled = !d.Enabled;
            }
            Doc.Views.ActiveView.Redraw();
        }

        /// <summary>
        /// False for categories not fetched or not yet built.
        /// </summary>
        internal bool CanBakeCategory(Category c)
        {
            return Meshes.TryGetValue(c, out var d) && d.Constructed;
        }

        /// <summary>
        /// Heavier plot weight for millimetre models, for example 1000 instead of 10.
        /// </summary>
        private double SiteBoundaryPlotWeight
        {
            get
            {
                var currUnit = Doc.ModelUnitSystem;
                return (currUnit == UnitSystem.Millimeters) ? 1000 : 10;
            }
        }

        /// <summary>
        /// Makes sure the site limits layer and its Forma root exist.
        /// </summary>
        internal void AddStandardLayers()
        {
            AddOrGetSmLayer(SiteBoundaryLayer, SiteBoundary, RootLayerName, SiteBoundaryPlotWeight);
        }

        /// <summary>
        /// Display colour of the site limits layer.
        /// </summary>
        readonly Color SiteBoundary = Color.FromArgb(207, 171, 174);

        /// <summary>
        /// Returns the layer at the path root::name when it exists. Otherwise it finds or creates
        /// the root by name, then either moves an existing layer with the same name under it or
        /// creates the layer with the given colour and plot weight. A moved layer keeps its own
        /// colour and plot weight.
        /// </summary>
        internal Rhino.DocObjects.Layer AddOrGetSmLayer(string n, Color c,
            string rootLayName = RootLayerName, double plotWeight = -1.0)
        {
            // For example, "Forma layers::Site limits".
            var fullLayerPath = rootLayName + "::" + n;

            var layers = Doc.Layers;
            // -1 means no layer exists at that full path.
            var existingLayerIndex = layers.FindByFullPath(fullLayerPath, -1);

            if(existingLayerIndex != -1)
            {
                return layers.FindIndex(existingLayerIndex);
            }
            // Get the parent layer
            var parentLayer = layers.FindName(rootLayName);
            // The root is created only when no layer of that name is found.
            if (parentLayer == null)
            {
                var rootIndex = Doc.Layers.Add(new Layer { Name = rootLayName });
                parentLayer = Doc.Layers[rootIndex];
            }

            // A layer with this name anywhere in the table is taken and reparented rather than
            // duplicated.
            var child = Doc.Layers.FindName(n);
            if (child != null)
            {
                child.ParentLayerId = parentLayer.Id;
                return child;
            }
            else
            {
                var idx = Doc.Layers.Add(new Layer { Name = n, Color = c, ParentLayerId = parentLayer.Id, PlotWeight = plotWeight  });
                return Doc.Layers[idx];
            }           
        }

        /// <summary>
        /// GetVersionCheck queries the Forma API for a version check.
        /// </summary>
        /// <param name="logging">Logging instance.</param>
        /// <returns>If update is available true/false, and version to update to</returns>
        private static VersionCheckResult GetVersionCheck(Logging logging, string addin, Version version)
        {
            // Asks the add-in service about this version. A null result and an exception are both
            // reported to the user and return null; the add-in label reads "Plug-in" for "rhino"
            // and "Add-in" otherwise.
            try
            {
                VersionCheckResult versionCheck = AddInServiceClient
                    .CheckVersionAsync(addin, version)
                    .GetAwaiter()
                    .GetResult();

                if (versionCheck == null)
                {
                    var addinStr = (addin == "rhino") ? "Plug-in" : "Add-in";
                    logging.ReportErrorToUser($"Version check for {addin} {version} returned no result", "Update Check Failed", $"Unable to verify that the {addinStr} meets the minimum version requirements.", Severity.Error);
                }
                return versionCheck;
            }
            catch (Exception ex)
            {
                logging.ReportErrorToUser(ex, "Update Check Failed", "Unable to verify that the Plug-in meets the minimum version requirements.");
                return null;
            }
        }

        /// <summary>
        /// CheckForUpdates gets information about any updates and notifies the user
        /// when an update is available or required.
        /// </summary>
        /// <param name="vm">The UI View Model.</param>
        internal void CheckForUpdates(MainVM vm)
        {
            // Runs the version check and, for the two statuses handled, shows a notification whose
            // Download button opens the update page and sets the view model's update flags. Any
            // other status does nothing.
            using var logger = new Logging();
            // The logger is disposed when this method returns.
            VersionCheckResult versionCheck = GetVersionCheck(logger, "rhino", vm.version);
            // A null result means the failure was already reported by GetVersionCheck.
            if (versionCheck == null)
            {
                // Version check already reported any API failure without blocking the UI.
                return;
            }

            switch (versionCheck.Status)
            {
                case "UPDATE_AVAILABLE":
                    // Version parts are joined with dots, for example [2,1,0] gives "2.1.0".
                    vm.NewVersion = string.Join(".", versionCheck.LatestVersion.Select(i => i.ToString()));
                    UpdateNotification = new Notification()
                    {
                        Message = $"Version {vm.NewVersion} is available on Food4Rhino. Click Download to open the app page and update via Rhino Package Manager. Close Rhino before installing.",
                        SeverityLevel = Notification.Severity.Message,
                        Description = $"Forma for Rhino {vm.NewVersion} is now available.",
                        Title = "Forma Update Available",
                        ConfirmButtonTitle = "Download",
                        CancelButtonTitle = "Close",
                        ButtonClicked = OpenUpdateDownload,
                    };
                    NotificationCenter.Notifications.Add(UpdateNotification);
                    vm.HasUpdates = true;
                    break;

                // Same as an optional update, but also sets the mandatory flag.
                case "MUST_UPDATE":
                    vm.NewVersion = string.Join(".", versionCheck.LatestVersion.Select(i => i.ToString()));
                    UpdateNotification = new Notification()
                    {
                        Message = $"To connect to Forma, install Forma Plug-in {vm.NewVersion} from Food4Rhino. Click Download to open the app page. Close Rhino before installing.",
                        SeverityLevel = Notification.Severity.Message,
                        Description = $"You must update Forma Plug-in for Rhino to version {vm.NewVersion}.",
                        Title = "Mandatory Forma Plug-in Update Available",
                        ConfirmButtonTitle = "Download",
                        CancelButtonTitle = "Close",
                        ButtonClicked = OpenUpdateDownload,
                    };
                    NotificationCenter.Notifications.Add(UpdateNotification);
                    vm.HasUpdates = true;
                    // Marks the update as required in the view model.
                    vm.HasMandatoryUpdate = true;
                    break;
            }
        }

        /// <summary>
        /// Acts only on the confirm button: it closes the notification and opens the download page.
        /// It relies on UpdateNotification having been set by CheckForUpdates.
        /// </summary>
        internal void OpenUpdateDownload(ButtonType bt = ButtonType.Confirm)
        {
            if (bt == ButtonType.Confirm)
            {
                UpdateNotification.HideModal();
                Utils.ShellExecuteUrl(InstallDistribution.GetUpdateDownloadUrl());
            }
        }

        /// <summary>
        /// Force the terrain to refresh the material, e.g. if the option has changed by the user but the model hasn't
        /// yet been reloaded. Required as a separate call as there's no check to see if it's the current terrain already applied.
        /// </summary>
        /// <param name="mode">The terrain colouring mode the user has chosen</param>
        internal void UpdateTerrainMaterial(MapMode mode)
        {
            // Only applies when a terrain was fetched and its entry is a TerrainData; otherwise
            // nothing changes.
            if (!Meshes.TryGetValue(Category.Terrain, out var terrain)) return;
            if (terrain is TerrainData td)
            {
                td.SwitchTexture(mode);
            }
        }


    }
}
