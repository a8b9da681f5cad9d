using System;
using System.Text.RegularExpressions;

namespace Galdezo.DAL
{
    /// <summary>
    /// Exceptie om op het niveau van het data access aan te geven dat een entiteit niet toegevoegd kan worden omdat die al bestaat.
    /// </summary>
    [Serializable]
    public class DalDuplicateException : DalException
    {
        private string _table;
        private string _index;

        /// <summary>
        /// Naam van de tabel waar de dubbele gegevens in zitten.
        /// </summary>
        public string Table
        {
            get
            {
                return this._table;
            }
            private set
            {
                this._table = value;
            }
        }

        /// <summary>
        /// Naam van de beschrijving van de data (zit in de index naam).
        /// </summary>
        public string Index
        {
            get
            {
                return this._index;
            }
            private set
            {
                this._index = value;
            }
        }

        /// <summary>
        /// Indien onbekend ophalen vanuit de Error message.
        /// </summary>
        /// <param name="message">Foutboodschap.</param>
        private void SetDublicateProperties(string message)
        {
            foreach (Match match in _postgreRegEx.Matches(message))
            {
                if (!match.Success)
                {
                    continue;
                }

                if (match.Groups.Count < 2)
                {
                    continue;
                }

                string matchedValue = match.Groups[1].Value;
                if (string.IsNullOrWhiteSpace(matchedValue))
                {
                    continue;
                }

                if (matchedValue.Contains("_"))
                {
                    if (this.Table != null && this.Index == null)
                    {
                        this.Index = this.Table;
                    }
                    this.Table = matchedValue;
                }
                else if (this.Index == null)
                {
                    this.Index = matchedValue;
                }
            }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DalDuplicateException()
            : base(nameof(DalDuplicateException))
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Boodschap.</param>
        public DalDuplicateException(string message) : base(nameof(DalDuplicateException), message)
        {
            this.SetDublicateProperties(message);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="message">Boodschap.</param>
        /// <param name="innerException">Inwendige exceptie.</param>
        public DalDuplicateException(string message, Exception innerException)
            : base(nameof(DalDuplicateException), message, innerException)
        {
            this.SetDublicateProperties(message);
        }

        private static readonly Regex _postgreRegEx = new Regex(@"\""(.+?)\""", RegexOptions.Compiled);
    }
}
