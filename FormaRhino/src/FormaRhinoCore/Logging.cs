using Sentry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Rhino;
using Segment;

using SSeverity = Sentry.SentryLevel;
using SSegment = Segment.Analytics;

namespace FormaRhinoCore
{
	public class ProjectData
	{
		public readonly string DataRegion;
		public readonly string ProjectId;

		/// <summary>
		/// The Sentry scope is updated only once region, project and proposal are all non-blank.
		/// </summary>
		public ProjectData(string dataRegion, string projectId, string proposalUrn)
		{
			DataRegion = dataRegion;
			ProjectId = projectId;
			ProposalId = proposalUrn;
			Logging.RecordInSentryScope(this);
		}

		public string ProposalId { get; private set; }

		/// <summary>
		/// Blank ids are ignored and the previous proposal is kept.
		/// </summary>
		public void SetProposalId(string id)
		{
			if (!string.IsNullOrWhiteSpace(id))
			{
				ProposalId = id;
				Logging.RecordInSentryScope(this);
			}

		}
	}

	public class Logging : IDisposable
	{
		/// <summary>
		/// This is the empty string when the informational version attribute is absent.
		/// </summary>
		private static readonly string AddInVersion = Assembly.GetExecutingAssembly()?.GetCustomAttributes<AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion ?? "";
		private static readonly string RhinoVersion = RhinoApp.Version.ToString();

		/// <summary>
		/// This state is static and shared by every Logging instance. sentryScope keeps the last
		/// complete project until another complete one replaces it.
		/// </summary>
		private static readonly Dictionary<string, string> sentryScope = new();
		private static string? actionTag = "<none>";
		private static string? trackingId;
		private static SentryUser user;

		private IDisposable? sentrySdk;

		// Defined by higher-level applications for reporting backend errors to the user
		private static Action<string, string, int?> ShowErrorToUserAction;

		// Write key for Segment analytics
		private const string SEGMENT_WRITE_KEY = "YOUR_SEGMENT_WRITE_KEY";

		// Sentry endpoint for crash records and alerting
		private const string SentryDsn = "https://YOUR_SENTRY_KEY@sentry.example/0";

		// Message used to describe what a Sentry report actually is, and how customers can contact support
		private const string SENTRY_COMMENT = @"The Forma team has been alerted about this issue.";

		private const string ESCALATION_NOTICE =
@"You may try again, or contact Forma support though the <a href=""https://app.autodeskforma.com"">Help button</a> for further assistance.";

		public static void Register()
		{
			SSegment.Initialize(SEGMENT_WRITE_KEY);
		}

		/// <summary>
		/// Each construction re-initializes the Sentry SDK. After Dispose, the capture methods
		/// return "" and breadcrumbs are dropped.
		/// </summary>
		public Logging()
		{
			sentrySdk = SentrySdk.Init(o =>
			{
				o.Dsn = SentryDsn;
				o.Release = AddInVersion;
				o.Environment = "production";

				o.AttachStacktrace = true;

				// Capture all exceptions ourselves in order to grab the ID and provide it in error popups
				o.DisableAppDomainUnhandledExceptionCapture();
				o.DisableUnobservedTaskExceptionCapture();

				// Session stats for implementing per-session crash rates if desired
				o.AutoSessionTracking = true;
			});
		}

		public void Dispose()
		{
			sentrySdk?.Dispose();
			sentrySdk = null;
		}

		/// <summary>
		/// Setting trackingId is what lets ReportAction send analytics. Only addresses in that one
		/// domain are sent as a Username.
		/// </summary>
		public static void RecordUserInfo(Autodesk.DataExchange.Authentication.UserInfo info)
		{
			trackingId = info.UserId;
			user = new SentryUser
			{
				Id = info.UserId,
				Username = info.EmailId.EndsWith("@autodesk.com") ? info.EmailId : null
			};
		}

		public static void RecordInSentryScope(ProjectData data)
		{
			if (string.IsNullOrWhiteSpace(data?.DataRegion) || string.IsNullOrWhiteSpace(data.ProjectId) || string.IsNullOrWhiteSpace(data.ProposalId))
				return;

			sentryScope["dataRegion"] = data.DataRegion;
			sentryScope["projectId"] = data.ProjectId;
			sentryScope["proposalUrn"] = $"urn:jalranix-forma-elements:proposal:{data.ProjectId}:{data.ProposalId}";
			sentryScope["formaUrl"] = $"{data.DataRegion}/designmode/{data.ProjectId}/{data.ProposalId}";
		}

		public void RecordBreadcrumb(string bc)
		{
			if (sentrySdk != null)
				SentrySdk.AddBreadcrumb(bc);
		}

		// Capture exception to Sentry for auto-alerting and grouping, sending extra info along for debugging
		public string CaptureException(Exception exception, string? id = null)
		{
			// With no SDK the id is "", and GetErrorMessageDescription then omits the Error ID
			// section.
			if (sentrySdk == null)
				return "";

			ConfigureScope(id);
			return SentrySdk.CaptureException(exception).ToString();
		}

