/*
 * Static state for snapshot data access: a cache synchronizer over a GUID-keyed snapshot
 * dictionary, stored procedure names, and SQL fragments built once from table and column names.
 */
using Galdezo.Cache;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.DAL
{
    public static partial class PackageSnapshots
    {
        #region CacheSynchronization
        /// <summary>
        /// SynchronizeCache is passed as a method group, so its signature must match the delegate
        /// this constructor expects.
        /// </summary>
        static CacheSynchronizer<Dictionary<Guid, PackageSnapshot>> PackageCacheSychronizer = new CacheSynchronizer<Dictionary<Guid, PackageSnapshot>>(SynchronizeCache);
        #endregion

        #region constants
        static string TableName = "";
        /// <summary>
        /// Static initializers run in textual order, so this captures TableName at type
        /// initialization; later assignments to the non-readonly TableName leave it and the other
        /// composed statements unchanged.
        /// </summary>
        static readonly string SelectSnapshot = "SELECT * FROM " + TableName + " WHERE ";
        static readonly string GetSnapshotGuidIds_SP = "GetSnapShotGuidIds";
        static readonly string UpdateUsageCount_SP = "UpdateSnapShotUsageCount";
        static readonly string SnapShotId = "";
        static readonly string SnapShotGuidId = "";
        static readonly string GetSnapshotId = "SELECT " + SnapShotGuidId + " FROM ";
        /// <summary>
        /// The trailing 0x means the GUID value must be appended as hex digits to complete the
        /// WHERE clause.
        /// </summary>
        static readonly string UpdateSnapshotFlag = "UPDATE " + TableName + " SET Flags=?Flags WHERE " + SnapShotGuidId + "=0x";
        static readonly string GetDependentsSql = "SELECT a.* FROM " + TableName + " a INNER JOIN ";
        static readonly string GetDependentsSql2 = "";
        static readonly string GetSoftwareDependenciesSql = "";
        static readonly string SnapshotStatement1 = "";
        static readonly string SnapshotStatement2 = "";
        static readonly string SnapshotStatement3 = "";
        static readonly string SnapshotStatement4 = "";
        #endregion
    }
}
