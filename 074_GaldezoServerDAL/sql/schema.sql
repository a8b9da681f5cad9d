-- Schema of the server database, as Galdezo.Server.DAL (074) reads and writes it: every table
-- and column its readable queries name, the keys and unique constraints they rely on, and the
-- procedures and functions they call, written from their callers. Plain T-SQL, batches split by
-- GO lines. Version columns are rowversion. Change tracking, which the CHANGETABLE queries of
-- the cache synchronize batches read, is switched on by change-tracking.sql; first-run.sql adds
-- the rows the server start needs. Apply the three in that order to a new, empty database.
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
CREATE SCHEMA [Insights];
GO
CREATE SCHEMA [Sync];
GO

CREATE TYPE [dbo].[GuidTableType] AS TABLE ([Value] uniqueidentifier NOT NULL);
GO
CREATE TYPE [dbo].[StringTableType] AS TABLE ([Value] varchar(255) NOT NULL);
GO
CREATE TYPE [Insights].[tt_Data] AS TABLE ([Entity] uniqueidentifier NOT NULL, [Type] smallint NOT NULL, [Value] float NOT NULL);
GO
CREATE TYPE [galdezo].[updates_item] AS TABLE (
	[ID] uniqueidentifier NOT NULL, [Name] nvarchar(255) NOT NULL, [Type] tinyint NOT NULL, [Superseded] bit NOT NULL, [Version] nvarchar(32) NOT NULL,
	[ReleasedAt] datetime2 NOT NULL, [ModifiedAt] datetime2 NULL, [Branch] nvarchar(64) NULL, [Minimum] nvarchar(32) NULL, [Size] bigint NOT NULL,
	[Hash] varbinary(64) NULL, [Url] nvarchar(1024) NULL, [Data] nvarchar(max) NULL, [Description] nvarchar(max) NULL, [InfoUrl] nvarchar(1024) NULL
);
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
	[Timestamp] rowversion,
	CONSTRAINT [UQ_Server_Name] UNIQUE ([Parent], [Name])
);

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
	[Modified] rowversion,
	CONSTRAINT [UQ_Zones_Name] UNIQUE ([Parent], [Name]),
	CONSTRAINT [UQ_Zones_VirtualHost] UNIQUE ([VirtualHost])
);

CREATE TABLE [Events].[ZoneLogins] (
	[Zone] uniqueidentifier NOT NULL,
	[LastUpdate] datetime2 NOT NULL
);

-- Settings, users and identities ---------------------------------------------------------------

-- Settings are written by the [DAL].[Settings_*] procedures only; each change is logged in
-- [DAL].[SettingsLog], whose number is the setting's version and what the settings cache reads.
CREATE TABLE [DAL].[Settings] (
	[Parent] uniqueidentifier NOT NULL,
	[Name] varchar(255) NOT NULL,
	[Value] nvarchar(max) NULL,
	[Force] bit NOT NULL DEFAULT 0,
	[ObjectVersion] binary(8) NOT NULL,
	PRIMARY KEY ([Parent], [Name])
);

CREATE TABLE [DAL].[SettingsLog] (
	[Version] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] varchar(255) NOT NULL
);

CREATE TABLE [dbo].[User] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL REFERENCES [Zones] ([ID]) ON DELETE CASCADE,
	[Username] nvarchar(255) NOT NULL,
	[Password] varbinary(64) NULL,
	[DisplayName] nvarchar(255) NULL,
	[Mail] nvarchar(255) NULL,
	[ResetPassword] bit NOT NULL DEFAULT 0,
	[Timestamp] rowversion,
	CONSTRAINT [UQ_User_Username] UNIQUE ([Parent], [Username])
);

-- The authenticator of an identity source: one per source.
CREATE TABLE [Identity.Source.Authenticator] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL UNIQUE,
	[Authenticator] uniqueidentifier NOT NULL,
	[Prefix] nvarchar(255) NULL,
	[Suffix] nvarchar(255) NULL,
	[ObjectVersion] rowversion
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
	[ObjectVersion] rowversion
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
	[rv] rowversion,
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
	[ObjectVersion] rowversion
);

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
	[ObjectVersion] rowversion,
	CONSTRAINT [UQ_Context_Name] UNIQUE ([Parent], [Name])
);

