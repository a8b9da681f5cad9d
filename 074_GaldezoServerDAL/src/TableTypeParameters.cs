using System;
using System.Data;
using System.Data.SqlClient;
using Microsoft.SqlServer.Server;
using System.Collections.Generic;
using System.Linq;

namespace Galdezo.Server.DAL
{
    internal static class TableTypeParameters
    {
        /// <summary>
        /// Meta data for table type [dbo].[GuidTableType]
        /// </summary>
        private static readonly SqlMetaData[] guidTypeMetaData = new[]
        {
            new SqlMetaData("Value", SqlDbType.UniqueIdentifier),
        };

        /// <summary>
        /// Meta data for table type [dbo].[StringTableType]
        /// </summary>
        private static readonly SqlMetaData[] stringTypeMetaData = new[]
        {
            new SqlMetaData("Value", SqlDbType.VarChar, 255),
        };

        /// <summary>
        /// Transform enumerable to table type format for [dbo].[GuidTableType]
        /// </summary>
        private static IEnumerable<SqlDataRecord> TableTypeSource(ICollection<Guid> identities)
        {
            var record = new SqlDataRecord(guidTypeMetaData);
            foreach (var identity in identities)
            {
                record.SetGuid(0, identity);
                yield return record;
            }
        }

        /// <summary>
        /// Transform enumerable to table type format for [dbo].[StringTableType]
        /// </summary>
        private static IEnumerable<SqlDataRecord> TableTypeSource(ICollection<string> identities)
        {
            var record = new SqlDataRecord(stringTypeMetaData);
            foreach (var identity in identities)
            {
                record.SetString(0, identity);
                yield return record;
            }
        }

        /// <summary>
        /// Create database parameter mapped to table type [dbo].[GuidTableType]
        /// </summary>
        internal static SqlParameter List(string name, ICollection<Guid> identities)
        {
            return new SqlParameter(name, SqlDbType.Structured)
            {
                Value = (identities.Count) > 0 ? TableTypeSource(identities) : null,
                TypeName = "[dbo].[GuidTableType]"
            };
        }

        /// <summary>
        /// Create database parameter mapped to table type [dbo].[GuidTableType]
        /// </summary>
        internal static SqlParameter List(string name, IEnumerable<Guid> identities)
        {
            return List(name, identities.ToArray());
        }

        /// <summary>
        /// Create database parameter mapped to table type [dbo].[StringTableType]
        /// </summary>
        internal static SqlParameter List(string name, ICollection<string> identities)
        {
            return new SqlParameter(name, SqlDbType.Structured)
            {
                Value = (identities.Count) > 0 ? TableTypeSource(identities) : null,
                TypeName = "[dbo].[StringTableType]"
            };
        }

        /// <summary>
        /// Create database parameter mapped to table type [dbo].[StringTableType]
        /// </summary>
        internal static SqlParameter List(string name, IEnumerable<string> identities)
        {
            return List(name, identities.ToArray());
        }
    }
}
