/*
 * Static helpers used across the plug-in. They read and write the clipboard on a separate STA
 * thread, parse a design-mode URL into region, project and proposal, and find Rhino objects from
 * Grasshopper outputs. The licensing helpers read element metadata into a Licensing record through
 * GetLicensingData; the two Handle methods then turn that record into instance user strings and
 * dialog text. Further helpers build Rhino geometry from bounding boxes and point triangles, and
 * SelectKItems draws a random sample.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;

using Grasshopper.Kernel.Types;

using Forma.Elements;

using FormaTypes;
using System.Diagnostics;
using System.Text.Json;
using System.IO;

using MessageBox = System.Windows.MessageBox;
using Transform = Rhino.Geometry.Transform;

namespace FormaRhinoCore
{
	public static class Utils
	{
		/// <summary>
		/// A single generator is shared across the process, so repeated calls in quick succession
		/// do not reuse the same time-based seed.
		/// </summary>
		private static readonly Random rand = new();

		private const string DeployedHostEU = "https://app.autodeskforma.eu";
		private const string DeployedHostUS = "https://app.autodeskforma.com";

		public static void SetClipboardContent(string s)
		{
			// Blank or whitespace text is ignored, and the clipboard keeps its current content.
			if (string.IsNullOrWhiteSpace(s))
				return;

			// Unfortunate context issue with WPF and WinForms
			var t = new System.Threading.Thread(() => System.Windows.Clipboard.SetText(s));
			// WPF clipboard calls need a single-threaded apartment; the worker thread provides one
			// whatever the caller's apartment is, and Join blocks until the call finishes.
			t.SetApartmentState(System.Threading.ApartmentState.STA);
			t.Start();
			t.Join();
		}
		public static string GetClipboardContent()
		{
			// Stays null when the clipboard holds no text; the worker thread sets it, and Join
			// makes the value visible before it is returned.
			string result = null;

			// Unfortunate context issue with WPF and WinForms
			var t = new System.Threading.Thread(() => {
				if (System.Windows.Clipboard.ContainsText())
					result = System.Windows.Clipboard.GetText();
			});
			t.SetApartmentState(System.Threading.ApartmentState.STA);
			t.Start();
			t.Join();
			return result;
		}

		public static void ShellExecuteUrl(string url)
		{
			ProcessStartInfo info = new ProcessStartInfo(url);
			// Shell execution lets the system's default handler open the URL instead of treating
			// it as an executable path.
			info.UseShellExecute = true;
			Process.Start(info);
		}

		public static Icon GetIconFromName(string name)
		{
			try
			{
				var a = Assembly.GetExecutingAssembly();
				// The resource name is built as the assembly name plus ".EmbeddedResources." plus
				// the given name; a missing resource gives a null stream, which makes Bitmap
				// construction throw.
				using (var stream = a.GetManifestResourceStream(a.GetName().Name + ".EmbeddedResources." + name))
				using (var bitmap = new Bitmap(stream))
					return Icon.FromHandle(bitmap.GetHicon());
			}
			catch
			{
				// Any failure, including a missing or unreadable resource, returns the stock
				// Windows logo icon instead of throwing.
				return SystemIcons.WinLogo;
			}
		}

		// Returns the equivalent Rhino3dm RhinoObject for a component output, possibly nested in a GhJSON
		public static RhinoObject TryGetRhinoObject(object obj)
		{
			string id;
			// A GH_Guid is looked up directly and a string is parsed as a GUID; any other object
			// is probed by reflection for a ReferenceID property, whose text is then parsed.
			switch (obj)
			{
				case GH_Guid ghid:
					return RhinoDoc.ActiveDoc.Objects.Find(ghid.Value);
				case string s:
					id = s;
					break;
				default:
					id = obj.GetType().GetProperty("ReferenceID")?.GetValue(obj)?.ToString();
					break;
			}
			// Text that is not a GUID, or a missing ReferenceID, gives null instead of an
			// exception.
			return Guid.TryParse(id, out var guid) ? RhinoDoc.ActiveDoc.Objects.Find(guid) : null;
		}

		// Parse a Forma (or data explorer) URL into its constituent region, project and proposal components
		public static bool ReadSmUrl(string url, out ProjectData proj)
		{
			proj = null;
			if (string.IsNullOrWhiteSpace(url))
				return false;

			string baseUrl;
			try
			{
				var uri = new Uri(url);
				// Only the scheme and server part is kept, dropping path and query, so the region
				// check compares whole origins.
				baseUrl = uri.GetComponents(UriComponents.SchemeAndServer, UriFormat.Unescaped);
				if (!CheckValidRegion(baseUrl))
					return false;
			}
			catch
			{
				// A string that Uri cannot parse counts as not a matching link and does not raise
				// an error.
				return false;
			}

			var murl = url.IndexOf("/designmode/");
			if (murl == -1)
				return false;

			// Splitting on both '/' and '?' ends the proposal id at a query string:
			// "/designmode/p1/p2?x=1" gives parts p1, p2 and x=1, so the project is p1 and the
			// proposal is p2.
			var parts = url.Substring(murl + "/designmode/".Length).Split('/', '?');
			if (parts.Length < 2)
				return false;

			// Building ProjectData also records the region, project and proposal in the
			// error-reporting scope.
			proj = new ProjectData(baseUrl, parts[0], parts[1]);
			return true;
		}

		public static bool CheckValidRegion(string region)
		{
			// Accepts either of the two deployed origins exactly, or any origin ending in the
			// given host suffix; a null region gives false.
			return region == DeployedHostEU || region == DeployedHostUS || (region?.EndsWith(".autodesk.com") ?? false);
		}

		public class Licensing {
			public bool Exportable;
			public string LicenseUrl;
			public LicensingAttribution Display;
			public LicensingAttribution Transfer;
			public string DataType;
		}

		public class LicensingEqualityComparer : IEqualityComparer<Licensing> {
			/// <summary>
			/// Starts from 27 and folds in each present field with multiplier 13; a null field is
			/// skipped or adds 0, matching Equals, which treats null on both sides as equal.
			/// </summary>
			public int GetHashCode(Licensing license) {
				int hash = 27;
				hash = (13 * hash) + license.Exportable.GetHashCode();
				if (license.LicenseUrl != null) {
					hash = (13 * hash) + license.LicenseUrl.GetHashCode();
				}
				if (license.DataType != null) {
					hash = (13 * hash) + license.DataType.GetHashCode();
				}
				if (license.Display != null) {
					hash = (13 * hash) + license.Display.Action.GetHashCode();
					hash = (13 * hash) + (license.Display.Content?.GetHashCode() ?? 0);
					hash = (13 * hash) + (license.Display.Url?.GetHashCode() ?? 0);
				}
				if (license.Transfer != null) {
					hash = (13 * hash) + license.Transfer.Action.GetHashCode();
					hash = (13 * hash) + (license.Transfer.Content?.GetHashCode() ?? 0);
					hash = (13 * hash) + (license.Transfer.Url?.GetHashCode() ?? 0);
				}
				return hash;
			}

			public bool Equals(Licensing x, Licensing y) {
				// Null-conditional access makes a missing Display or Transfer on both sides
				// compare equal, while one present and one missing differ because Action is null
				// on only one side.
				return x.Exportable == y.Exportable &&
					x.LicenseUrl == y.LicenseUrl &&
					x.DataType == y.DataType &&
					x.Display?.Action == y.Display?.Action &&
					x.Display?.Content == y.Display?.Content &&
					x.Display?.Url == y.Display?.Url &&
					x.Transfer?.Action == y.Transfer?.Action &&
					x.Transfer?.Content == y.Transfer?.Content &&
					x.Transfer?.Url == y.Transfer?.Url;
			}
		}

		public static Licensing GetLicensingData(this FormaElement elem, string dataType)
		{
			// An element with no licensing metadata is treated as exportable with no attribution.
			var metaLicensing = elem?.Metadata?.Licensing;
			if (metaLicensing == null)
			{
				return new Licensing()
				{
					Exportable = true,
					DataType = dataType
				};
			}

			return new Licensing()
			{
				Exportable = metaLicensing.Exportable,
				LicenseUrl = metaLicensing.LicenseUrl,
				Display = metaLicensing.Attributions?.FirstOrDefault(attr => attr.Action == LicensingAttributionAction.DISPLAY),
				Transfer = metaLicensing.Attributions?.FirstOrDefault(attr => attr.Action == LicensingAttributionAction.TRANSFER),
				DataType = dataType
			};
		}

		public static bool TryGetAdditionalProperty(Properties properties, string key, out JsonElement value)
		{
			value = default;
			// Fails when properties, its additional-property map, the key or a JsonElement value
			// is absent.
			if (!(properties?.AdditionalProperties?.TryGetValue(key, out var obj) ?? false) || !(obj is JsonElement jel))
				return false;

			value = jel;
			return true;
		}

		public static (string, string) HandleLicensingDataForExport(RhinoDoc doc, Licensing licensing, Guid id)
		{
			// The Display attribution is written onto the placed instance first; the returned
			// title and message come from the Transfer attribution, or are two empty strings when
			// there is none.
			ApplyDisplayLicensingData(doc, licensing, id);

			return licensing.Transfer != null
				? GetLicensingDataMessages(licensing.DataType, licensing.LicenseUrl, licensing.Transfer)
				: ("", "");
		}
		public static (string, string) HandleLicensingDataForLoad(Licensing licensing)
		{
			// On load only the Display attribution is used; without it the result is two empty
			// strings.
			return licensing.Display != null
				? GetLicensingDataMessages(licensing.DataType, licensing.LicenseUrl, licensing.Display)
				: ("", "");
		}

		private static void ApplyDisplayLicensingData(RhinoDoc Doc, Licensing licensing, Guid id)
		{
			if (licensing.Display == null)
			{
				return;
			}

			// Tag instance definitions with attribution/license URLs
			var instance = Doc.Objects.Find(id) as InstanceObject;
			// An id that does not resolve to a block instance is left untouched.
			if (instance == null)
			{
				return;
			}

			// Each user string is set only when its text is non-empty, so an empty value never
			// replaces an existing one.
			if (!string.IsNullOrEmpty(licensing.Display.Content))
			{
				instance.Attributes.SetUserString("Attribution", licensing.Display.Content);
			}
			if (!string.IsNullOrEmpty(licensing.Display.Url))
			{
				instance.Attributes.SetUserString("Attribution Url", licensing.Display.Url);
			}
			if (!string.IsNullOrEmpty(licensing.LicenseUrl))
			{
				instance.Attributes.SetUserString("License Url", licensing.LicenseUrl);
			}
		}
		private static (string, string) GetLicensingDataMessages(string dataType, string licenseUrl, LicensingAttribution attr)
		{
			// The message is the data type with a notice, then a blank line, then the attribution
			// text with its link on the next line when a link is present, then the license link
			// after another blank line.
			var message = dataType + " provided by a third party that requires attribution."+"\n" + "\n";
			if (!string.IsNullOrEmpty(attr.Url))
			{
				message += attr.Content + "\n" + attr.Url;
			}
			else
			{
				message += attr.Content;
			}

			if (!string.IsNullOrEmpty(licenseUrl))
			{
				message += "\n" + "\n" + "For licensing details refer to" + '\n' + licenseUrl + ".";
			}

			return ("Open Data Attributions", message);
		}


		public static List<Point3d> PointsFromTerrain(FormaElement terrain)
		{
			var bbox = GetBbox(terrain?.Properties);

			// Needs exactly two corners of two coordinates each; anything else, including a
			// missing bbox, gives null.
			if (bbox?.Count != 2 || bbox[0]?.Count != 2 || bbox[1]?.Count != 2)
				return null;

			// Uses half the extents: a bbox from (0,0) to (10,4) gives dx 5 and dy 2, so a
			// rectangle centred on the origin from (-5,-2) to (5,2), with the first point repeated
			// to close it.
			var dx = (bbox[1][0] - bbox[0][0]) / 2;
			var dy = (bbox[1][1] - bbox[0][1]) / 2;
			return new List<Point3d> { new(-dx, -dy, 0), new(dx, -dy, 0), new(dx, dy, 0), new(-dx, dy, 0), new(-dx, -dy, 0) };
		}

		public static List<List<double>> GetBbox(Properties properties)
		{
			if (!TryGetAdditionalProperty(properties, "bbox", out var cur) || cur.ValueKind != JsonValueKind.Array)
				return null;

			var l = new List<List<double>>();
			foreach (var c in cur.EnumerateArray())
			{
				// A corner that is not itself an array makes the whole result null instead of a
				// partial list.
				if (c.ValueKind != JsonValueKind.Array)
					return null;
				l.Add(c.EnumerateArray().Select(v => v.GetDouble()).ToList());
			}
			return l;
		}

		public static Mesh BuildMesh(List<List<Point3D>> mesh, Transform tf, Dictionary<GeometryBase, Licensing> licensingMap, Licensing buildingLicensing)
		{
			var rhMesh = new Mesh();
			// The licensing entry is keyed by the new mesh instance, so callers can later find the
			// building's licensing from the geometry.
			licensingMap[rhMesh] = buildingLicensing;
			foreach (var f in mesh)
				foreach (var vt in f)
					rhMesh.Vertices.Add(vt.X, vt.Y, vt.Z);

			// Each three consecutive vertices form one triangle, so input faces must be triangles;
			// vertices are not shared between faces.
			for (var i = 0; i < rhMesh.Vertices.Count; i += 3)
				rhMesh.Faces.AddFace(new MeshFace(i, i + 1, i + 2));

			// The transform is applied before normals are computed, so the normals match the final
			// placement.
			rhMesh.Transform(tf);
			rhMesh.Normals.ComputeNormals();
			rhMesh.FaceNormals.ComputeFaceNormals();

			return rhMesh;
		}

		// Fast selection without NuGet dependency
		// Extended with https://stackoverflow.com/a/48574739
		internal static T[] SelectKItems<T>(IList<T> collection, int k)
		{
			// Reservoir sampling: the first k items fill the result, then item i replaces a random
			// slot with chance k/(i+1), which gives every item the same chance of selection. k
			// must not exceed the collection size.
			var result = new T[k];
			int i;

			for (i = 0; i < k; i++)
				result[i] = collection[i];

			for (; i < collection.Count; i++)
			{
				int j = rand.Next(i + 1);
				if (j < k)
					result[j] = collection[i];
			}

			return result;
		}

		public static bool IsDirectoryWritable(string dirPath)
		{
			try
			{
				if (!Directory.Exists(dirPath))
					return false;

				// A randomly named probe file is created and deleted on close through
				// DeleteOnClose; any exception, such as denied access, returns false.
				using (File.Create(Path.Combine(dirPath, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose)) { }
				return true;
			}
			catch
			{
				// No errors reported, just give false
				return false;
			}
		}
	}
}
