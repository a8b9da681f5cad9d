/*
 * Stores and reads per-identity ratings of a parent item in the InventoryItemRatings table. Set
 * sends one batch that removes the row when the rating is zero and otherwise writes it, while List
 * streams every rating row for one parent. Both methods get their query options from
 * CacheScope.Process before calling Database.
 */
using System;
using System.Collections.Generic;
using Galdezo.Cache;
using Galdezo.DAL;
using System.Data.SqlClient;

namespace Galdezo.Server.DAL
{
    public static class PackageRatings
    {
        /// <summary>
        /// A rating of 0 means removal, so the row for this parent and identity is deleted. Any
        /// other value first looks up an existing row, then updates it if found or inserts a new
        /// one.
        /// </summary>
        private static readonly string rateText = @"
            DECLARE @Identity uniqueidentifier
            IF @Rating = 0
            BEGIN
	            DELETE FROM
		            [dbo].[InventoryItemRatings]
	            WHERE
		            Parent = @Parent
		            AND Identity = @Identity
            END ELSE BEGIN
	            SELECT
		            @Identity = Identity
	            FROM
		            [dbo].[InventoryItemRatings]
	            WHERE
		            Parent = @Parent
		            AND Identity = @Identity
	
	            if @Identity is null
	            BEGIN
		            INSERT INTO
			            [dbo].[InventoryItemRatings]
			            (Identity, Parent, Rating)
		            VALUES
			            (@Identity, @Parent, @Rating);
	            END ELSE BEGIN
		            UPDATE
			            [dbo].[InventoryItemRatings]
		            SET
			            Rating=@Rating
		            WHERE
			            Parent = @Parent
			            AND Identity = @Identity
	            END
            END";


        /// <summary>
        /// The column order here fixes the ordinals 0, 1 and 2 that List reads.
        /// </summary>
        private static readonly string sqlText = @"
            SELECT
	            Identity, Parent, Rating
            FROM
	            [dbo].[InventoryItemRatings]
            WHERE
	            Parent = @Parent
        ";

        /// <summary>
        /// Passing a rating of 0 deletes the row rather than storing zero.
        /// </summary>
        public static byte Set(string identity, Guid parent, byte rating)
        {
            QueryOptions options;
            CacheScope.Process(out options);
            return Database.ExecuteScalar<byte>(rateText, options, new SqlParameter("Identity", identity), new SqlParameter("Parent", parent), new SqlParameter("Rating", rating));
        }

        /// <summary>
        /// As an iterator, the query runs only when the result is first enumerated. The reader is
        /// disposed when enumeration ends or the enumerator is disposed, and enumerating again runs
        /// the query again.
        /// </summary>
        public static IEnumerable<PackageRating> List(Guid parent, CacheBehavior behavior, CacheAccess access)
        {
            QueryOptions options;
            CacheScope.Process(ref behavior, ref access, out options);

            // PreferSecondaryReplica is added only when behavior compares at or above
            // CacheBehavior.Stale.
            using (var rows = Database.Query(sqlText, QueryHint.Default, options | QueryOptions.None | (behavior >= CacheBehavior.Stale ? QueryOptions.PreferSecondaryReplica : 0), new SqlParameter("Parent", parent)))
            {
                while (rows.Read())
                    yield return new PackageRating()
                    {
                        Identity = rows.GetString(0),
                        Parent = rows.GetGuid(1),
                        Rating = rows.GetByte(2)
                    };
            }
        }
    }
}
