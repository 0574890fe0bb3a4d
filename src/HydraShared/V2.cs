/*
 * Declares the data contracts that Json.NET maps to and from the V2 resource JSON: workspaces,
 * host pools, application groups, apps, desktops, session hosts with their health check results,
 * user sessions, messages and session host update status. JsonProperty attributes fix each wire
 * key, so C# property names can change but the attribute strings must match the JSON. Enum
 * properties carry StringEnumFailureConverter, so they travel as member names and fall back to a
 * chosen member when an unknown name arrives. Workspace, HostPool, AppGroup, App, Desktop and
 * SessionHost expose Clone, which hands the instance to Tools.DeepCopy.
 */
namespace HydraShared
{
    using System;
    using System.Collections.Generic;

    using Newtonsoft.Json;

	public class V2
	{

		public V2()
		{
		}

		/// <summary>
		/// Values are explicit, so their numbers stay fixed if members are reordered. Failed (4) is
		/// what StringEnumFailureConverter returns for an unrecognised updateState string.
		/// </summary>
		public enum UpdateState
		{
			Initial = 0,
			Pending = 1,
			Started = 2,
			Succeeded = 3,
			Failed = 4,
			FailedHostRename = 5
		}

		/// <summary>
		/// RemoteApp is 0 and Desktop is 1. Desktop is also the converter's fallback for an unknown
		/// applicationGroupType.
		/// </summary>
		public enum AppGroupResource
		{ RemoteApp, Desktop }

        /// <summary>
        /// Automatic is both member 0 and the converter's fallback for unknown strings.
        /// </summary>
        public enum PersonalDesktopAssignmentType
		{ Automatic, Direct }

        /// <summary>
        /// Members serialize by name, so renaming one changes the string that is written and
        /// accepted. Pooled (2) is the fallback for unknown host pool types.
        /// </summary>
        public enum HostPoolType
		{ Personal, Shared, Pooled, BYODesktop }

        /// <summary>
        /// BreadthFirst (0) is the fallback for an unrecognised loadBalancerType.
        /// </summary>
        public enum SessionHostLoadBalancingAlgorithm
		{ BreadthFirst, DepthFirst, Persistent, MultiplePersistent }

        /// <summary>
        /// Numbering runs implicitly from Available = 0 to FSLogixNotHealthy = 11, then jumps:
        /// UpgradingTimeout is 97, ReportingAnIssueByWvdInternalHealthCheck is 98, and
        /// AvailablePlus continues at 99. NeedsAssistance (9) is the fallback for unknown status
        /// strings.
        /// </summary>
        public enum SessionHostStatus {
			Available, Unavailable, Shutdown, Disconnected, Upgrading, UpgradeFailed, NoHeartbeat,
			NotJoinedToDomain, DomainTrustRelationshipLost, NeedsAssistance,
			SxSStackListenerNotReady, FSLogixNotHealthy, UpgradingTimeout = 97,
			ReportingAnIssueByWvdInternalHealthCheck = 98, AvailablePlus
		};

		/// <summary>
		/// Unknown is 0 and is also the converter's fallback, so a missing value and an
		/// unrecognised value end up the same.
		/// </summary>
		public enum SessionState
		{
			Unknown, Active, Disconnected, Pending, LogOff, UserProfileDiskMounted
		}

		/// <summary>
		/// StringEnumFailureConverter has no entry for this enum, so an unrecognised managementType
		/// string yields boxed integer 0 instead of a named fallback.
		/// </summary>
		public enum ManagementType
		{
			Standard, Automated
		}

		/// <summary>
		/// The fallback for unknown strings is Allow (1), not DoNotAllow, which is 0.
		/// </summary>
		public enum CommandLineSetting
		{
			DoNotAllow, Allow, Require
		}

		/// <summary>
		/// Kind is typed object, so whatever JSON shape arrives for kind is kept as Json.NET builds
		/// it. Tags likewise accepts any value per key.
		/// </summary>
		public class Workspace
		{
			/// <summary>
			/// Returns whatever Tools.DeepCopy produces for this instance; the copying behaviour is
			/// defined there.
			/// </summary>
			public Workspace Clone() => Tools.DeepCopy(this);

			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("id")]
			public string Id { get; set; }

