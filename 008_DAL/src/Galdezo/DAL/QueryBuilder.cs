/*
 * Builds SQL text by putting a comma-separated list of assignments into a caller's format string
 * and collects matching SqlParameter objects alongside it. AddQuery and AddValue append to one
 * shared list, and ToString places that list at {0}. FormatArray separately renders values as a
 * comma-separated literal list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using System.Text;

namespace Galdezo.DAL
{
    public class QueryBuilder
    {
        private readonly string m_Query;
        public ICollection<SqlParameter> Parameters => m_Parameters;

        private readonly List<SqlParameter> m_Parameters = new List<SqlParameter>(4);
        private readonly StringBuilder m_ValueBuilder = new StringBuilder(64);

        public QueryBuilder(string query)
        {
            m_Query = query;
        }

        public QueryBuilder(string query, params SqlParameter[] parameters)
        {
            m_Query = query;
            foreach (var p in parameters)
                m_Parameters.Add(p);
        }

        public static string FormatArray(IEnumerable values)
        {
            var builder = new StringBuilder();
            foreach (var value in values)
            {
                if (builder.Length > 0)
                    builder.Append(',');
                // Primitives are written unquoted in invariant culture; anything else is quoted
                // with embedded quotes doubled, so {1, "O'Neil"} gives 1,'O''Neil'.
                if (value.GetType().IsPrimitive)
                    builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                else
                {
                    builder.Append('\'');
                    builder.Append(Convert.ToString(value)?.Replace("'", "''"));
                    builder.Append('\'');
                }
            }
            // With no values the result is '' rather than an empty string.
            if (builder.Length == 0) return "''";
            return builder.ToString();
        }

        public static string FormatArray(params object[] values)
        {
            // The cast selects the IEnumerable overload instead of calling this one again.
            return FormatArray((IEnumerable)values);
        }

        public void AddQuery(string column, string query)
        {
            if (m_ValueBuilder.Length > 0)
                m_ValueBuilder.Append(',');
            m_ValueBuilder.AppendFormat("{0} = {1}", column, query);
        }

        public void AddValue(string parameter, object value)
        {
            if (m_ValueBuilder.Length > 0)
                m_ValueBuilder.Append(',');
            // A leading @ is stripped, so "@Name" and "Name" both yield "Name = @p_Name".
            if (parameter.Length > 0 && parameter[0] == '@')
                parameter = parameter.Substring(1);
            m_ValueBuilder.AppendFormat("{0} = @p_{0}", parameter);
            m_Parameters.Add(new SqlParameter("@p_" + parameter, value));
        }

        public override string ToString()
        {
            // m_Query is a composite format string, so any literal braces in it must be doubled.
            return String.Format(m_Query, m_ValueBuilder.ToString());
        }
    }
}
