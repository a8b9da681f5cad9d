using System;

namespace Galdezo.Tmb {
    /// <summary>
    /// Error raised by a <see cref="TmbConnection"/>.
    /// </summary>
    public class TmbException : Exception {
        public TmbException() : base("TMB connection error.") {
        }

        public TmbException(string message) : base(message) {
        }
    }
}