CREATE TABLE [Credentials] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Name] nvarchar(128) NOT NULL,
	[Type] tinyint NOT NULL,
	[Username] nvarchar(255) NULL,
	[Password] nvarchar(max) NULL,
	[Description] nvarchar(max) NULL,
	[Settings] nvarchar(max) NULL,
	[ObjectVersion] rowversion,
	CONSTRAINT [UQ_Credentials_Name] UNIQUE ([Parent], [Name])
);

CREATE TABLE [dbo].[Team] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Icon] uniqueidentifier NULL,
	[Name] nvarchar(64) NOT NULL,
	[Description] nvarchar(128) NULL,
	[_Date] datetime2 NOT NULL DEFAULT SYSUTCDATETIME(),
	[_Version] rowversion,
	CONSTRAINT [UQ_Team_Name] UNIQUE ([Parent], [Name])
);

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
	[Version] rowversion
);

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
	[Timestamp] rowversion,
	[SynchronizeMarker] AS (CAST([Timestamp] AS bigint))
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

-- Which server holds which content: State 0 queued, 1 in progress, 2 available. A content
-- without a row for a server is queued for it; a row whose content is gone (removed) stays until
-- that server has dropped its copy.
CREATE TABLE [dbo].[ServerMap] (
	[Content] uniqueidentifier NOT NULL,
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
	[ObjectVersion] rowversion
);

CREATE TABLE [dbo].[LicensePackages] (
	[Parent] uniqueidentifier NOT NULL REFERENCES [dbo].[Licenses] ([ID]) ON DELETE CASCADE,
	[Package] uniqueidentifier NOT NULL REFERENCES [Packages] ([ID]) ON DELETE CASCADE,
	PRIMARY KEY ([Parent], [Package])
);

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
	[Timestamp] rowversion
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
	[ObjectVersion] rowversion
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
	[obj_ver] rowversion,
	CONSTRAINT [UQ_ScheduledTask_Name] UNIQUE ([parent], [name])
);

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
	[TS] rowversion
);

CREATE TABLE [Filters] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Type] nvarchar(64) NOT NULL,
	[FilterValue] nvarchar(max) NULL,
	[FilterOperator] tinyint NOT NULL,
	[Settings] nvarchar(max) NULL,
	[Changed] rowversion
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
	[Version] rowversion
);

CREATE TABLE [FilterSet] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[ObjectVersion] rowversion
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
	[ObjectVersion] rowversion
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
	[ObjectVersion] rowversion
);

CREATE TABLE [EntityPolicies] (
	[ID] varchar(255) NOT NULL,
	[Parent] uniqueidentifier NOT NULL,
	[Policy] uniqueidentifier NOT NULL,
	[ObjectVersion] rowversion,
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
	[sysvar_timestamp] rowversion,
	PRIMARY KEY ([sysvar_sysbranch_id], [sysvar_id])
);

-- Insights: metric samples. Level 1 holds what the server adds each sample interval; levels 2-4
-- hold the samples rolled up from the level below. [End] is the end of the sample's interval.
CREATE TABLE [Insights].[Data] (
	[Level] tinyint NOT NULL,
	[Entity] uniqueidentifier NOT NULL,
	[Type] smallint NOT NULL,
	[End] datetime2 NOT NULL,
	[Value] float NOT NULL,
	PRIMARY KEY ([Level], [Entity], [Type], [End])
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
	[tstamp] rowversion,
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
	[tstamp] rowversion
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
	[RowVersion] rowversion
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
	[Timestamp] rowversion
);

CREATE TABLE [Workspaces] (
	[ID] uniqueidentifier NOT NULL PRIMARY KEY,
	[Parent] uniqueidentifier NOT NULL,
	[Identity] varchar(128) NOT NULL,
	[LastAccessed] datetimeoffset NOT NULL,
	[xmin] rowversion
);
GO

-- Views ----------------------------------------------------------------------------------------


-- Credentials as the credential cache reads them: every current row, re-read in full.
CREATE VIEW [CredentialChanges] AS
	SELECT [ID], 'U' AS [Operation], [Parent], [Name], [Type], [Username], [Password], [Description], [Settings], [ObjectVersion]
	FROM [Credentials];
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
	RETURN 1
END
GO

-- The ids of a guid list.
CREATE FUNCTION [galdezo].[iter_guidlist] (@Values [dbo].[GuidTableType] READONLY) RETURNS TABLE AS RETURN (
	SELECT [Value] FROM @Values
);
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


