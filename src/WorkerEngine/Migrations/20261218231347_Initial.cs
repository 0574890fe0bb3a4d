/*
 * Builds the SQL Server schema of fourteen tables: Up creates each table with a primary key on Id
 * and then adds the indexes; Down drops the same fourteen tables, taking their indexes with them.
 * No table declares a foreign key, so columns such as Scene or HostPoolId are plain values the
 * database never checks, and tables can be created or dropped in any order. Each Id is a
 * uniqueidentifier except SystemStates' int, and none has a database default or identity, so every
 * insert supplies it. No index is declared unique.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace WorkerEngine.Migrations
{
    /// <inheritdoc />
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CreatedFrom is nvarchar(450) instead of max because it is a key column of
            // IX_Actions_CreatedUtc_Scene_CreatedFrom_Type, and SQL Server cannot use
            // nvarchar(max) as an index key; 450 characters take at most 900 bytes. FinishedUtc is
            // non-null datetime2, so a row that has not finished still stores a time;
            // DateTime.MinValue fits, since datetime2 starts at year 1.
            migrationBuilder.CreateTable(
                name: "Actions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedFrom = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Executor = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    FinishedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Scene = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TargetId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CorrelationParentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ResourceId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ResourceName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ResourceType = table.Column<int>(type: "int", nullable: false),
                    State = table.Column<int>(type: "int", nullable: false),
                    Type = table.Column<int>(type: "int", nullable: false),
                    Configuration = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Result = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Exception = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // No clustered annotation, so SQL Server makes this primary key clustered and
                    // orders the rows by their GUID Id.
                    table.PrimaryKey("PK_Actions", x => x.Id);
                });

            // ResourceId is limited to 450 characters so it can be a key of the three
            // Scene_ResourceId_Type indexes below. NextRunUtc, LastRunTimeUtc and LastTimeSeenUtc
            // are non-null, so an automation that never ran still stores a time in each.
            migrationBuilder.CreateTable(
                name: "AzResourceAutomations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Enabled = table.Column<bool>(type: "bit", nullable: false),
                    Scene = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ResourceId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    LastTimeSeenUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Type = table.Column<int>(type: "int", nullable: false),
                    ConfigurationJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    NextRunUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    ReScheduleJson = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastRunTimeUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastRunOk = table.Column<bool>(type: "bit", nullable: false),
                    LastRunMessage = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Clustered by default like the other tables; only HostPoolStatistics turns
                    // clustering off for its key.
                    table.PrimaryKey("PK_AzResourceAutomations", x => x.Id);
                });

            // Matches HostPoolEntity property for property and in the same order. ChangedUtc has
            // no database default, so it stores whatever the entity holds, which is
            // DateTime.UtcNow at construction unless set later; ResourceId is capped at 450
            // characters for IX_HostPools_Scene_ResourceId.
            migrationBuilder.CreateTable(
                name: "HostPools",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Scene = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ResourceId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Configuration = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastStatistic = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Resource = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Exist = table.Column<bool>(type: "bit", nullable: false),
                    ChangedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HostPools", x => x.Id);
                });

            // Details is unbounded text and TicksUtc a bigint, grouped per host pool by
            // HostPoolId; since no constraint ties HostPoolId to HostPools, removing a host pool
            // row leaves its statistics rows in place.
            migrationBuilder.CreateTable(
                name: "HostPoolStatistics",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    HostPoolId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    TicksUtc = table.Column<long>(type: "bigint", nullable: false),
                    Details = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key is nonclustered and no index below is clustered either, so
                    // this table is stored as a heap whose row order follows no key.
                    table.PrimaryKey("PK_HostPoolStatistics", x => x.Id)
                        .Annotation("SqlServer:Clustered", false);
                });

            // Holds schedule columns (StartTimeUtc, NextRunUtc, ReScheduleInMinutes,
            // IsContinuously, IsEnabled) beside the CorrelationId and CorrelationParentId GUIDs;
            // every DateTime column is non-null datetime2. State and Type are plain ints, so the
            // database checks no range on them, and Target is a GUID no constraint ties to any
            // table.
            migrationBuilder.CreateTable(
                name: "Jobs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CorrelationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CorrelationParentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Scene = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    StartTimeUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    CreatedFrom = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IsEnabled = table.Column<bool>(type: "bit", nullable: false),
                    IsContinuously = table.Column<bool>(type: "bit", nullable: false),
                    ReScheduleInMinutes = table.Column<int>(type: "int", nullable: false),
                    NextRunUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    State = table.Column<int>(type: "int", nullable: false),
                    Type = table.Column<int>(type: "int", nullable: false),
                    Target = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Configuration = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Result = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Exception = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Jobs", x => x.Id);
                });

            // Source and LogLevel are nvarchar(11) with maxLength 11, short enough to serve as
            // index keys alone and in IX_Logs_Scene_CorrelationId_CorrelationParentId_Source; SQL
            // Server by default rejects a 12-character value with a truncation error instead of
            // storing it cut. Message, CallerMethod and Exception are unbounded.
            migrationBuilder.CreateTable(
                name: "Logs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CorrelationParentId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CorrelationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Scene = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    DateTimeUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Source = table.Column<string>(type: "nvarchar(11)", maxLength: 11, nullable: true),
                    LogLevel = table.Column<string>(type: "nvarchar(11)", maxLength: 11, nullable: true),
                    CallerMethod = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Message = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Exception = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Logs", x => x.Id);
                });

            // UpnOrGroupName and Note are capped at 256 characters, Role is a plain int, and
            // GroupId, SceneId and HostPoolId are non-null GUIDs, so every row holds a GUID in all
            // three.
            migrationBuilder.CreateTable(
                name: "RoleBasedAccesses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    UpnOrGroupName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    GroupId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    SceneId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    HostPoolId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Note = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    Role = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RoleBasedAccesses", x => x.Id);
                });

            // Keeps two groups of settings per scene: an Aad tenant with one application, and a
            // Res tenant with five applications, ResApplicationId and ResApplication2Id to
            // ResApplication5Id. Every application id is a non-null GUID paired with a nullable
            // SecretEncrypted text column, stored as given. UseResForAad and
            // UseManagedServiceIdentity are non-null bits, and the table has no index besides its
            // key.
            migrationBuilder.CreateTable(
                name: "Scenes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Enabled = table.Column<bool>(type: "bit", nullable: false),
                    UseManagedServiceIdentity = table.Column<bool>(type: "bit", nullable: false),
                    DisplayName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AadTenantId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AadEndpoints = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    AadApplicationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    AadApplicationSecretEncrypted = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    UseResForAad = table.Column<bool>(type: "bit", nullable: false),
                    ResTenantId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ResEndpoints = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ResApplicationId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ResApplicationSecretEncrypted = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ResApplication2Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ResApplication2SecretEncrypted = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ResApplication3Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ResApplication3SecretEncrypted = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ResApplication4Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ResApplication4SecretEncrypted = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ResApplication5Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ResApplication5SecretEncrypted = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Scenes", x => x.Id);
                });

            // Shares Scene, Name, Description, Internal and ChangedUtc with Scripts below but
            // holds its content in ConfigurationString instead of Code; neither table has an index
            // beyond its primary key, so any lookup other than by Id scans the table.
            migrationBuilder.CreateTable(
                name: "ScriptCollections",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Scene = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Internal = table.Column<bool>(type: "bit", nullable: false),
                    ConfigurationString = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ChangedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ScriptCollections", x => x.Id);
                });

            // Code holds the script text as unbounded nvarchar(max); NeedsServiceDomainUser and
            // Internal are non-null bits, so every row states both.
            migrationBuilder.CreateTable(
                name: "Scripts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Scene = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Internal = table.Column<bool>(type: "bit", nullable: false),
                    NeedsServiceDomainUser = table.Column<bool>(type: "bit", nullable: false),
                    Code = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ChangedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Scripts", x => x.Id);
                });

            // ResourceId and VmResourceId are capped at 450 characters and each is an index key
            // below; AssignedUser allows up to 1024 characters and is indexed alone.
            // DeploymentState and DeploymentType are non-null ints, while Resource and Advanced
            // are unbounded text.
            migrationBuilder.CreateTable(
                name: "SessionHosts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Scene = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    HostPoolId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ResourceId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    AssignedUser = table.Column<string>(type: "nvarchar(1024)", maxLength: 1024, nullable: true),
                    VmResourceId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    ChangedUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    DeploymentState = table.Column<int>(type: "int", nullable: false),
                    DeploymentType = table.Column<int>(type: "int", nullable: false),
                    Resource = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Advanced = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SessionHosts", x => x.Id);
                });

            // SceneDisplayName is stored on the row itself, so it keeps the text written at insert
            // even if the scene's DisplayName changes later. ValidToUtc and TimeStampUtc are
            // non-null datetime2; Severity and Type are plain ints.
            migrationBuilder.CreateTable(
                name: "SystemNotifications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Scene = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Message = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Type = table.Column<int>(type: "int", nullable: false),
                    Show = table.Column<bool>(type: "bit", nullable: false),
                    Severity = table.Column<int>(type: "int", nullable: false),
                    ValidToUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    TimeStampUtc = table.Column<DateTime>(type: "datetime2", nullable: false),
                    SceneDisplayName = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SystemNotifications", x => x.Id);
                });

            // Id is an int with no identity annotation, so inserting an Id already present fails
            // on PK_SystemStates; Store and Message are unbounded text and ShowMessage a non-null
            // bit.
            migrationBuilder.CreateTable(
                name: "SystemStates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false),
                    Store = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ShowMessage = table.Column<bool>(type: "bit", nullable: false),
                    Message = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SystemStates", x => x.Id);
                });

            // Upn and SessionHostResourceId are capped at 450 characters like ResourceId, since
            // each is a key of an index below; a session points at its session host only through
            // that resource id string, not through a SessionHosts Id.
            migrationBuilder.CreateTable(
                name: "UserSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Scene = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    HostPoolId = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    ResourceId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Upn = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    SessionHostResourceId = table.Column<string>(type: "nvarchar(450)", nullable: true),
                    Resource = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Advanced = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ChangedUtc = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UserSessions", x => x.Id);
                });

            // Key order is CreatedUtc, Scene, CreatedFrom, Type, so a seek needs CreatedUtc given
            // or ranged first; a filter on Scene alone cannot seek here, which IX_Actions_Scene
            // below serves.
            migrationBuilder.CreateIndex(
                name: "IX_Actions_CreatedUtc_Scene_CreatedFrom_Type",
                table: "Actions",
                columns: new[] { "CreatedUtc", "Scene", "CreatedFrom", "Type" });

            // Scene alone, for filters that give only the scene.
            migrationBuilder.CreateIndex(
                name: "IX_Actions_Scene",
                table: "Actions",
                column: "Scene");

            // State alone, so the actions in one State can be found without reading every row.
            migrationBuilder.CreateIndex(
                name: "IX_Actions_State",
                table: "Actions",
                column: "State");

            // Lets the actions sharing one TargetId be found by seek; no constraint says which
            // table TargetId refers to.
            migrationBuilder.CreateIndex(
                name: "IX_Actions_TargetId",
                table: "Actions",
                column: "TargetId");

            migrationBuilder.CreateIndex(
                name: "IX_AzResourceAutomations_LastTimeSeenUtc",
                table: "AzResourceAutomations",
                column: "LastTimeSeenUtc");

            migrationBuilder.CreateIndex(
                name: "IX_AzResourceAutomations_Scene",
                table: "AzResourceAutomations",
                column: "Scene");

            // This index and the next two each repeat the keys of the one before and add one
            // column, Enabled and then LastRunOk; SQL Server maintains all three on every insert,
            // and on updates that touch these columns.
            migrationBuilder.CreateIndex(
                name: "IX_AzResourceAutomations_Scene_ResourceId_Type",
                table: "AzResourceAutomations",
                columns: new[] { "Scene", "ResourceId", "Type" });

            migrationBuilder.CreateIndex(
                name: "IX_AzResourceAutomations_Scene_ResourceId_Type_Enabled",
                table: "AzResourceAutomations",
                columns: new[] { "Scene", "ResourceId", "Type", "Enabled" });

            migrationBuilder.CreateIndex(
                name: "IX_AzResourceAutomations_Scene_ResourceId_Type_Enabled_LastRunOk",
                table: "AzResourceAutomations",
                columns: new[] { "Scene", "ResourceId", "Type", "Enabled", "LastRunOk" });

            // ChangedUtc alone, so rows changed after a given time are found by a range seek.
            migrationBuilder.CreateIndex(
                name: "IX_HostPools_ChangedUtc",
                table: "HostPools",
                column: "ChangedUtc");

            // Id is already the primary key, so Scene plus Id matches at most one row; keeping
            // Exist in the key lets that row's Exist be read from this index alone.
            migrationBuilder.CreateIndex(
                name: "IX_HostPools_Scene_Id_Exist",
                table: "HostPools",
                columns: new[] { "Scene", "Id", "Exist" });

            // Scene with ResourceId, not unique: two host pool rows with the same scene and
            // resource id are both accepted.
            migrationBuilder.CreateIndex(
                name: "IX_HostPools_Scene_ResourceId",
                table: "HostPools",
                columns: new[] { "Scene", "ResourceId" });

            // Keys HostPoolId then TicksUtc, with Details included at the leaf level, so a tick
            // range of one host pool can be read from this index alone, Details included; SQL
            // Server allows nvarchar(max) as an included column though not as a key.
            migrationBuilder.CreateIndex(
                name: "IX_HostPoolStatistics_HostPoolId_TicksUtc",
                table: "HostPoolStatistics",
                columns: new[] { "HostPoolId", "TicksUtc" })
                .Annotation("SqlServer:Include", new[] { "Details" });

            // TicksUtc alone and explicitly nonclustered, for a range over TicksUtc across every
            // HostPoolId.
            migrationBuilder.CreateIndex(
                name: "IX_HostPoolStatistics_TicksUtc",
                table: "HostPoolStatistics",
                column: "TicksUtc")
                .Annotation("SqlServer:Clustered", false);

            // NextRunUtc leads, so a range on NextRunUtc seeks and State is then tested inside the
            // index; a filter on State alone cannot seek here.
            migrationBuilder.CreateIndex(
                name: "IX_Jobs_NextRunUtc_State",
                table: "Jobs",
                columns: new[] { "NextRunUtc", "State" });

            migrationBuilder.CreateIndex(
                name: "IX_Jobs_Scene_CorrelationId",
                table: "Jobs",
                columns: new[] { "Scene", "CorrelationId" });

            // StartTimeUtc alone and the next index, StartTimeUtc with State, share their first
            // key; both are kept up to date on each write.
            migrationBuilder.CreateIndex(
                name: "IX_Jobs_StartTimeUtc",
                table: "Jobs",
                column: "StartTimeUtc");

            migrationBuilder.CreateIndex(
                name: "IX_Jobs_StartTimeUtc_State",
                table: "Jobs",
                columns: new[] { "StartTimeUtc", "State" });

            // Target then Type, so the jobs of one target, optionally of one Type, are found by
            // seek.
            migrationBuilder.CreateIndex(
                name: "IX_Jobs_Target_Type",
                table: "Jobs",
                columns: new[] { "Target", "Type" });

            migrationBuilder.CreateIndex(
                name: "IX_Logs_DateTimeUtc",
                table: "Logs",
                column: "DateTimeUtc");

            migrationBuilder.CreateIndex(
                name: "IX_Logs_LogLevel",
                table: "Logs",
                column: "LogLevel");

            // Scene, CorrelationId, CorrelationParentId, Source in that order; a seek needs Scene
            // first, so entries of one correlation are found this way only when the scene is given
            // too.
            migrationBuilder.CreateIndex(
                name: "IX_Logs_Scene_CorrelationId_CorrelationParentId_Source",
                table: "Logs",
                columns: new[] { "Scene", "CorrelationId", "CorrelationParentId", "Source" });

            // Source alone; together with IX_Logs_LogLevel these keys stay short because both
            // columns hold at most 11 characters.
            migrationBuilder.CreateIndex(
                name: "IX_Logs_Source",
                table: "Logs",
                column: "Source");

            migrationBuilder.CreateIndex(
                name: "IX_RoleBasedAccesses_GroupId",
                table: "RoleBasedAccesses",
                column: "GroupId");

            // UpnOrGroupName holds at most 256 characters, 512 bytes, so with the 16-byte GroupId
            // the key stays at 528 bytes, within SQL Server's index key size.
            migrationBuilder.CreateIndex(
                name: "IX_RoleBasedAccesses_GroupId_UpnOrGroupName",
                table: "RoleBasedAccesses",
                columns: new[] { "GroupId", "UpnOrGroupName" });

            migrationBuilder.CreateIndex(
                name: "IX_SessionHosts_AssignedUser",
                table: "SessionHosts",
                column: "AssignedUser");

            migrationBuilder.CreateIndex(
                name: "IX_SessionHosts_ChangedUtc",
                table: "SessionHosts",
                column: "ChangedUtc");

            // Scene as key with HostPoolId and ResourceId included, so a query by Scene that needs
            // only those two columns is answered from the index leaf without reading the table.
            migrationBuilder.CreateIndex(
                name: "IX_SessionHosts_Scene",
                table: "SessionHosts",
                column: "Scene")
                .Annotation("SqlServer:Include", new[] { "HostPoolId", "ResourceId" });

            migrationBuilder.CreateIndex(
                name: "IX_SessionHosts_Scene_HostPoolId",
                table: "SessionHosts",
                columns: new[] { "Scene", "HostPoolId" });

            migrationBuilder.CreateIndex(
                name: "IX_SessionHosts_Scene_ResourceId",
                table: "SessionHosts",
                columns: new[] { "Scene", "ResourceId" });

            // VmResourceId alone, so the row holding a given VmResourceId is found by seek.
            migrationBuilder.CreateIndex(
                name: "IX_SessionHosts_VmResourceId",
                table: "SessionHosts",
                column: "VmResourceId");

            migrationBuilder.CreateIndex(
                name: "IX_SystemNotifications_Scene_Type",
                table: "SystemNotifications",
                columns: new[] { "Scene", "Type" });

            // ValidToUtc alone, so rows whose ValidToUtc lies before or after a given time are
            // found by a range seek.
            migrationBuilder.CreateIndex(
                name: "IX_SystemNotifications_ValidToUtc",
                table: "SystemNotifications",
                column: "ValidToUtc");

            migrationBuilder.CreateIndex(
                name: "IX_UserSessions_ChangedUtc",
                table: "UserSessions",
                column: "ChangedUtc");

            // IX_UserSessions_Scene_HostPoolId_SessionHostResourceId below starts with the same
            // two keys and adds SessionHostResourceId, so both serve a Scene plus HostPoolId
            // filter.
            migrationBuilder.CreateIndex(
                name: "IX_UserSessions_Scene_HostPoolId",
                table: "UserSessions",
                columns: new[] { "Scene", "HostPoolId" });

            migrationBuilder.CreateIndex(
                name: "IX_UserSessions_Scene_HostPoolId_SessionHostResourceId",
                table: "UserSessions",
                columns: new[] { "Scene", "HostPoolId", "SessionHostResourceId" });

            migrationBuilder.CreateIndex(
                name: "IX_UserSessions_Scene_ResourceId",
                table: "UserSessions",
                columns: new[] { "Scene", "ResourceId" });

            // Scene then Upn, so the sessions of one Upn are found by seek only when the scene is
            // given too.
            migrationBuilder.CreateIndex(
                name: "IX_UserSessions_Scene_Upn",
                table: "UserSessions",
                columns: new[] { "Scene", "Upn" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops all fourteen tables with every row they hold; this migration keeps no copy of
            // the data.
            migrationBuilder.DropTable(
                name: "Actions");

            migrationBuilder.DropTable(
                name: "AzResourceAutomations");

            migrationBuilder.DropTable(
                name: "HostPools");

            migrationBuilder.DropTable(
                name: "HostPoolStatistics");

            migrationBuilder.DropTable(
                name: "Jobs");

            migrationBuilder.DropTable(
                name: "Logs");

            migrationBuilder.DropTable(
                name: "RoleBasedAccesses");

            migrationBuilder.DropTable(
                name: "Scenes");

            migrationBuilder.DropTable(
                name: "ScriptCollections");

            migrationBuilder.DropTable(
                name: "Scripts");

            migrationBuilder.DropTable(
                name: "SessionHosts");

            migrationBuilder.DropTable(
                name: "SystemNotifications");

            migrationBuilder.DropTable(
                name: "SystemStates");

            // Last drop; afterwards none of the tables Up created remains.
            migrationBuilder.DropTable(
                name: "UserSessions");
        }
    }
}