		/// <summary>
		/// Without a Sentry id, the user sees only the message and the escalation notice.
		/// </summary>
		public static string GetErrorMessageDescription(string message, string sentryId)
		{
			if (string.IsNullOrEmpty(sentryId))
				return message + "\n" + ESCALATION_NOTICE;

			return $"{message}\n\n{SENTRY_COMMENT}\n\n\n{ESCALATION_NOTICE}\n\nIf you do contact support, please include the following Error ID with your report so that we may better assist you.\n\nError ID: {sentryId}";
		}

		// Capture custom error to Sentry for auto-alerting and grouping, sending extra info along for debugging
		public string CaptureSentryErrorMessage(string message, Severity level = Severity.Error)
		{
			if (sentrySdk == null)
				return "";

			ConfigureScope();
			// The cast relies on Severity sharing numeric values with SentryLevel.
			return SentrySdk.CaptureMessage(message, (SSeverity)level).ToString();
		}

		private void ConfigureScope(string? id = null)
		{
			SentrySdk.ConfigureScope(scope =>
			{
				scope.User = user;
				scope.SetTag("rhinoVersion", RhinoVersion);

				if (!string.IsNullOrWhiteSpace(actionTag))
					scope.SetTag("action", actionTag);

				if (!string.IsNullOrWhiteSpace(id))
					scope.SetTag("pushId", id);

				// The plugins report is added as a breadcrumb on every capture, so repeated
				// captures repeat it.
				var report = FormaRhino.FormaPlugin.GetInstalledPluginsReport();
				if (!string.IsNullOrWhiteSpace(report))
					SentrySdk.AddBreadcrumb(report);

				// Set document location tags, for DR customizations if needed
				scope.SetTags(sentryScope);
			});
		}

		// Handle reporting of an exception (or anything else) which has a message that should be directly shown to the user
		// Combines Sentry reporting with a clean error display
		public void ReportErrorToUser(Exception e, string title, string userMessage)
		{
			// The breadcrumb is recorded before capturing, so the user-facing text travels with
			// the event.
			RecordBreadcrumb(userMessage);
			ReportErrorToUserInternal(CaptureException(e), title, userMessage);
		}

		public void ReportErrorToUser(string internalMessage, string title, string userMessage, Severity level = Severity.Error)
		{
			ReportErrorToUserInternal(CaptureSentryErrorMessage(internalMessage, level), title, userMessage);
		}

		private static void ReportErrorToUserInternal(string id, string title, string userMessage)
		{
			ShowErrorToUser(title, GetErrorMessageDescription(userMessage, id));
		}

		// Doesn't belong here, but helps break a static reference to ErrorReporter from the core
		public static void RegisterShowErrorToUserAction(Action<string, string, int?> action)
		{
			ShowErrorToUserAction = action;
		}

		/// <summary>
		/// This does nothing until RegisterShowErrorToUserAction has been called.
		/// </summary>
		public static void ShowErrorToUser(string title, string message, int? statusCode = null)
		{
			ShowErrorToUserAction?.Invoke(title, message, statusCode);
		}
		
		public static void ReportAction(ProjectData data, string action, bool isVersion2 = false, params (string, object?)[] additionalData)
		{
			// The action tag is updated even when no analytics are sent, so later Sentry events
			// carry the last action.
			actionTag = action;
			
			// Tracking is skipped until Register has created the client and RecordUserInfo has
			// supplied a user.
			if (SSegment.Client == null || string.IsNullOrWhiteSpace(trackingId))
				return;

			var props = new Segment.Model.Properties();

			// Entries with blank names are dropped and null values are sent as "". Later
			// duplicates, and the fixed keys below, overwrite earlier values.
			foreach (var (name, value) in additionalData.Where(pr => !string.IsNullOrWhiteSpace(pr.Item1)))
				props[name] = value ?? "";

			props["RHINO_VERSION"] = RhinoVersion;
			props["ADDIN_VERSION"] = AddInVersion;

			if (data != null)
			{
				// Version 2 events use snake_case keys and add fixed feature fields.
				var p = isVersion2 ? "project_urn" : "projectId";
				var ppu = isVersion2 ? "proposal_urn" : "proposalUrn";
				var dr = isVersion2 ? "data_region" : "dataRegion";
				props[p] = data.ProjectId ?? "";
				props[ppu] = data.ProposalId ?? "";
				props[dr] = data.DataRegion ?? "";
			}

			if (isVersion2)
			{
				props["sub_feature"] = "proposal";
				props["feature_category"] = "add_in";
				props["feature"] = "rhino";
			}

			var opts = new Segment.Model.Options();
			opts.SetIntegration("Intercom", false);

			SSegment.Client.Track(trackingId, action, props, opts);

		}
	}
}
