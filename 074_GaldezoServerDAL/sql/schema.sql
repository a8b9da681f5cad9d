-- Schema of the server database, as Galdezo.Server.DAL (074) reads and writes it.
-- Plain T-SQL: one batch per statement group, separated by GO. Version columns are rowversion;
-- tables whose cache synchronize batches read CHANGETABLE have change tracking enabled.
-- Tables, views, functions and procedures that only hidden SQL names (blank or encoded strings,
-- resource tables not in the repo) are not here: their layout is not known.

CREATE SCHEMA [Core];
GO
CREATE SCHEMA [DAL];
GO
CREATE SCHEMA [Events];
GO
CREATE SCHEMA [Galdezo];
GO
CREATE SCHEMA [Sync];
GO

CREATE TYPE [dbo].[GuidTableType] AS TABLE ([Value] uniqueidentifier NOT NULL);
GO
CREATE TYPE [dbo].[StringTableType] AS TABLE ([Value] varchar(255) NOT NULL);
GO

-- System, servers and zones -------------------------------------------------------------------

CREATE TABLE [System] (
	[Id] uniqueidentifier NOT NULL PRIMARY KEY,
	[Secret] varbinary(max) NOT NULL
);

CREATE TABLE [Server] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Type] tinyint NOT NULL,
	[FQDN] nvarchar(255) NOT NULL,
	[IP] nvarchar(64) NOT NULL,
	[Version] nvarchar(32) NOT NULL,
	[URL] nvarchar(1024) NULL,
	[Maintenance] bit NOT NULL DEFAULT 0,
	[Description] nvarchar(max) NULL,
	[RPC] nvarchar(1024) NULL,
	[Secret] varbinary(max) NULL,
	[Timestamp] rowversion NOT NULL,
	CONSTRAINT [UQ_Server_Name] UNIQUE ([Parent], [Name])
);
ALTER TABLE [Server] ENABLE CHANGE_TRACKING;

CREATE TABLE [Zones] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Enabled] bit NOT NULL,
	[VirtualHost] nvarchar(255) NOT NULL,
	[License] varbinary(max) NULL,
	[Secret] varbinary(max) NOT NULL,
	[Description] nvarchar(max) NULL,
	[Kind] tinyint NOT NULL DEFAULT 0,
	[Type] tinyint NOT NULL DEFAULT 0,
	[Certificate] uniqueidentifier NULL,
	[Settings] nvarchar(max) NULL,
	[Modified] rowversion NOT NULL,
	CONSTRAINT [UQ_Zones_Name] UNIQUE ([Parent], [Name]),
	CONSTRAINT [UQ_Zones_VirtualHost] UNIQUE ([VirtualHost])
);
ALTER TABLE [Zones] ENABLE CHANGE_TRACKING;

CREATE TABLE [Events].[ZoneLogins] (
	[Zone] uniqueidentifier NOT NULL,
	[LastUpdate] datetime2 NOT NULL
);

-- Settings, users and identities ---------------------------------------------------------------

CREATE TABLE [DAL].[Settings] (
	[Parent] uniqueidentifier NOT NULL,
	[Name] varchar(255) NOT NULL,
	[Value] nvarchar(max) NULL,
	[Force] bit NOT NULL DEFAULT 0,
	[ObjectVersion] rowversion NOT NULL,
	PRIMARY KEY ([Parent], [Name])
);
ALTER TABLE [DAL].[Settings] ENABLE CHANGE_TRACKING;

CREATE TABLE [dbo].[User] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL REFERENCES [Zones] ([ID]) ON DELETE CASCADE,
	[Username] nvarchar(255) NOT NULL,
	[Password] varbinary(64) NULL,
	[DisplayName] nvarchar(255) NULL,
	[Mail] nvarchar(255) NULL,
	[ResetPassword] bit NOT NULL DEFAULT 0,
	[Timestamp] rowversion NOT NULL,
	CONSTRAINT [UQ_User_Username] UNIQUE ([Parent], [Username])
);