-- The last settings change, and that changes since any earlier one can be read.
CREATE FUNCTION [DAL].[Settings_Synchronized] (@Version bigint) RETURNS TABLE AS RETURN (
	SELECT CONVERT(bigint, COALESCE(MAX(L.[Version]), 0)) AS [PR_Version], CONVERT(bit, 1) AS [PR_FullSync]
	FROM [DAL].[SettingsLog] AS L
);
GO

-- Settings changed since @Version: updated (U) when the setting is there, else removed (D).
CREATE FUNCTION [DAL].[Settings_Synchronized_Details] (@Version bigint) RETURNS TABLE AS RETURN (
	SELECT L.[Name] AS [PR_Name], L.[Parent] AS [PR_Parent], CASE WHEN S.[Name] IS NULL THEN 'D' ELSE 'U' END AS [PR_Change],
		S.[Value] AS [PR_Value], S.[Force] AS [PR_Force], S.[ObjectVersion] AS [PR_ObjectVersion]
	FROM (SELECT DISTINCT [Parent], [Name] FROM [DAL].[SettingsLog] WHERE [Version] > @Version) AS L
	LEFT JOIN [DAL].[Settings] AS S ON S.[Parent] = L.[Parent] AND S.[Name] = L.[Name]
);
GO

-- The cache synchronize pair of [Server.EntityTag]: the tags are re-read in full each time
-- (ResultsetMembershipChange 0: the changeset replaces the cache).
CREATE FUNCTION [dbo].[Server.Cache.Synchronize] (@Table nvarchar(128), @Since bigint) RETURNS TABLE AS RETURN (
	SELECT CONVERT(bigint, @@DBTS) AS [DataTimestamp], CONVERT(bit, 0) AS [ResultsetMembershipChange]
);
GO

CREATE FUNCTION [dbo].[Server.Cache.GetChangeset] (@Table nvarchar(128), @Since bigint) RETURNS TABLE AS RETURN (
	SELECT [Parent], [Tag], 'I' AS [TC] FROM [Server.EntityTag] WHERE @Table = 'Server.EntityTag' AND [Tag] IS NOT NULL
);
GO

-- The insights level that samples of @Entity/@Type are read from for a range that starts at
-- @Start: the finest level holding samples from @Start on, else the one reaching back furthest.
CREATE FUNCTION [Insights].[fn_Level] (@Entity uniqueidentifier, @Type smallint, @Start datetime2) RETURNS TABLE AS RETURN (
	SELECT TOP 1 L.[Level]
	FROM (SELECT [Level], MIN([End]) AS [First] FROM [Insights].[Data] WHERE [Entity] = @Entity AND [Type] = @Type GROUP BY [Level]) AS L
	ORDER BY CASE WHEN L.[First] <= @Start THEN @Start ELSE L.[First] END, L.[Level]
);
GO

-- Procedures -----------------------------------------------------------------------------------

CREATE PROCEDURE [DAL].[Settings_Set] @ID varchar(255), @Parent uniqueidentifier, @Value nvarchar(max), @Force bit AS
BEGIN
	INSERT INTO [DAL].[SettingsLog] ([Parent], [Name]) VALUES (@Parent, @ID);
	DELETE FROM [DAL].[Settings] WHERE [Parent] = @Parent AND [Name] = @ID;
	INSERT INTO [DAL].[Settings] ([Parent], [Name], [Value], [Force], [ObjectVersion])
	VALUES (@Parent, @ID, @Value, @Force, CONVERT(binary(8), CONVERT(bigint, SCOPE_IDENTITY())));
END;
GO

CREATE PROCEDURE [DAL].[Settings_Unset] @Parent uniqueidentifier, @Name varchar(255) AS
BEGIN
	INSERT INTO [DAL].[SettingsLog] ([Parent], [Name]) SELECT [Parent], [Name] FROM [DAL].[Settings] WHERE [Parent] = @Parent AND [Name] = @Name;
	DELETE FROM [DAL].[Settings] WHERE [Parent] = @Parent AND [Name] = @Name;
END;
GO

CREATE PROCEDURE [DAL].[Settings_Reset] @Parent uniqueidentifier AS
BEGIN
	INSERT INTO [DAL].[SettingsLog] ([Parent], [Name]) SELECT [Parent], [Name] FROM [DAL].[Settings] WHERE [Parent] = @Parent;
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

-- Content replication (ContentStates): what each server holds, see [dbo].[ServerMap].

