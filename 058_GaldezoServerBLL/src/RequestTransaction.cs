/*
 * Wraps one database transaction for a REST request. The transaction begins in the constructor,
 * and whichever of Commit or Rollback finishes first ends it, after which both calls do nothing.
 */
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;

#pragma warning disable 1591 // warning CS1591: Missing XML comment for publicly visible type or member

namespace Galdezo.Server.BLL
{
    public class RequestTransaction : RestTransaction
    {
        private readonly Transaction _transaction;
        private bool _completed;

        public RequestTransaction()
        {
            _transaction = Galdezo.DAL.Database.BeginTransaction();
        }

        /// <summary>
        /// Commit a Transaction
        /// </summary>
        public override void Commit()
        {
            if (_completed) return;

            _transaction.Commit();
            // The flag is set only after a successful commit, so a commit that throws leaves the
            // transaction open for Rollback.
            _completed = true;
        }

        /// <summary>
        /// Rollback (Cancel) a Transaction
        /// </summary>
        public override void Rollback()
        {
            if (_completed) return;

            try
            {
                // Rollback errors are swallowed, and the transaction is marked completed either
                // way.
                _transaction.Rollback();
            }
            catch
            {
            }

            _completed = true;
        }
    }
}