CREATE TABLE [Core].[AuthSource] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL DEFAULT '00000000-0000-0000-0000-000000000000',
	[Icon] uniqueidentifier NULL,
	[Name] nvarchar(128) NOT NULL DEFAULT '',
	[Type] nvarchar(64) NOT NULL DEFAULT '',
	[Enabled] bit NOT NULL DEFAULT 0,
	[DisplayName] nvarchar(255) NULL,
	[Hidden] bit NOT NULL DEFAULT 0,
	[Description] nvarchar(max) NULL,
	[Settings] nvarchar(max) NULL,
	[Filters] nvarchar(max) NULL,
	[ObjectAction] char(1) NOT NULL DEFAULT 'I',
	[ObjectVersion] rowversion NOT NULL
);

CREATE TABLE [IdentityProviders] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Type] nvarchar(64) NOT NULL,
	[Enabled] bit NOT NULL,
	[Description] nvarchar(max) NULL,
	[Settings] nvarchar(max) NULL,
	[Modification] char(1) NOT NULL DEFAULT 'I',
	[rv] rowversion NOT NULL,
	CONSTRAINT [UQ_IdentityProviders_Name] UNIQUE ([Parent], [Name])
);

CREATE TABLE [Authenticators] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Type] nvarchar(64) NOT NULL,
	[Enabled] bit NOT NULL,
	[Identifier] nvarchar(255) NOT NULL,
	[Description] nvarchar(max) NULL,
	[Settings] nvarchar(max) NULL,
	[ObjectVersion] rowversion NOT NULL
);
ALTER TABLE [Authenticators] ENABLE CHANGE_TRACKING;

CREATE TABLE [dbo].[Context] (
	[Context] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Type] tinyint NOT NULL,
	[Enabled] bit NOT NULL,
	[Priority] int NOT NULL,
	[Authenticator] bit NOT NULL,
	[Description] nvarchar(max) NULL,
	[Filter] nvarchar(max) NULL,
	[ObjectVersion] rowversion NOT NULL,
	CONSTRAINT [UQ_Context_Name] UNIQUE ([Parent], [Name])
);
ALTER TABLE [dbo].[Context] ENABLE CHANGE_TRACKING;

CREATE TABLE [Credentials] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Type] tinyint NOT NULL,
	[Username] nvarchar(255) NULL,
	[Password] nvarchar(max) NULL,
	[Description] nvarchar(max) NULL,
	[Settings] nvarchar(max) NULL,
	[ObjectVersion] rowversion NOT NULL,
	CONSTRAINT [UQ_Credentials_Name] UNIQUE ([Parent], [Name])
);

CREATE TABLE [dbo].[Team] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Icon] uniqueidentifier NULL,
	[Name] nvarchar(64) NOT NULL,
	[Description] nvarchar(128) NULL,
	[_Date] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
	[_Version] rowversion NOT NULL,
	CONSTRAINT [UQ_Team_Name] UNIQUE ([Parent], [Name])
);
ALTER TABLE [dbo].[Team] ENABLE CHANGE_TRACKING;

CREATE TABLE [certificates] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[HasPrivateKey] bit NOT NULL,
	[Issuer] nvarchar(1024) NOT NULL,
	[IssuerName] nvarchar(1024) NOT NULL,
	[NotAfter] datetime2 NOT NULL,
	[NotBefore] datetime2 NOT NULL,
	[KeySize] int NOT NULL,
	[SerialNumber] nvarchar(128) NOT NULL,
	[Subject] nvarchar(1024) NOT NULL,
	[SubjectName] nvarchar(1024) NOT NULL,
	[Thumbprint] nvarchar(128) NOT NULL,
	[RawData] varbinary(max) NOT NULL,
	[Description] nvarchar(max) NULL,
	[Version] rowversion NOT NULL
);
ALTER TABLE [certificates] ENABLE CHANGE_TRACKING;

-- Packages and contents ------------------------------------------------------------------------

CREATE TABLE [Packages] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Icon] uniqueidentifier NULL,
	[Name] nvarchar(255) NOT NULL,
	[Type] nvarchar(64) NOT NULL,
	[Enabled] bit NOT NULL,
	[DisplayName] nvarchar(255) NULL,
	[CreatedAt] datetime2 NOT NULL,
	[Web] bit NOT NULL,
	[Offline] bit NOT NULL,
	[Excerpt] nvarchar(max) NULL,
	[Description] nvarchar(max) NULL,
	[Notes] nvarchar(max) NULL,
	[Website] nvarchar(1024) NULL,
	[Priority] int NOT NULL,
	[AutoLaunchable] bit NOT NULL,
	[Featured] bit NOT NULL,
	[Metadata] nvarchar(max) NULL,
	[DeletedAt] datetime2 NULL,
	[DeletedBy] nvarchar(255) NULL,
	[Operation] char(1) NOT NULL DEFAULT 'I',
	[Timestamp] rowversion NOT NULL,
	[SynchronizeMarker] AS CONVERT(bigint, [Timestamp])
);

