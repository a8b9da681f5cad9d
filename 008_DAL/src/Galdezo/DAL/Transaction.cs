using System;
using System.Data;
using System.Data.SqlClient;

namespace Galdezo.DAL
{
    /// <summary>
    /// <para>Een basisklasse die de status van een data access transactie minimaal overerft. </para>
    /// <para>Bij het verwijderen van de transactie wordt deze gecommit indien <see cref="Transaction.AutoCommit"/> op "true" staat.
    /// In het andere geval wordt deze terug gerold. Op die manier kan er voorzien worden dat bij een foutmelding, de transactie in elk geval terug gerold wordt.</para>
    /// </summary>
    public class Transaction : IDisposable
    {
        // boolean die bijhoudt dat commit of rollback reeds uitgevoerd werden.
        private bool _isFinalized = false;

        /// <summary>
        /// Als AutoCommit op 'true' staat, dan wordt een commit altijd uitgevoerd wanneer <see cref="Transaction.Dispose()" /> wordt aangesproken.
        /// Indien AutoCommit op 'false' staat, dan wordt er een rollback uitgevoerd wanneer <see cref="Transaction.Dispose()" /> wordt aangesproken.
        /// </summary>
        public bool AutoCommit
        {
            get
            {
                return this._autoCommit;
            }
        }
        private readonly bool _autoCommit;

        private readonly SqlConnection _sqlConnection;
        private readonly SqlTransaction _sqlTransaction;

        /// <summary>
        /// De verbinding waarop de transactie loopt; de transactie is er eigenaar van.
        /// </summary>
        public SqlConnection SqlConnection => this._sqlConnection;

        /// <summary>
        /// De transactie op de databank.
        /// </summary>
        public SqlTransaction SqlTransaction => this._sqlTransaction;

        /// <summary>
        /// Deze methode zorgt ervoor dat eventuele wijzigingen doorgevoerd worden in data acces laag.
        /// </summary>
        public virtual void Commit()
        {
            try
            {
                this._sqlTransaction.Commit();
            }
            catch (SqlException ex)
            {
                throw Database.RaiseException(ex);
            }
            finally
            {
                this.End();
            }
        }

        /// <summary>
        /// Deze methode zorgt ervoor dat eventuele wijzigingen niet doorgevoerd worden in data acces laag.
        /// </summary>
        public virtual void Rollback()
        {
            try
            {
                this._sqlTransaction.Rollback();
            }
            finally
            {
                this.End();
            }
        }

        /// <summary>
        /// Na commit of rollback: de verbinding wordt gesloten en de stroom heeft geen open transactie meer.
        /// </summary>
        private void End()
        {
            this._isFinalized = true;
            this._sqlConnection.Dispose();
            if (Database.TransactionState == this)
            {
                Database.TransactionState = null;
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="autoCommit">Geeft aan of AutoCommit bij het dispose van dit object actief is.</param>
        protected Transaction(bool autoCommit)
        {
            this._autoCommit = autoCommit;
        }

        /// <summary>
        /// Constructor: opent de verbinding en begint er de transactie op.
        /// </summary>
        /// <param name="connection">De verbinding; de transactie sluit ze na commit of rollback.</param>
        /// <param name="autoCommit">Geeft aan of AutoCommit bij het dispose van dit object actief is.</param>
        /// <param name="isolationLevel">Het isolatieniveau van de transactie.</param>
        public Transaction(SqlConnection connection, bool autoCommit, IsolationLevel isolationLevel)
            : this(autoCommit)
        {
            this._sqlConnection = connection;
            try
            {
                connection.Open();
                this._sqlTransaction = connection.BeginTransaction(isolationLevel);
            }
            catch (SqlException ex)
            {
                connection.Dispose();
                throw Database.RaiseException(ex);
            }
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~Transaction()
        {
            this.Dispose(false);
        }

        /// <summary>
        /// Deze methode voert als eerste actie een Commit of een RollBack uit op de transactie (afhankelijk van de AutoCommit bepaling) in de volgende fasen.
        /// <para>
        /// <para>Wanneer <see cref="Transaction.Dispose()" /> wordt opgeroepen en <see cref="Transaction.AutoCommit"/> is niet geactiveerd (dus false) dan wordt de transactie terug gerold.</para>
        /// <para>Wanneer <see cref="Transaction.Dispose()" /> wordt opgeroepen en <see cref="Transaction.AutoCommit"/> is geactiveerd (dus true) dan wordt de transactie op gecommit.</para>
        /// </para>
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
        }

        /// <summary>
        /// Deze methode voert als eerste actie een Commit of een RollBack uit op de transactie (afhankelijk van de AutoCommit bepaling) in volgende fasen.
        /// <para>
        /// <para> - Wanneer <see cref="Transaction.Dispose()" /> wordt opgeroepen en <see cref="Transaction.AutoCommit"/> is niet geactiveerd (dus false) dan wordt de transactie terug gerold.</para>
        /// <para> - Wanneer <see cref="Transaction.Dispose()" /> wordt opgeroepen en <see cref="Transaction.AutoCommit"/> is geactiveerd (dus true) dan wordt de transactie op gecommit.</para>
        /// <para> -  Kan belangrijk worden voor overerving om nog resources op te ruimen etc...</para>
        /// </para>
        /// </summary>
        /// <param name="disposing">Bepaalt of het object zijn resources moet vrij geven.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            // zorg ervoor dat Commit en Rollback iedere keer maar 1x uitgevoerd kan worden.
            if (this._isFinalized)
            {
                return;
            }

            this._isFinalized = true;

            if (this._autoCommit)
            {
                this.Commit();
            }
            else
            {
                this.Rollback();
            }
        }
    }
}