			[JsonProperty("type")]
			public string Type { get; set; }

			[JsonProperty("location")]
			public string Location { get; set; }

			[JsonProperty("tags")]
			public IDictionary<string, object> Tags { get; set; }

			[JsonProperty("kind")]
			public object Kind { get; set; }

			[JsonProperty("properties")]
			public WorkSpaceProperties Properties { get; set; }

			public class WorkSpaceProperties
			{
				[JsonProperty("description")]
				public string Description { get; set; }

				[JsonProperty("friendlyName")]
				public string FriendlyName { get; set; }

				[JsonProperty("applicationGroupReferences")]
				public string[] ApplicationGroupReferences { get; set; }
			}
		}

		public class HostPool
		{
			public HostPool()
			{
      }

			public HostPool Clone() => Tools.DeepCopy(this);

			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("tags")]
			public IDictionary<string, object> Tags { get; set; }

			[JsonProperty("id")]
			public string Id { get; set; }

			[JsonProperty("type")]
			public string Type { get; set; }

			[JsonProperty("location")]
			public string Location { get; set; }

			[JsonProperty("kind")]
			public object Kind { get; set; }

			[JsonProperty("properties")]
			public HostPoolProperties Properties { get; set; }

			/// <summary>
			/// The two nullable enums stay null when their key is missing or null. The non-nullable
			/// HostPoolType and ManagementType default to member 0 (Personal and Standard) when the
			/// key is absent.
			/// </summary>
			public class HostPoolProperties
			{
				[JsonProperty("friendlyName")]
				public string FriendlyName { get; set; }

				[JsonProperty("description")]
				public string Description { get; set; }

				[JsonProperty("hostPoolType")]
				[JsonConverter(typeof(StringEnumFailureConverter))]
				public HostPoolType HostPoolType { get; set; }

				[JsonProperty("personalDesktopAssignmentType")]
				[JsonConverter(typeof(StringEnumFailureConverter))]
				public PersonalDesktopAssignmentType? PersonalDesktopAssignmentType { get; set; }

				[JsonProperty("applicationGroupReferences")]
				public string[] ApplicationGroupReferences { get; set; }

				[JsonProperty("customRdpProperty")]
				public string CustomRdpProperty { get; set; }

				/// <summary>
				/// Typed long, so an absent key leaves 0 rather than null.
				/// </summary>
				[JsonProperty("maxSessionLimit")]
				public long MaxSessionLimit { get; set; }

				[JsonProperty("loadBalancerType")]
				[JsonConverter(typeof(StringEnumFailureConverter))]
				public SessionHostLoadBalancingAlgorithm? LoadBalancerType { get; set; }

				[JsonProperty("validationEnvironment")]
				public bool? ValidationEnvironment { get; set; }

				/// <summary>
				/// Nullable, so a missing or null ring stays null instead of 0.
				/// </summary>
				[JsonProperty("ring")]
				public int? Ring { get; set; }

				[JsonProperty("registrationInfo")]
				public RegistrationInfo RegistrationInfo { get; set; }

				[JsonProperty("managementType")]
				[JsonConverter(typeof(StringEnumFailureConverter))]
				public ManagementType ManagementType { get; set; }