CREATE TABLE [dbo].[Contents] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Size] bigint NOT NULL,
	[Hash] varbinary(64) NULL,
	[Modified] datetime2 NOT NULL DEFAULT GETUTCDATE(),
	[Filename] nvarchar(260) NOT NULL,
	[Count] int NOT NULL DEFAULT 0
);

CREATE TABLE [dbo].[Blobs] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY REFERENCES [dbo].[Contents] ([ID]) ON DELETE CASCADE,
	[Content] uniqueidentifier NOT NULL,
	[Data] varbinary(max) NULL,
	[Length] bigint NULL
);

CREATE TABLE [dbo].[ServerMap] (
	[Content] uniqueidentifier NOT NULL REFERENCES [dbo].[Contents] ([ID]) ON DELETE CASCADE,
	[Server] uniqueidentifier NOT NULL REFERENCES [Server] ([ID]) ON DELETE CASCADE,
	[State] tinyint NOT NULL DEFAULT 0,
	PRIMARY KEY ([Content], [Server])
);

CREATE TABLE [dbo].[InventoryItemRatings] (
	[Identity] nvarchar(255) NOT NULL,
	[Parent] uniqueidentifier NOT NULL,
	[Rating] tinyint NOT NULL,
	PRIMARY KEY ([Parent], [Identity])
);

CREATE TABLE [dbo].[Licenses] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Type] tinyint NOT NULL,
	[Unit] tinyint NOT NULL,
	[Count] int NOT NULL,
	[Cost] nvarchar(64) NOT NULL,
	[Enforce] bit NOT NULL,
	[LicenseKey] nvarchar(max) NULL,
	[Description] nvarchar(max) NULL,
	[ObjectVersion] rowversion NOT NULL
);
ALTER TABLE [dbo].[Licenses] ENABLE CHANGE_TRACKING;

CREATE TABLE [galdezo].[updates] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[ParentID] uniqueidentifier NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[Type] tinyint NOT NULL,
	[ContentID] uniqueidentifier NULL,
	[Enabled] bit NOT NULL DEFAULT 0,
	[Archived] bit NOT NULL DEFAULT 0,
	[Supersed] bit NOT NULL DEFAULT 0,
	[Version] nvarchar(32) NOT NULL,
	[Released] datetime2 NOT NULL,
	[Updated] datetime2 NULL,
	[Branch] nvarchar(64) NULL,
	[Minimum] nvarchar(32) NULL,
	[Size] bigint NOT NULL,
	[Hash] varbinary(64) NULL,
	[Url] nvarchar(1024) NULL,
	[Data] nvarchar(max) NULL,
	[Description] nvarchar(max) NULL,
	[InfoUrl] nvarchar(1024) NULL,
	[Timestamp] rowversion NOT NULL
);

-- Tasks ----------------------------------------------------------------------------------------

-- The task queue. Tasks.cs hides its SQL; these are the columns its reader takes, and the
-- scheduled task procedures below queue into it.
CREATE TABLE [Tasks] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Type] nvarchar(128) NOT NULL,
	[Name] nvarchar(255) NULL,
	[CreatedBy] nvarchar(255) NULL,
	[CreatedAt] datetime2 NOT NULL DEFAULT GETUTCDATE(),
	[StartedBy] uniqueidentifier NULL,
	[StartedAt] datetime2 NULL,
	[ContinueAt] datetime2 NULL,
	[CompletedAt] datetime2 NULL,
	[Progress] tinyint NOT NULL DEFAULT 0,
	[State] tinyint NOT NULL DEFAULT 0,
	[Source] uniqueidentifier NOT NULL,
	[Target] uniqueidentifier NULL,
	[Dependent] uniqueidentifier NULL,
	[Settings] nvarchar(max) NULL,
	[Result] nvarchar(max) NULL,
	[ObjectVersion] rowversion NOT NULL
);

