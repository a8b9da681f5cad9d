using System;

namespace Galdezo.DAL
{
    /// <summary>
    /// <para>Een basisklasse die de status van een data access transactie minimaal overerft. </para>
    /// <para>Bij het verwijderen van de transactie wordt deze gecommit indien <see cref="Transaction.AutoCommit"/> op "true" staat.
    /// In het andere geval wordt deze terug gerold. Op die manier kan er voorzien worden dat bij een foutmelding, de transactie in elk geval terug gerold wordt.</para>
    /// </summary>
    public abstract class Transaction : IDisposable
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

        /// <summary>
        /// Deze methode zorgt ervoor dat eventuele wijzigingen doorgevoerd worden in data acces laag.
        /// </summary>
        public abstract void Commit();

        /// <summary>
        /// Deze methode zorgt ervoor dat eventuele wijzigingen niet doorgevoerd worden in data acces laag.
        /// </summary>
        public abstract void Rollback();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="autoCommit">Geeft aan of AutoCommit bij het dispose van dit object actief is.</param>
        protected Transaction(bool autoCommit)
        {
            this._autoCommit = autoCommit;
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