-- Queued, in progress and available contents of @serverId, the size it holds and the size of all.
CREATE PROCEDURE [SelectStatesForServer] @serverId uniqueidentifier AS
BEGIN
	SELECT COUNT(CASE WHEN M.[State] IS NULL OR M.[State] = 0 THEN 1 END), COUNT(CASE WHEN M.[State] = 1 THEN 1 END), COUNT(CASE WHEN M.[State] = 2 THEN 1 END),
		SUM(CASE WHEN M.[State] = 2 THEN C.[Size] ELSE 0 END), SUM(C.[Size])
	FROM [dbo].[Contents] AS C LEFT JOIN [dbo].[ServerMap] AS M ON M.[Content] = C.[ID] AND M.[Server] = @serverId;
END;
GO

-- The URLs of the other servers that hold content @parentId.
CREATE PROCEDURE [SelectContentSources] @parentId uniqueidentifier, @serverId uniqueidentifier AS
BEGIN
	SELECT S.[URL] FROM [dbo].[ServerMap] AS M INNER JOIN [Server] AS S ON S.[ID] = M.[Server]
	WHERE M.[Content] = @parentId AND M.[Server] <> @serverId AND M.[State] = 2 AND S.[URL] IS NOT NULL;
END;
GO

-- @serverId holds content @parentId.
CREATE PROCEDURE [UpdateStateCommit] @parentId uniqueidentifier, @serverId uniqueidentifier AS
BEGIN
	UPDATE [dbo].[ServerMap] SET [State] = 2 WHERE [Content] = @parentId AND [Server] = @serverId;
	INSERT INTO [dbo].[ServerMap] ([Content], [Server], [State]) SELECT @parentId, @serverId, 2
	WHERE NOT EXISTS (SELECT 1 FROM [dbo].[ServerMap] WHERE [Content] = @parentId AND [Server] = @serverId);
END;
GO

CREATE PROCEDURE [UpdateModifyState] @parent uniqueidentifier, @serverId uniqueidentifier, @state tinyint AS
BEGIN
	UPDATE [dbo].[ServerMap] SET [State] = @state WHERE [Content] = @parent AND [Server] = @serverId;
END;
GO

CREATE PROCEDURE [DeleteContentsForServer] @parentId uniqueidentifier, @serverId uniqueidentifier AS
BEGIN
	DELETE FROM [dbo].[ServerMap] WHERE [Content] = @parentId AND [Server] = @serverId;
END;
GO

-- Downloads of @serverId that never completed are queued again.
CREATE PROCEDURE [DeleteFailedForServer] @serverId uniqueidentifier AS
BEGIN
	DELETE FROM [dbo].[ServerMap] WHERE [Server] = @serverId AND [State] = 1;
END;
GO

-- The next content for @serverId: the oldest queued one, now in progress (State 1), else one that
-- was removed (State 4); nothing when there is none.
CREATE PROCEDURE [SelectItemState] @serverId uniqueidentifier AS
BEGIN
	DECLARE @parent uniqueidentifier = (SELECT TOP 1 C.[ID] FROM [dbo].[Contents] AS C LEFT JOIN [dbo].[ServerMap] AS M ON M.[Content] = C.[ID] AND M.[Server] = @serverId
		WHERE M.[State] IS NULL OR M.[State] = 0 ORDER BY C.[Modified]);
	IF @parent IS NOT NULL
	BEGIN
		UPDATE [dbo].[ServerMap] SET [State] = 1 WHERE [Content] = @parent AND [Server] = @serverId;
		INSERT INTO [dbo].[ServerMap] ([Content], [Server], [State]) SELECT @parent, @serverId, 1
		WHERE NOT EXISTS (SELECT 1 FROM [dbo].[ServerMap] WHERE [Content] = @parent AND [Server] = @serverId);
		SELECT [Content], [State] FROM [dbo].[ServerMap] WHERE [Content] = @parent AND [Server] = @serverId;
		RETURN;
	END
	SELECT TOP 1 M.[Content], CONVERT(tinyint, 4) FROM [dbo].[ServerMap] AS M
	WHERE M.[Server] = @serverId AND NOT EXISTS (SELECT 1 FROM [dbo].[Contents] AS C WHERE C.[ID] = M.[Content]);
END;
GO