CREATE TABLE [ScheduledTask] (
	[id] uniqueidentifier NOT NULL PRIMARY KEY,
	[parent] uniqueidentifier NOT NULL,
	[name] nvarchar(128) NOT NULL,
	[type] nvarchar(128) NOT NULL,
	[enabled] bit NOT NULL,
	[onDemand] bit NOT NULL,
	[multiInstance] tinyint NOT NULL,
	[lastRun] datetime2 NULL,
	[lastRunTask] uniqueidentifier NULL,
	[nextRun] datetime2 NULL,
	[target] uniqueidentifier NULL,
	[description] nvarchar(max) NULL,
	[settings] nvarchar(max) NULL,
	[notification] nvarchar(max) NULL,
	[trigger] nvarchar(max) NULL,
	[obj_ver] rowversion NOT NULL,
	CONSTRAINT [UQ_ScheduledTask_Name] UNIQUE ([parent], [name])
);
ALTER TABLE [ScheduledTask] ENABLE CHANGE_TRACKING;

-- Connectors, actions, filters, views, mail, messages, tags ------------------------------------

CREATE TABLE [Connector] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Type] nvarchar(128) NOT NULL,
	[Target] uniqueidentifier NULL,
	[Enabled] bit NOT NULL,
	[Method] tinyint NOT NULL,
	[Direction] tinyint NOT NULL,
	[PackageType] tinyint NOT NULL,
	[Prefix] nvarchar(64) NULL,
	[LastRun] datetime2 NULL,
	[Description] nvarchar(max) NULL,
	[Snapshots] nvarchar(max) NULL,
	[Entitlements] nvarchar(max) NULL,
	[Scoping] nvarchar(max) NULL,
	[Preferences] nvarchar(max) NULL,
	[Settings] nvarchar(max) NULL,
	[ObjectVersion] datetime2 NOT NULL DEFAULT SYSDATETIME(),
	CONSTRAINT [UQ_Connector_Name] UNIQUE ([Parent], [Name])
);
ALTER TABLE [Connector] ENABLE CHANGE_TRACKING;

CREATE TABLE [Types] (
	[ID] int NOT NULL PRIMARY KEY,
	[TS] bigint NOT NULL
);

CREATE TABLE [Actions] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Type] nvarchar(128) NOT NULL,
	[Enabled] bit NOT NULL,
	[Position] int NOT NULL,
	[IgnoreErrors] bit NOT NULL,
	[Context] tinyint NOT NULL,
	[Settings] nvarchar(max) NULL,
	[User] nvarchar(255) NULL,
	[KnowledgeItemID] uniqueidentifier NULL,
	[TS] rowversion NOT NULL
);

CREATE TABLE [Filters] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Type] nvarchar(64) NOT NULL,
	[FilterValue] nvarchar(max) NULL,
	[FilterOperator] tinyint NOT NULL,
	[Settings] nvarchar(max) NULL,
	[Changed] rowversion NOT NULL
);

CREATE TABLE [Registry] (
	[Name] nvarchar(128) NOT NULL PRIMARY KEY,
	[Value] bigint NOT NULL
);

CREATE TABLE [FilterCollection] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Type] tinyint NOT NULL,
	[Operator] tinyint NOT NULL,
	[Name] nvarchar(128) NULL,
	[Description] nvarchar(max) NULL,
	[Version] rowversion NOT NULL
);

CREATE TABLE [FilterSet] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[ObjectVersion] rowversion NOT NULL
);

CREATE TABLE [FilterSetAudit] (
	[ID] uniqueidentifier NOT NULL,
	[Parent] uniqueidentifier NOT NULL,
	[Source] char(1) NOT NULL
);

CREATE TABLE [Galdezo].[View] (
	[ViewID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Builtin] bit NOT NULL,
	[EntityType] tinyint NOT NULL,
	[SubType] nvarchar(64) NULL,
	[Description] nvarchar(max) NULL,
	[Settings] nvarchar(max) NULL,
	[ObjectVersion] rowversion NOT NULL
);

