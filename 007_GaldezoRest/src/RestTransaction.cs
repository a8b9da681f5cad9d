/*
 * Abstract transaction whose explicit Dispose calls Rollback whether or not Commit ran; the
 * finalizer path skips that call, so only explicit disposal rolls back.
 */
using System;

namespace Galdezo.Rest
{
    public abstract class RestTransaction : IDisposable
    {
        #region - Public Members -

        public abstract void Commit();
        public abstract void Rollback();

        #endregion

        #region - Destruction -

        ~RestTransaction()
        {
            this.Dispose(false);
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        void Dispose(bool disposing)
        {
            if (!disposing) return;
            this.Rollback();
        }

        #endregion
    }
}