-- Insights (see [Insights].[Data]). The server adds level 1 samples; the rollups sum the samples of
-- the level below into samples of @SampleSize minutes (@SampleSizeFactor of the level below), for
-- each interval that is over and newer than the level's last sample; the cleans drop samples older
-- than @Age hours. The DAL runs the fn_ readers as commands, so they are procedures too.

CREATE PROCEDURE [Insights].[sp_AddData] @End datetime2, @Data [Insights].[tt_Data] READONLY AS
BEGIN
	UPDATE [Insights].[Data] SET [Value] = [Value] + (SELECT SUM(D.[Value]) FROM @Data AS D WHERE D.[Entity] = [Data].[Entity] AND D.[Type] = [Data].[Type])
	WHERE [Level] = 1 AND [End] = @End AND EXISTS (SELECT 1 FROM @Data AS D WHERE D.[Entity] = [Data].[Entity] AND D.[Type] = [Data].[Type]);
	INSERT INTO [Insights].[Data] ([Level], [Entity], [Type], [End], [Value])
	SELECT 1, D.[Entity], D.[Type], @End, SUM(D.[Value]) FROM @Data AS D
	WHERE NOT EXISTS (SELECT 1 FROM [Insights].[Data] AS I WHERE I.[Level] = 1 AND I.[Entity] = D.[Entity] AND I.[Type] = D.[Type] AND I.[End] = @End)
	GROUP BY D.[Entity], D.[Type];
END;
GO

CREATE PROCEDURE [Insights].[sp_Rollup] @Level tinyint, @SampleSize int, @SampleSizeFactor int AS
BEGIN
	DECLARE @Last datetime2 = (SELECT MAX([End]) FROM [Insights].[Data] WHERE [Level] = @Level);
	INSERT INTO [Insights].[Data] ([Level], [Entity], [Type], [End], [Value])
	SELECT @Level, S.[Entity], S.[Type], S.[Period], SUM(S.[Value])
	FROM (SELECT [Entity], [Type], [Value], DATEADD(MINUTE, (DATEDIFF(MINUTE, '2000-01-01', [End]) + @SampleSize - 1) / @SampleSize * @SampleSize, '2000-01-01') AS [Period]
		FROM [Insights].[Data] WHERE [Level] = @Level - 1) AS S
	WHERE (@Last IS NULL OR S.[Period] > @Last) AND S.[Period] <= DATEADD(MINUTE, -(@SampleSize / @SampleSizeFactor), GETUTCDATE())
	GROUP BY S.[Entity], S.[Type], S.[Period];
END;
GO

CREATE PROCEDURE [Insights].[sp_Rollup5Minutes] @SampleSize int, @SampleSizeFactor int AS
	EXEC [Insights].[sp_Rollup] 2, @SampleSize, @SampleSizeFactor;
GO

CREATE PROCEDURE [Insights].[sp_Rollup1Hour] @SampleSize int, @SampleSizeFactor int AS
	EXEC [Insights].[sp_Rollup] 3, @SampleSize, @SampleSizeFactor;
GO

CREATE PROCEDURE [Insights].[sp_Rollup1Day] @SampleSize int, @SampleSizeFactor int AS
	EXEC [Insights].[sp_Rollup] 4, @SampleSize, @SampleSizeFactor;
GO

CREATE PROCEDURE [Insights].[sp_Clean1] @SampleSize int, @Age int AS
	DELETE FROM [Insights].[Data] WHERE [Level] = 1 AND [End] < DATEADD(HOUR, -@Age, GETUTCDATE());
GO

CREATE PROCEDURE [Insights].[sp_Clean2] @SampleSize int, @Age int AS
	DELETE FROM [Insights].[Data] WHERE [Level] = 2 AND [End] < DATEADD(HOUR, -@Age, GETUTCDATE());
GO

CREATE PROCEDURE [Insights].[sp_Clean3] @SampleSize int, @Age int AS
	DELETE FROM [Insights].[Data] WHERE [Level] = 3 AND [End] < DATEADD(HOUR, -@Age, GETUTCDATE());
GO

CREATE PROCEDURE [Insights].[sp_Clean4] @SampleSize int, @Age int AS
	DELETE FROM [Insights].[Data] WHERE [Level] = 4 AND [End] < DATEADD(HOUR, -@Age, GETUTCDATE());
GO