CREATE TABLE [Galdezo].[ViewState] (
	[ObjectVersion] bigint NOT NULL,
	[HasDependencyChanges] bit NOT NULL
);

CREATE TABLE [Galdezo].[ViewStateChanges] (
	[ViewID] uniqueidentifier NOT NULL
);

CREATE TABLE [dbo].[MailServer] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Enabled] bit NOT NULL,
	[Priority] int NOT NULL,
	[Server] nvarchar(255) NOT NULL,
	[Port] int NOT NULL,
	[Secure] bit NOT NULL,
	[Username] nvarchar(255) NULL,
	[Password] nvarchar(max) NULL,
	[From] nvarchar(255) NOT NULL,
	[Description] nvarchar(max) NULL,
	[Version] datetime NOT NULL DEFAULT getdate(),
	CONSTRAINT [UQ_MailServer_Name] UNIQUE ([Parent], [Name])
);

CREATE TABLE [dbo].[Messages] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Type] tinyint NOT NULL,
	[CreatedAt] datetime2 NOT NULL DEFAULT GETUTCDATE(),
	[CreatedBy] nvarchar(255) NULL,
	[ModifiedAt] datetime2 NULL,
	[ModifiedBy] nvarchar(255) NULL,
	[Subject] nvarchar(255) NULL,
	[Content] nvarchar(max) NULL,
	[ObjectVersion] rowversion NOT NULL
);

CREATE TABLE [EntityPolicies] (
	[ID] varchar(255) NOT NULL,
	[Parent] uniqueidentifier NOT NULL,
	[Policy] uniqueidentifier NOT NULL,
	[ObjectVersion] rowversion NOT NULL,
	PRIMARY KEY ([Parent], [ID])
);

CREATE TABLE [SystemVersions] (
	[SystemName] nvarchar(64) NOT NULL PRIMARY KEY,
	[GlobalVersion] bigint NOT NULL
);

CREATE TABLE [Server.EntityTag] (
	[Parent] uniqueidentifier NOT NULL,
	[Tag] uniqueidentifier NULL
);

CREATE TABLE [syst_variables] (
	[sysvar_id] varchar(255) NOT NULL,
	[sysvar_sysbranch_id] uniqueidentifier NOT NULL,
	[sysvar_value] nvarchar(max) NULL,
	[sysvar_deleted] bit NOT NULL DEFAULT 0,
	[sysvar_timestamp] rowversion NOT NULL,
	PRIMARY KEY ([sysvar_sysbranch_id], [sysvar_id])
);

-- Devices, sessions, workspaces ----------------------------------------------------------------

CREATE TABLE [Devices] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(255) NOT NULL,
	[FQDN] nvarchar(255) NOT NULL,
	[IP] nvarchar(64) NOT NULL,
	[Subnet] nvarchar(64) NULL,
	[MAC] nvarchar(64) NULL,
	[AgentVersion] nvarchar(32) NULL,
	[Platform] tinyint NOT NULL,
	[PlatformType] tinyint NOT NULL,
	[PlatformName] nvarchar(128) NULL,
	[PlatformVersion] nvarchar(64) NULL,
	[PlatformArch] tinyint NOT NULL,
	[PlatformLanguage] nvarchar(32) NULL,
	[Manufacturer] nvarchar(128) NULL,
	[Model] nvarchar(128) NULL,
	[LastContact] datetime2 NULL,
	[LastIdentity] nvarchar(255) NULL,
	[LWT] bigint NOT NULL DEFAULT 0,
	[tstamp] rowversion NOT NULL,
	CONSTRAINT [UQ_Devices_Name] UNIQUE ([Parent], [Name])
);

CREATE TABLE [Devices_Tree] (
	[ID] uniqueidentifier NOT NULL,
	[Child During] uniqueidentifier NULL,
	[Subtype] char(1) NOT NULL,
	[EndTime] datetime2 NOT NULL,
	[LWT] bigint NOT NULL,
	[FWT] bigint NOT NULL
);

CREATE TABLE [Changes] (
	[Modeltype] uniqueidentifier NOT NULL,
	[Subtype] char(1) NOT NULL,
	[disposed] datetime2 NULL,
	[tstamp] rowversion NOT NULL
);

