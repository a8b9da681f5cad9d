-- Change tracking of the server database (apply after schema.sql). The cache synchronize batches
-- of 074 read CHANGETABLE(CHANGES <table>, <version>) with CHANGE_TRACKING_CURRENT_VERSION() and
-- CHANGE_TRACKING_MIN_VALID_VERSION() for the tables below; the views and the procedure here
-- read it the same way.

ALTER DATABASE CURRENT SET CHANGE_TRACKING = ON (CHANGE_RETENTION = 7 DAYS, AUTO_CLEANUP = ON);
GO

ALTER TABLE [Server] ENABLE CHANGE_TRACKING;
ALTER TABLE [Zones] ENABLE CHANGE_TRACKING;
ALTER TABLE [Authenticators] ENABLE CHANGE_TRACKING;
ALTER TABLE [dbo].[Context] ENABLE CHANGE_TRACKING;
ALTER TABLE [dbo].[Team] ENABLE CHANGE_TRACKING;
ALTER TABLE [certificates] ENABLE CHANGE_TRACKING;
ALTER TABLE [dbo].[Licenses] ENABLE CHANGE_TRACKING;
ALTER TABLE [ScheduledTask] ENABLE CHANGE_TRACKING;
ALTER TABLE [Connector] ENABLE CHANGE_TRACKING;
ALTER TABLE [DeviceSessions] ENABLE CHANGE_TRACKING;
ALTER TABLE [Workspaces] ENABLE CHANGE_TRACKING;
GO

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
