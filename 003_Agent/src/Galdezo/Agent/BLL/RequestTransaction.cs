/*
 * Begins a database transaction on construction and ends it exactly once; after a commit or
 * rollback, later calls return without doing anything.
 */
using Galdezo.Agent.DAL;
using Galdezo.Json.Db;
using Galdezo.Rest;

namespace Galdezo.Agent.BLL;


public sealed class RequestTransaction : RestTransaction {
    private readonly JsonTransaction m_Transaction;
    private bool m_Completed;

    public RequestTransaction() => m_Transaction = Database.BeginTransaction(false);

    public override void Commit() {
        if (m_Completed)
            return;
        m_Transaction.Commit();
        m_Completed = true;
    }

    public override void Rollback() {
        if (m_Completed)
            return;
        // Rollback errors are swallowed and the transaction still counts as completed.
        try {
            m_Transaction.Rollback();
        }
        catch {
            // ignored
        }

        m_Completed = true;
    }
}
