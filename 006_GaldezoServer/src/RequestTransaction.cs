/*
 * Wraps one database transaction opened at construction, so it is finished once: after either
 * Commit or Rollback runs, later calls do nothing.
 */
using Galdezo.DAL;
using Galdezo.Rest;

namespace Galdezo.Server {
    public class RequestTransaction : RestTransaction {
        private readonly Transaction transaction;
        private bool completed;

        public RequestTransaction() {
            transaction = Database.BeginTransaction();
        }

        public override void Commit() {
            if (completed) {
                return;
            }

            // If this throws, completed stays false, so a later Rollback still runs.
            transaction.Commit();
            completed = true;
        }

        public override void Rollback() {
            if (completed) {
                return;
            }

            // Exceptions from the rollback are discarded; the transaction is marked completed
            // either way.
            try {
                transaction.Rollback();
            } catch { }
            completed = true;
        }
    }
}
