namespace Galdezo.Common {
    using System;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Модуль обеспечивает расширения классов <see cref="Uri"/>.
    /// </summary>
    public static class UrlExtensions {
        private static readonly Regex patternRegex = new Regex(@"^((.*?)://)?(.+?)(:\d+)?/?$", RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Проверяет <see cref="Uri"/> на соответствие шаблону.
        /// </summary>
        /// <param name="input">Входной параметр.</param>
        /// <param name="match">Шаблон.</param>
        /// <returns>Признак соответствия.</returns>
        public static bool IsMatch(this Uri input, string match) {
            var matches = patternRegex.Match(match);

            while(matches.Success && (matches.Groups.Count >= 4)) {
                if(!string.IsNullOrEmpty(matches.Groups[2].Value) && !string.Equals(input.GetComponents(UriComponents.Scheme, UriFormat.Unescaped), matches.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }

                if(string.IsNullOrEmpty(matches.Groups[3].Value)) {
                    return false;
                }

                if(!string.IsNullOrEmpty(matches.Groups[4].Value) && input.Port != int.Parse(matches.Groups[4].Value.Substring(1))) {
                    return false;
                }

                return Regex.Match(input.GetComponents(UriComponents.Host, UriFormat.Unescaped), @"^(.*\.)?" + Regex.Escape(matches.Groups[3].Value).Replace(@"\*", "[^.]*") + @"$").Success;
            }

            return false;
        }

        /// <summary>
        /// Проверяет <see cref="Uri"/> на соответствие шаблонам.
        /// </summary>
        /// <param name="input">Входной параметр.</param>
        /// <param name="matches">Шаблоны.</param>
        /// <returns>Признак соответствия.</returns>
        public static bool IsMatch(this Uri input, params string[] matches) {
            return IsMatch(input, (IEnumerable<string>)matches);
        }

        /// <summary>
        /// Проверяет <see cref="Uri"/> на соответствие шаблонам.
        /// </summary>
        /// <param name="input">Входной параметр.</param>
        /// <param name="matches">Шаблоны.</param>
        /// <returns>Признак соответствия.</returns>
        public static bool IsMatch(this Uri input, IEnumerable<string> matches) {
            foreach(var match in matches) {
                if(IsMatch(input, match)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares the given components of two <see cref="Uri"/>s.
        /// </summary>
        public static bool Equals(this Uri input, Uri other, UriComponents components, StringComparison comparison) {
            return Uri.Compare(input, other, components, UriFormat.SafeUnescaped, comparison) == 0;
        }
    }
}