CREATE TABLE [Changes_Devices] (
	[ID] uniqueidentifier NOT NULL,
	[Operation] char(1) NOT NULL
);

CREATE TABLE [dbo].[tblDeviceCollection] (
	[CollectionID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Description] nvarchar(max) NULL,
	[RowVersion] rowversion NOT NULL
);

CREATE TABLE [dbo].[tblSyncLog] (
	[RowVersion] bigint NOT NULL,
	[TableName] nvarchar(128) NOT NULL,
	[Action] char(1) NOT NULL,
	[ObjectID] uniqueidentifier NOT NULL,
	[Parent] uniqueidentifier NULL,
	[Name] nvarchar(128) NULL,
	[Description] nvarchar(max) NULL
);

CREATE TABLE [Session] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Type] tinyint NOT NULL,
	[Entity] uniqueidentifier NOT NULL,
	[Settings] nvarchar(max) NOT NULL,
	[CreatedAt] datetime2 NOT NULL DEFAULT GETUTCDATE(),
	[RefreshedAt] datetime2 NOT NULL DEFAULT GETUTCDATE()
);

CREATE TABLE [Device] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Type] tinyint NOT NULL,
	[Entity] uniqueidentifier NOT NULL,
	[Settings] nvarchar(max) NOT NULL,
	[CreatedAt] datetime2 NOT NULL DEFAULT GETUTCDATE(),
	[RefreshedAt] datetime2 NOT NULL DEFAULT GETUTCDATE()
);

CREATE TABLE [DeviceSession] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[SessionID] uniqueidentifier NOT NULL,
	[UserName] nvarchar(255) NULL,
	[RemoteIP] nvarchar(64) NULL,
	[Language] nvarchar(32) NULL,
	[ParentSession] uniqueidentifier NULL,
	[RefreshedAt] datetime2 NOT NULL DEFAULT GETUTCDATE()
);

CREATE TABLE [DeviceSessions] (
	[Id] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Session] uniqueidentifier NOT NULL,
	[SessionID] int NOT NULL,
	[UserName] nvarchar(255) NULL,
	[RemoteIP] nvarchar(64) NULL,
	[Language] nvarchar(32) NULL,
	[ParentSession] uniqueidentifier NULL,
	[Timestamp] rowversion NOT NULL
);
ALTER TABLE [DeviceSessions] ENABLE CHANGE_TRACKING;

CREATE TABLE [Workspaces] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Identity] varchar(128) NOT NULL,
	[LastAccessed] datetimeoffset NOT NULL,
	[xmin] rowversion NOT NULL
);
ALTER TABLE [Workspaces] ENABLE CHANGE_TRACKING;
GO

-- Views ----------------------------------------------------------------------------------------

-- Zone changes for the zone cache: one row per changed zone, numbered by its change version.
CREATE VIEW [Sync].[Login] AS
	SELECT CT.[SYS_CHANGE_VERSION] AS [Value], CONVERT(bit, 1) AS [IsFull], CT.[ID] AS [Target], CT.[SYS_CHANGE_OPERATION] AS [Operation]
	FROM CHANGETABLE(CHANGES [Zones], 0) AS CT;
GO

-- Device session changes for the device session cache.
CREATE VIEW [DeviceSessionsChanged] AS
	SELECT CT.[SYS_CHANGE_VERSION] AS [Timestamp], CONVERT(bit, 1) AS [Complete], CT.[SYS_CHANGE_OPERATION] AS [OperationType],
		CT.[Id], S.[Parent], S.[Session], S.[SessionID], S.[UserName], S.[RemoteIP], S.[Language], S.[ParentSession], S.[Timestamp] AS [ObjectVersion]
	FROM CHANGETABLE(CHANGES [DeviceSessions], 0) AS CT LEFT JOIN [DeviceSessions] AS S ON S.[Id] = CT.[Id];
GO

-- Scheduled tasks as ScheduledTasks.cs reads them.
CREATE VIEW [vc] AS
	SELECT [id], [parent], [name], [type], [enabled], [onDemand], [multiInstance], [lastRun], [lastRunTask], [nextRun], [target], [description], [settings], [notification], [trigger], [obj_ver]
	FROM [ScheduledTask];
GO

-- Functions ------------------------------------------------------------------------------------