-- Samples of entities that are gone: metrics are kept for zones, servers and packages.
CREATE PROCEDURE [Insights].[sp_CleanMetrics] AS
	DELETE FROM [Insights].[Data] WHERE [Entity] NOT IN (SELECT [ID] FROM [Zones]) AND [Entity] NOT IN (SELECT [ID] FROM [Server]) AND [Entity] NOT IN (SELECT [ID] FROM [Packages]);
GO

-- The samples of @Entity/@Type that end after @Start and by @End, summed (@Aggr 1), averaged (2),
-- least (3) or greatest (4) per interval of @SampleInterval minutes, by the interval's end.
CREATE PROCEDURE [Insights].[fn_Data] @Entity uniqueidentifier, @Type smallint, @Start datetime2, @End datetime2, @Aggr tinyint, @SampleInterval int AS
BEGIN
	SELECT S.[Period], CASE @Aggr WHEN 2 THEN AVG(S.[Value]) WHEN 3 THEN MIN(S.[Value]) WHEN 4 THEN MAX(S.[Value]) ELSE SUM(S.[Value]) END
	FROM (SELECT [Value], DATEADD(MINUTE, (DATEDIFF(MINUTE, '2000-01-01', [End]) + @SampleInterval - 1) / @SampleInterval * @SampleInterval, '2000-01-01') AS [Period]
		FROM [Insights].[Data] WHERE [Level] = (SELECT [Level] FROM [Insights].[fn_Level](@Entity, @Type, @Start)) AND [Entity] = @Entity AND [Type] = @Type AND [End] > @Start AND [End] <= @End) AS S
	GROUP BY S.[Period]
	ORDER BY S.[Period];
END;
GO

-- The sum of the samples of @Entity/@Type that end after @Start and by @End.
CREATE PROCEDURE [Insights].[fn_Aggr_Date] @Entity uniqueidentifier, @Type smallint, @Start datetime2, @End datetime2 AS
	SELECT CONVERT(float, COALESCE(SUM([Value]), 0)) FROM [Insights].[Data]
	WHERE [Level] = (SELECT [Level] FROM [Insights].[fn_Level](@Entity, @Type, @Start)) AND [Entity] = @Entity AND [Type] = @Type AND [End] > @Start AND [End] <= @End;
GO

-- The greatest of those samples.
CREATE PROCEDURE [Insights].[fn_Aggr_Date_Sample_Total] @Entity uniqueidentifier, @Type smallint, @Start datetime2, @End datetime2 AS
	SELECT CONVERT(float, COALESCE(MAX([Value]), 0)) FROM [Insights].[Data]
	WHERE [Level] = (SELECT [Level] FROM [Insights].[fn_Level](@Entity, @Type, @Start)) AND [Entity] = @Entity AND [Type] = @Type AND [End] > @Start AND [End] <= @End;
GO

-- Identity source authenticators: one per identity source (@Parent); Set gives back the row's id.

CREATE PROCEDURE [Identity.Source.Authenticator.Set] @ID uniqueidentifier, @Parent uniqueidentifier, @Authenticator uniqueidentifier, @Prefix nvarchar(255), @Suffix nvarchar(255) AS
BEGIN
	UPDATE [Identity.Source.Authenticator] SET [Authenticator] = @Authenticator, [Prefix] = @Prefix, [Suffix] = @Suffix WHERE [Parent] = @Parent;
	INSERT INTO [Identity.Source.Authenticator] ([ID], [Parent], [Authenticator], [Prefix], [Suffix]) SELECT @ID, @Parent, @Authenticator, @Prefix, @Suffix
	WHERE NOT EXISTS (SELECT 1 FROM [Identity.Source.Authenticator] WHERE [Parent] = @Parent);
	SELECT [ID] FROM [Identity.Source.Authenticator] WHERE [Parent] = @Parent;
END;
GO

CREATE PROCEDURE [Identity.Source.Authenticator.GetByID] @ID uniqueidentifier AS
	SELECT [ID], [Parent], [Authenticator], [Prefix], [Suffix], [ObjectVersion] FROM [Identity.Source.Authenticator] WHERE [ID] = @ID;
GO

CREATE PROCEDURE [Identity.Source.Authenticator.GetByParent] @Parent uniqueidentifier AS
	SELECT [ID], [Parent], [Authenticator], [Prefix], [Suffix], [ObjectVersion] FROM [Identity.Source.Authenticator] WHERE [Parent] = @Parent;
GO

