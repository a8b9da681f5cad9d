using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Galdezo.Server.Connector
{
    /// <summary>
    /// Provides synchronization functionality.
    /// </summary>
    public abstract class Connector
    {
        /// <summary>
        /// Gets the feature flags supported by this object.
        /// </summary>
        public abstract FeatureFlags Features { get; }

        /// <summary>
        /// Gets the type of the configuration.
        /// </summary>
        public abstract Type ConfigType { get; }

        /// <summary>
        /// Initializes this object.
        /// </summary>
        /// <param name="config">The configuration.</param>
        /// <exception cref="System.ArgumentNullException"><paramref name="config"/> does not include required configuration options for the connector.</exception>
        /// <exception cref="InvalidCastException"><paramref name="config"/> cannot be cast to <see cref="ConfigType"/>.</exception>
        public abstract void Initialize(object config);

        /// <summary>
        /// Executes a custom action of the connector.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="action">The name of the action.</param>
        /// <param name="parameters">The parameters of the action.</param>
        /// <param name="contents">The contents sent with the action.</param>
        /// <returns>The result of the action, or null if the connector has no such action.</returns>
        public virtual object Execute(ConnectorContext context, string action, Dictionary<string, object> parameters, ICollection<Content> contents)
        {
            return null;
        }

        #region snippets

        /// <summary>
        /// Creates a version for a package.
        /// </summary>
        /// <param name="input">The input.</param>
        /// <returns>The version.</returns>
        public string CreateVersion(string input)
        {
            using (var sha = SHA256.Create())
            {
                var result = new StringBuilder();
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(input));
                foreach (var b in hash)
                {
                    result.Append(b.ToString("x2"));
                }
                return result.ToString();
            }
        }

        /// <summary>
        /// Creates a version for a package.
        /// </summary>
        /// <param name="inputs">The input values to base the version on.</param>
        /// <returns>The version.</returns>
        public string CreateVersion(params object[] inputs)
        {
            if (inputs.Length == 0) return string.Empty;
            using (var sha = SHA256.Create())
            {
                var result = new byte[32];
                byte[] inputData;

                // Hash the blocks
                for (int i = 0; i < inputs.Length - 1; ++i)
                {
                    inputData = Encoding.UTF8.GetBytes(inputs[i]?.ToString() ?? string.Empty);
                    sha.TransformBlock(inputData, 0, inputData.Length, null, 0);
                }

                // Hash the final block
                inputData = Encoding.UTF8.GetBytes(inputs[inputs.Length - 1]?.ToString() ?? string.Empty);
                sha.TransformFinalBlock(inputData, 0, inputData.Length);
                result = sha.Hash;

                // Create the hash
                var version = new StringBuilder(64);
                for (int i = 0; i < result.Length; ++i)
                {
                    version.Append(result[i].ToString("x2"));
                }
                return version.ToString();
            }
        }

        #endregion
    }
}