-- Version of this schema.
CREATE FUNCTION [dbo].[Schema]() RETURNS int AS
BEGIN
	RETURN 1;
END;
GO

-- The setting @Name as the first parent of @Parent that holds it sees it; a forced value wins.
CREATE FUNCTION [DAL].[Settings_Query_Parent] (@Parent [dbo].[GuidTableType] READONLY, @Name varchar(255)) RETURNS TABLE AS RETURN (
	SELECT TOP 1 S.[Parent] AS [PR_Parent], S.[Name] AS [PR_Name], S.[Value] AS [PR_Value], S.[Force] AS [PR_Force], S.[ObjectVersion] AS [PR_ObjectVersion]
	FROM [DAL].[Settings] AS S
	WHERE S.[Name] = @Name AND S.[Parent] IN (SELECT [Value] FROM @Parent)
	ORDER BY S.[Force] DESC
);
GO

-- All settings held by @Parents.
CREATE FUNCTION [DAL].[Settings_Query_List] (@Parents [dbo].[GuidTableType] READONLY) RETURNS TABLE AS RETURN (
	SELECT S.[Parent] AS [PR_Parent], S.[Name] AS [PR_Name], S.[Value] AS [PR_Value], S.[Force] AS [PR_Force], S.[ObjectVersion] AS [PR_ObjectVersion]
	FROM [DAL].[Settings] AS S
	WHERE S.[Parent] IN (SELECT [Value] FROM @Parents)
);
GO

-- The settings named in @CascadeParent held by @Parents.
CREATE FUNCTION [DAL].[Settings_Query_Parents] (@Parents [dbo].[GuidTableType] READONLY, @CascadeParent [dbo].[StringTableType] READONLY) RETURNS TABLE AS RETURN (
	SELECT S.[Parent] AS [PR_Parent], S.[Name] AS [PR_Name], S.[Value] AS [PR_Value], S.[Force] AS [PR_Force], S.[ObjectVersion] AS [PR_ObjectVersion]
	FROM [DAL].[Settings] AS S
	WHERE S.[Parent] IN (SELECT [Value] FROM @Parents) AND S.[Name] IN (SELECT [Value] FROM @CascadeParent)
);
GO

-- Current change version, and whether changes since @Version can still be read from it.
CREATE FUNCTION [DAL].[Settings_Synchronized] (@Version bigint) RETURNS TABLE AS RETURN (
	SELECT CONVERT(bigint, COALESCE(CHANGE_TRACKING_CURRENT_VERSION(), 0)) AS [PR_Version],
		CONVERT(bit, CASE WHEN CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(N'[DAL].[Settings]')) <= @Version THEN 1 ELSE 0 END) AS [PR_FullSync]
);
GO

-- Settings changed since @Version.
CREATE FUNCTION [DAL].[Settings_Synchronized_Details] (@Version bigint) RETURNS TABLE AS RETURN (
	SELECT CT.[Name] AS [PR_Name], CT.[Parent] AS [PR_Parent], CT.[SYS_CHANGE_OPERATION] AS [PR_Change],
		S.[Value] AS [PR_Value], S.[Force] AS [PR_Force], S.[ObjectVersion] AS [PR_ObjectVersion]
	FROM CHANGETABLE(CHANGES [DAL].[Settings], @Version) AS CT
	LEFT JOIN [DAL].[Settings] AS S ON S.[Parent] = CT.[Parent] AND S.[Name] = CT.[Name]
);
GO

-- Procedures -----------------------------------------------------------------------------------

CREATE PROCEDURE [DAL].[Settings_Set] @ID varchar(255), @Parent uniqueidentifier, @Value nvarchar(max), @Force bit AS
BEGIN
	DELETE FROM [DAL].[Settings] WHERE [Parent] = @Parent AND [Name] = @ID;
	INSERT INTO [DAL].[Settings] ([Parent], [Name], [Value], [Force]) VALUES (@Parent, @ID, @Value, @Force);
END;
GO

CREATE PROCEDURE [DAL].[Settings_Unset] @Parent uniqueidentifier, @Name varchar(255) AS
BEGIN
	DELETE FROM [DAL].[Settings] WHERE [Parent] = @Parent AND [Name] = @Name;
END;
GO

