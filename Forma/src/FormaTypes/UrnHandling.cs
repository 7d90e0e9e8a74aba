using System;
using System.Linq;

namespace FormaTypes
{
	public class UrnHandling
	{
		public class Components
		{
			public string System;
			public string AuthContext;
			public string Id;
			public string Revision;
			public string Urn;
			public string UrnWithoutRevision;
			public string KeyPath;
		}

		public static string DropRevisionFromUrnAndKeyPath (string urnAndKeyPath)
		{
			// Element URNs split on ':' as urn, adsk-forma-elements, system, auth context, id,
			// revision, key path; index 5 is the revision.
			string [] components = urnAndKeyPath.Split (':');
			return string.Join (":", components.Take (5).Concat (components.Skip (6)));	//remove revision
		}

		/// <summary>
		/// Keeps only the first five parts, so both the revision and any key path are dropped.
		/// </summary>
		public static string GetElementUrnWithoutRevision (string urn) => string.Join (":", urn.Split (':').Take (5));

		public static bool EqualElementUrnsWithoutRevision (string a, string b) => a.Split (':').Take (5).SequenceEqual (b.Split (':').Take (5));

		public static string GetKeyPathFromUrnAndKeyPath (string urnAndKeyPath)
		{
			string [] components = urnAndKeyPath.Split (':');
			// Only a URN that also has a revision and a key path has exactly seven parts; anything
			// else yields null.
			if (components.Length != 7)
				return null;	//not an element URN
			return components [6];
		}

		public static (string urn, string keyPath) SplitUrnAndKeyPath (string urnAndKeyPath)
		{
			string [] components = urnAndKeyPath.Split (':');
			// Key path is null when there are six parts or fewer.
			return (string.Join (":", components.Take (6)), components.Skip (6).FirstOrDefault());
		}

		//If *revisionIsOptional* is true, revision may be omitted, in which case
		//         case *Revision* will be the empty string, and the *Urn* in the result
		//               component (if assembled) will not have a revision component.
		// If false, revision is required, and the above do not apply.
		public static Components ParseElementUrn (string urnAndOptionalKeyPath, bool assembleUrn = false, bool revisionIsOptional = false)
		{
			if (urnAndOptionalKeyPath == null)
				return null;
			string [] components = urnAndOptionalKeyPath.Split (':');
			// A URN without a revision has 5 parts, with a revision 6, and with a key path 7.
			if (components.Length < (revisionIsOptional ? 5 : 6) || components.Length > 7 || components [0] != "urn" || components [1] != "adsk-forma-elements")
				return null;	//not an element URN
			string urn = null;
			string urnWithoutRevision = null;
			if (assembleUrn)
			{
				// When the revision is absent, Take(6) yields only five parts, so Urn has no
				// revision part.
				urn = string.Join (":", components.Take (6));
				urnWithoutRevision = string.Join (":", components.Take (5));
			}
			string keyPath = null;
			if (components.Length == 7)
				keyPath = components [6];
			return new Components
			{
				System = components [2],
				AuthContext = components [3],
				Id = components [4],
				Revision = components.Length > 5 ? components [5] : "",
				Urn = urn,
				UrnWithoutRevision = urnWithoutRevision,
				KeyPath = keyPath
			};
		}

		public static string CreateElementUrn(Components components)
		{
			string keyPathString = "";
			// A null KeyPath leaves the trailing part off; an empty one still adds a trailing ':'.
			if (components.KeyPath != null)
				keyPathString = ":" + components.KeyPath;
			return $"urn:adsk-forma-elements:{components.System}:{components.AuthContext}:{components.Id}:{components.Revision}{keyPathString}";
		}

		/// <summary>
		/// Parses with the revision required, so a five-part URN gives null.
		/// </summary>
		public static string IdFromUrn (string urn) => ParseElementUrn (urn)?.Id;
	}
}
