/*
 * Queries an add-in web service over HTTP. One method builds the download address for an add-in's
 * latest installer. CheckVersionAsync sends the caller's version and turns the JSON reply into a
 * VersionCheckResult. Both calls share one static HttpClient for the whole process.
 */
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Forma
{
	public static class AddInServiceClient
	{
		static readonly HttpClient Http = new HttpClient ();
		static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

		public static string GetInstallerDownloadUrl(string addin) => "https://app.autodeskforma.eu/api/addins/" + addin + "/installer/latest";

		public static async Task<VersionCheckResult> CheckVersionAsync (string addin, System.Version version)
		{
			string url = $"{BaseUrl}/{addin}/version_check/{version.Major}.{version.Minor}.{version.Build}";
			HttpResponseMessage res = await Http.GetAsync (url).ConfigureAwait (false);
			// A non-success status gives null rather than an exception, so callers must check the
			// result for null.
			if (!res.IsSuccessStatusCode)
				return null;

			string content = await res.Content.ReadAsStringAsync ().ConfigureAwait (false);
			return JsonSerializer.Deserialize<VersionCheckResult> (content, JsonOptions);
		}

		private const string BaseUrl = "https://app.autodeskforma.eu/api/addins";
	}

	public class VersionCheckResult
	{
		public System.Collections.Generic.IList<int> LatestVersion { get; set; }
		public string Status { get; set; }
	}
}