				/// <summary>
				/// Non-nullable, so an absent key leaves false.
				/// </summary>
				[JsonProperty("startVMOnConnect")]
				public bool StartVmOnConnect { get; set; }
			}
		}

		/// <summary>
		/// Used by HostPoolProperties. ExpirationTime is nullable, so a missing or null
		/// expirationTime stays null.
		/// </summary>
		public class RegistrationInfo
		{
			[JsonProperty("expirationTime")]
			public DateTime? ExpirationTime { get; set; }

			[JsonProperty("token")]
			public string Token { get; set; }

			[JsonProperty("registrationTokenOperation")]
			public string RegistrationTokenOperation { get; set; }
		}

		/// <summary>
		/// Here Kind is typed string, unlike the object-typed Kind in Workspace and HostPool.
		/// </summary>
		public class AppGroup
		{
			public AppGroup Clone() => Tools.DeepCopy(this);

			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("id")]
			public string Id { get; set; }

			[JsonProperty("type")]
			public string Type { get; set; }

			[JsonProperty("location")]
			public string Location { get; set; }

			[JsonProperty("tags")]
			public IDictionary<string, object> Tags { get; set; }

			[JsonProperty("kind")]
			public string Kind { get; set; }

			[JsonProperty("properties")]
			public AppGroupProperties Properties { get; set; }

			public class AppGroupProperties
			{
				[JsonProperty("hostPoolArmPath")]
				public string HostPoolArmPath { get; set; }

				[JsonProperty("workspaceArmPath")]
				public string WorkspaceArmPath { get; set; }

				[JsonProperty("description")]
				public string Description { get; set; }

				[JsonProperty("friendlyName")]
				public string FriendlyName { get; set; }

				/// <summary>
				/// A missing key leaves RemoteApp (0), while an unrecognised string becomes Desktop
				/// through the converter.
				/// </summary>
				[JsonProperty("applicationGroupType")]
				[JsonConverter(typeof(StringEnumFailureConverter))]
				public AppGroupResource ApplicationGroupType { get; set; }
			}
		}

		/// <summary>
		/// Carries no location or tags keys, unlike Workspace, HostPool and AppGroup.
		/// </summary>
		public class App
		{
			public App Clone() => Tools.DeepCopy(this);

			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("id")]
			public string Id { get; set; }

			[JsonProperty("type")]
			public string Type { get; set; }

			[JsonProperty("properties")]
			public AppProperties Properties { get; set; }

			public class AppProperties
			{
				[JsonProperty("appAlias")]
				public string AppAlias { get; set; }

				[JsonProperty("description")]
				public string Description { get; set; }

				[JsonProperty("friendlyName")]
				public string FriendlyName { get; set; }

				[JsonProperty("filePath")]
				public string FilePath { get; set; }

				/// <summary>
				/// An absent key gives DoNotAllow (0), but an unknown string gives Allow (1).
				/// </summary>
				[JsonProperty("commandLineSetting")]
				[JsonConverter(typeof(StringEnumFailureConverter))]
				public CommandLineSetting CommandLineSetting { get; set; }

				[JsonProperty("commandLineArguments")]
				public string CommandLineArguments { get; set; }

				[JsonProperty("showInPortal")]
				public bool ShowInPortal { get; set; }

				[JsonProperty("iconPath")]
				public string IconPath { get; set; }

				/// <summary>
				/// Typed long, so an absent iconIndex reads as 0.
				/// </summary>
				[JsonProperty("iconIndex")]
				public long IconIndex { get; set; }

				[JsonProperty("iconHash")]
				public string IconHash { get; set; }

				[JsonProperty("iconContent")]
				public string IconContent { get; set; }

				[JsonProperty("objectId")]
				public string ObjectId { get; set; }

				[JsonProperty("msixPackageApplicationId")]
				public string MsixPackageApplicationId { get; set; }

				[JsonProperty("msixPackageFamilyName")]
				public string MsixPackageFamilyName { get; set; }
			}
		}

		public class Desktop
		{
			public Desktop Clone() => Tools.DeepCopy(this);

			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("id")]
			public string Id { get; set; }

			[JsonProperty("type")]
			public string Type { get; set; }

			[JsonProperty("properties")]
			public DesktopProperties Properties { get; set; }

			public class DesktopProperties
			{
				[JsonProperty("description")]
				public string Description { get; set; }

				[JsonProperty("friendlyName")]
				public string FriendlyName { get; set; }

				[JsonProperty("iconHash")]
				public string IconHash { get; set; }

				[JsonProperty("iconContent")]
				public string IconContent { get; set; }

				[JsonProperty("objectId")]
				public string ObjectId { get; set; }
			}
		}

		public class SessionHost
		{
			public SessionHost Clone() => Tools.DeepCopy(this);

			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("id")]
			public string Id { get; set; }

			[JsonProperty("type")]
			public string Type { get; set; }

			[JsonProperty("properties")]
			public SessionHostProperties Properties { get; set; }

			/// <summary>
			/// Status and UpdateState are non-nullable enums, so a missing key and a converter
			/// fallback can produce different members for the same host.
			/// </summary>
			public class SessionHostProperties
			{
				[JsonProperty("lastHeartBeat")]
				public DateTime? LastHeartBeat { get; set; }

				[JsonProperty("sessions")]
				public long Sessions { get; set; }

				[JsonProperty("agentVersion")]
				public string AgentVersion { get; set; }

				[JsonProperty("allowNewSession")]
				public bool AllowNewSession { get; set; }

				[JsonProperty("assignedUser")]
				public string AssignedUser { get; set; }

				[JsonProperty("friendlyName")]
				public string FriendlyName { get; set; }

				/// <summary>
				/// An absent status leaves Available (0), whereas an unrecognised status becomes
				/// NeedsAssistance (9).
				/// </summary>
				[JsonProperty("status")]
				[JsonConverter(typeof(StringEnumFailureConverter))]
				public SessionHostStatus Status { get; set; }

				[JsonProperty("statusTimestamp")]
				public DateTime? StatusTimestamp { get; set; }

				[JsonProperty("osVersion")]
				public string OsVersion { get; set; }

				[JsonProperty("sxSStackVersion")]
				public string SxSStackVersion { get; set; }

				/// <summary>
				/// An absent updateState leaves Initial (0); an unknown string becomes Failed (4).
				/// </summary>
				[JsonProperty("updateState")]
				[JsonConverter(typeof(StringEnumFailureConverter))]
				public UpdateState UpdateState { get; set; }

				[JsonProperty("lastUpdateTime")]
				public DateTime? LastUpdateTime { get; set; }

				[JsonProperty("updateErrorMessage")]
				public string UpdateErrorMessage { get; set; }

        /// <summary>
        /// The wire key sessionHostHealthCheckResults maps to this array, and each element holds
        /// one named health check outcome.
        /// </summary>
        [JsonProperty("sessionHostHealthCheckResults")]
        public SessionHostHealthCheckResultClass[] SessionHostHealthCheckResultObject { get; set; }

        [JsonProperty("resourceId")]
				public string ResourceId { get; set; }

				[JsonProperty("virtualMachineId")]
				public string VirtualMachineId { get; set; }
			}
		}

    /// <summary>
    /// HealthCheckName and HealthCheckResult are plain strings, so new check names or result values
    /// bind without any converter.
    /// </summary>
    public class SessionHostHealthCheckResultClass
    {
      [JsonProperty("healthCheckName")]
      public string HealthCheckName { get; set; }

      [JsonProperty("healthCheckResult")]
      public string HealthCheckResult { get; set; }

      [JsonProperty("additionalFailureDetails")]
      public AdditionalFailureDetailsClass AdditionalFailureDetails { get; set; }

      public class AdditionalFailureDetailsClass
      {
        [JsonProperty("message")]
        public string Message { get; set; }
  
        [JsonProperty("errorCode")]
        public int ErrorCode { get; set; }
  
        /// <summary>
        /// The property name differs from its key lastHealthCheckDateTime. Because it is
        /// non-nullable, an absent key leaves DateTime.MinValue.
        /// </summary>
        [JsonProperty("lastHealthCheckDateTime")]
        public DateTime LastHealthCheckInUTC { get; set; }
      }
    }

    /// <summary>
    /// Has no Clone, unlike the resource classes above.
    /// </summary>
    public class UserSession
		{
			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("id")]
			public string Id { get; set; }

			[JsonProperty("type")]
			public string Type { get; set; }

			[JsonProperty("properties")]
			public UserSessionProperties Properties { get; set; }

			public class UserSessionProperties
			{
				[JsonProperty("userPrincipalName")]
				public string UserPrincipalName { get; set; }

				/// <summary>
				/// Both an absent key and an unknown string give Unknown, so callers cannot tell
				/// these cases apart.
				/// </summary>
				[JsonProperty("sessionState")]
				[JsonConverter(typeof(StringEnumFailureConverter))]
				public SessionState SessionState { get; set; }

				[JsonProperty("applicationType")]
				public string ApplicationType { get; set; }

				[JsonProperty("activeDirectoryUserName")]
				public string ActiveDirectoryUserName { get; set; }

				/// <summary>
				/// Non-nullable, so an absent createTime reads as DateTime.MinValue.
				/// </summary>
				[JsonProperty("createTime")]
				public DateTime CreateTime { get; set; }
			}
		}

		/// <summary>
		/// Its keys are PascalCase MessageTitle and MessageBody, unlike the camelCase keys
		/// elsewhere, and are written exactly as given.
		/// </summary>
		public class UserMessage
		{
			[JsonProperty("MessageTitle")]
			public string MessageTitle { get; set; }

			[JsonProperty("MessageBody")]
			public string MessageBody { get; set; }
		}

	/// <summary>
	/// Status is a plain string, and failure detail arrives through the nested ErrorDetail object,
	/// so no enum fallback applies to this payload.
	/// </summary>
	public class SessionHostManagementUpdateStatus
	{
		[JsonProperty("endTime")]
		public DateTime EndTime { get; set; }

		[JsonProperty("startTime")]
		public DateTime StartTime { get; set; }

		[JsonProperty("error")]
		public ErrorDetail Error { get; set; }

		[JsonProperty("id")]
		public string Id { get; set; }

		[JsonProperty("name")]
		public DateTime Name { get; set; }

		/// <summary>
		/// Typed float, so an absent percentComplete reads as 0.
		/// </summary>
		[JsonProperty("percentComplete")]
		public float PercentComplete { get; set; }

		[JsonProperty("properties")]
		public SessionHostManagementUpdateStatusProperties Properties { get; set; }

		[JsonProperty("status")]
		public string Status { get; set; }
	}

	public class ErrorDetail
	{
		[JsonProperty("code")]
		public string Code { get; set; }

		[JsonProperty("message")]
		public string Message { get; set; }

		[JsonProperty("target")]
		public string Target { get; set; }
	}

	/// <summary>
	/// Links the status payload to its progress counters and to the sessionHostManagement
	/// configuration. ScheduledDateTime stays null when missing.
	/// </summary>
	public class SessionHostManagementUpdateStatusProperties
	{
		[JsonProperty("scheduledDateTime")]
		public DateTime? ScheduledDateTime { get; set; }

		[JsonProperty("progress")]
		public SessionHostManagementOperationProgress Progress { get; set; }

		[JsonProperty("sessionHostManagement")]
		public SessionHostManagement SessionHostManagement { get; set; }
	}

	/// <summary>
	/// All counters are non-nullable ints, so absent keys read as 0.
	/// </summary>
	public class SessionHostManagementOperationProgress
	{
		[JsonProperty("executionStartTime")]
		public DateTime ExecutionStartTime { get; set; }

		[JsonProperty("sessionHostsCompleted")]
		public int SessionHostsCompleted { get; set; }

		[JsonProperty("sessionHostsInProgress")]
		public int SessionHostsInProgress { get; set; }

		[JsonProperty("sessionHostsRollbackFailed")]
		public int SessionHostsRollbackFailed { get; set; }

		[JsonProperty("totalSessionHosts")]
		public int TotalSessionHosts { get; set; }
	}

	/// <summary>
	/// Properties reuses HostPoolUpdateConfigurationProperties, so the update status carries that
	/// same configuration shape.
	/// </summary>
	public class SessionHostManagement
		{
			[JsonProperty("id")]
			public string Id { get; set; }

			[JsonProperty("name")]
			public string Name { get; set; }

			[JsonProperty("properties")]
			public HostPoolUpdateConfigurationProperties Properties { get; set; }
		}

		/// <summary>
		/// Every setting here is non-nullable except LogOffMessage, so absent keys leave false or 0
		/// while a missing logOffMessage stays null.
		/// </summary>
		public class HostPoolUpdateConfigurationProperties
		{
			[JsonProperty("deleteOriginalVm")]
			public bool DeleteOriginalVm { get; set; }

			[JsonProperty("logOffDelayMinutes")]
			public int LogOffDelayMinutes { get; set; }

			[JsonProperty("logOffMessage")]
			public string LogOffMessage { get; set; }

			[JsonProperty("maxVmsRemoved")]
			public int MaxVmsRemoved { get; set; }
		}
	}
}