-- The identity sources of authenticator @ID.
CREATE PROCEDURE [Identity.Source.Authenticator.ListByParent] @ID uniqueidentifier AS
	SELECT [ID], [Parent], [Authenticator], [Prefix], [Suffix], [ObjectVersion] FROM [Identity.Source.Authenticator] WHERE [Authenticator] = @ID;
GO

CREATE PROCEDURE [Identity.Source.Authenticator.List] AS
	SELECT [ID], [Parent], [Authenticator], [Prefix], [Suffix], [ObjectVersion] FROM [Identity.Source.Authenticator];
GO

CREATE PROCEDURE [Identity.Source.Authenticator.RemoveByID] @ID uniqueidentifier AS
	DELETE FROM [Identity.Source.Authenticator] WHERE [ID] = @ID;
GO

-- Filter collections: the cache re-reads them in full; an entity's collection (Type 1) is saved
-- in place of the one it had.

CREATE PROCEDURE [FilterCollection_Synchronize] @Timestamp bigint AS
BEGIN
	SELECT CONVERT(bigint, @@DBTS), CONVERT(bit, 0);
	SELECT [ID], 'U', [Parent], [Type], [Operator], [Name], [Description], [Version] FROM [FilterCollection];
END;
GO

CREATE PROCEDURE [FilterCollection_Save] @ID uniqueidentifier, @Parent uniqueidentifier, @Operator tinyint AS
BEGIN
	DELETE FROM [FilterCollection] WHERE [Parent] = @Parent AND [Type] = 1;
	INSERT INTO [FilterCollection] ([ID], [Parent], [Type], [Operator]) VALUES (@ID, @Parent, 1, @Operator);
END;
GO

-- Variables: an unset variable is kept as deleted.

CREATE PROCEDURE [SYSP_VARIABLE_SET] @variable varchar(255), @branch uniqueidentifier, @value nvarchar(max) AS
BEGIN
	UPDATE [syst_variables] SET [sysvar_value] = @value, [sysvar_deleted] = 0 WHERE [sysvar_sysbranch_id] = @branch AND [sysvar_id] = @variable;
	INSERT INTO [syst_variables] ([sysvar_id], [sysvar_sysbranch_id], [sysvar_value]) SELECT @variable, @branch, @value
	WHERE NOT EXISTS (SELECT 1 FROM [syst_variables] WHERE [sysvar_sysbranch_id] = @branch AND [sysvar_id] = @variable);
END;
GO

CREATE PROCEDURE [SYSP_VARIABLE_UNSET] @branch uniqueidentifier, @variable varchar(255) AS
	UPDATE [syst_variables] SET [sysvar_deleted] = 1 WHERE [sysvar_sysbranch_id] = @branch AND [sysvar_id] = @variable AND [sysvar_deleted] = 0;
GO

-- System updates of @ParentID as the update feed lists them: new ones are added, known ones take
-- the feed's values; whether one is enabled, archived or has content stays.
CREATE PROCEDURE [galdezo].[updates_upsert] @ParentID uniqueidentifier, @Data [galdezo].[updates_item] READONLY AS
BEGIN
	UPDATE [galdezo].[updates] SET [Name] = D.[Name], [Type] = D.[Type], [Supersed] = D.[Superseded], [Version] = D.[Version], [Released] = D.[ReleasedAt],
		[Updated] = D.[ModifiedAt], [Branch] = D.[Branch], [Minimum] = D.[Minimum], [Size] = D.[Size], [Hash] = D.[Hash], [Url] = D.[Url], [Data] = D.[Data],
		[Description] = D.[Description], [InfoUrl] = D.[InfoUrl]
	FROM @Data AS D WHERE [updates].[ID] = D.[ID] AND [updates].[ParentID] = @ParentID;
	INSERT INTO [galdezo].[updates] ([ID], [ParentID], [Name], [Type], [Supersed], [Version], [Released], [Updated], [Branch], [Minimum], [Size], [Hash], [Url], [Data], [Description], [InfoUrl])
	SELECT D.[ID], @ParentID, D.[Name], D.[Type], D.[Superseded], D.[Version], D.[ReleasedAt], D.[ModifiedAt], D.[Branch], D.[Minimum], D.[Size], D.[Hash], D.[Url], D.[Data], D.[Description], D.[InfoUrl]
	FROM @Data AS D WHERE NOT EXISTS (SELECT 1 FROM [galdezo].[updates] AS U WHERE U.[ID] = D.[ID]);
END;
GO