CREATE PROCEDURE [DAL].[Settings_Reset] @Parent uniqueidentifier AS
BEGIN
	DELETE FROM [DAL].[Settings] WHERE [Parent] = @Parent;
END;
GO

CREATE PROCEDURE [sp_ScheduledTask_Add] @id uniqueidentifier, @parent uniqueidentifier, @name nvarchar(128), @type nvarchar(128), @enabled bit, @onDemand bit,
	@multiInstance tinyint, @target uniqueidentifier, @description nvarchar(max), @settings nvarchar(max), @notification nvarchar(max), @trigger nvarchar(max) AS
BEGIN
	INSERT INTO [ScheduledTask] ([id], [parent], [name], [type], [enabled], [onDemand], [multiInstance], [target], [description], [settings], [notification], [trigger])
	VALUES (@id, @parent, @name, @type, @enabled, @onDemand, @multiInstance, @target, @description, @settings, @notification, @trigger);
END;
GO

-- The current change version and whether changes since @ver_lu can still be read; then the
-- scheduled tasks changed since @ver_lu.
CREATE PROCEDURE [sp_ScheduledTask_List] @ver_lu bigint AS
BEGIN
	SELECT CONVERT(bigint, COALESCE(CHANGE_TRACKING_CURRENT_VERSION(), 0)),
		CONVERT(bit, CASE WHEN CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(N'[ScheduledTask]')) <= @ver_lu THEN 1 ELSE 0 END);
	SELECT CT.[id], CT.[SYS_CHANGE_OPERATION], T.[parent], T.[name], T.[type], T.[enabled], T.[onDemand], T.[multiInstance], T.[lastRun], T.[lastRunTask],
		T.[nextRun], T.[target], T.[description], T.[settings], T.[notification], T.[trigger], T.[obj_ver]
	FROM CHANGETABLE(CHANGES [ScheduledTask], @ver_lu) AS CT LEFT JOIN [ScheduledTask] AS T ON T.[id] = CT.[id]
	ORDER BY CT.[SYS_CHANGE_VERSION];
END;
GO

CREATE PROCEDURE [sp_ScheduledTask_Remove] @id uniqueidentifier AS
BEGIN
	DELETE FROM [ScheduledTask] WHERE [id] = @id;
END;
GO

-- Queues a run of scheduled task @id as task @serviceId from server @server and returns the
-- task's id, or nothing when the scheduled task does not exist.
CREATE PROCEDURE [sp_ScheduledTask_Start] @id uniqueidentifier, @serviceId uniqueidentifier, @server uniqueidentifier, @startedBy nvarchar(255), @target uniqueidentifier AS
BEGIN
	INSERT INTO [Tasks] ([ID], [Parent], [Type], [Name], [CreatedBy], [Source], [Target], [Settings])
	SELECT @serviceId, [parent], [type], [name], @startedBy, @server, COALESCE(@target, [target]), [settings] FROM [ScheduledTask] WHERE [id] = @id;
	UPDATE [ScheduledTask] SET [lastRun] = GETUTCDATE(), [lastRunTask] = @serviceId WHERE [id] = @id;
	SELECT [ID] FROM [Tasks] WHERE [ID] = @serviceId;
END;
GO

-- Queues a run, as task @serviceId from server @server, of the enabled scheduled task whose next
-- run is due first, clears its next run and returns it; nothing when none is due.
CREATE PROCEDURE [sp_ScheduledTask_Tirgger] @server uniqueidentifier, @serviceId uniqueidentifier AS
BEGIN
	UPDATE [ScheduledTask] SET [lastRun] = GETUTCDATE(), [lastRunTask] = @serviceId, [nextRun] = NULL
	WHERE [id] = (SELECT TOP 1 [id] FROM [ScheduledTask] WHERE [enabled] = 1 AND [nextRun] <= GETUTCDATE() ORDER BY [nextRun]);
	INSERT INTO [Tasks] ([ID], [Parent], [Type], [Name], [Source], [Target], [Settings])
	SELECT @serviceId, [parent], [type], [name], @server, [target], [settings] FROM [ScheduledTask] WHERE [lastRunTask] = @serviceId;
	SELECT [id], [lastRun], [trigger] FROM [ScheduledTask] WHERE [lastRunTask] = @serviceId;
END;
GO
