namespace Galdezo.Json
{
    using System;

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface)]
    public class JsonDerivedAttribute : Attribute
    {

    }

    public sealed class JsonDerivedAnyAttribute : JsonDerivedAttribute
    {

    }

    [Serializable]
    public class JsonException : Galdezo.Common.GaldezoException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JsonException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public JsonException(string message)
            : base("JsonException", message)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="JsonException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">
        /// The exception that is the cause of the current exception. If the <paramref name="innerException"/> is not
        /// <c>null</c>, then the current exception is raised in a catch block handling the inner exception.
        /// </param>
        public JsonException(string message, Exception innerException)
            : base("JsonException", message, innerException)
        {
        }
    }

    [Serializable]
    public class JsonEndOfStreamException : JsonException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JsonEndOfStreamException"/> class.
        /// </summary>
        public JsonEndOfStreamException()
            : base("Unexpected end of data stream.")
        { }

        internal JsonEndOfStreamException(string message)
            : base(message)
        {
        }
    }

    [Serializable]
    public class JsonEmptyStreamException : JsonEndOfStreamException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JsonEmptyStreamException"/> class.
        /// </summary>
        public JsonEmptyStreamException()
            : base("The input stream is empty.")
        { }
    }

    [Serializable]
    public class JsonParserException : JsonException
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="JsonParserException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public JsonParserException(string message)
            : base(message)
        {
        }
        /// <summary>
        /// Initializes a new instance of the <see cref="JsonParserException"/> class.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">
        /// The exception that is the cause of the current exception. If the <paramref name="innerException"/> is not
        /// <c>null</c>, then the current exception is raised in a catch block handling the inner exception.
        /// </param>
        public JsonParserException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public abstract class JsonNameConverter
    {
        private sealed class UpperCaseConverter : JsonNameConverter
        {
            public override string Convert(string input)
            {
                return input.ToUpperInvariant();
            }
        }
        private sealed class LowerCaseConverter : JsonNameConverter
        {
            public override string Convert(string input)
            {
                return input.ToLowerInvariant();
            }
        }
        private sealed class CamelBackConverter : JsonNameConverter
        {
            public override string Convert(string input)
            {
                var builder = new System.Text.StringBuilder(input.Length);
                builder.Append(char.ToLowerInvariant(input[0]));
                for (var i = 1; i < input.Length; ++i)
                {
                    builder.Append(input[i]);
                }
                return builder.ToString();
            }
        }
        private sealed class UpperCamelCaseConverter : JsonNameConverter
        {
            public override string Convert(string input)
            {
                var builder = new System.Text.StringBuilder(input.Length);
                builder.Append(char.ToUpperInvariant(input[0]));
                for (var i = 1; i < input.Length; ++i)
                {
                    builder.Append(input[i]);
                }
                return builder.ToString();
            }
        }
        private sealed class DotLowerCaseConverter : JsonNameConverter
        {
            public override string Convert(string input)
            {
                var length = input.Length;
                var i = 0;
                var builder = new System.Text.StringBuilder(length);
                builder.Append(char.ToLowerInvariant(input[i++]));
                while (i < length)
                {
                    if (!char.IsLower(input[i - 1]) && char.IsUpper(input[i]))
                    {
                        if (i == length - 1 || !char.IsLower(input[i + 1]))
                        {
                            builder.Append(char.ToLowerInvariant(input[i++]));
                            continue;
                        }
                    }
                    if (char.IsUpper(input[i]))
                    {
                        builder.Append('.');
                    }
                    builder.Append(char.ToLowerInvariant(input[i++]));
                }
                return builder.ToString();
            }
        }
        private sealed class StrictCamelBackConverter : JsonNameConverter
        {
            public override string Convert(string input)
            {
                var length = input.Length;
                var i = 0;
                var builder = new System.Text.StringBuilder(length);
                builder.Append(char.ToLowerInvariant(input[i++]));
                while (i < length)
                {
                    if (!char.IsLower(input[i - 1]) && char.IsUpper(input[i]))
                    {
                        if (i == length - 1 || !char.IsLower(input[i + 1]))
                        {
                            builder.Append(char.ToLowerInvariant(input[i++]));
                            continue;
                        }
                    }
                    builder.Append(input[i++]);
                }
                return builder.ToString();
            }
        }
        private sealed class UpperStrictCamelCaseConverter : JsonNameConverter
        {
            public override string Convert(string input)
            {
                var length = input.Length;
                var i = 0;
                var builder = new System.Text.StringBuilder(length);
                builder.Append(char.ToUpperInvariant(input[i++]));
                while (i < length)
                {
                    if (!char.IsLower(input[i - 1]) && char.IsUpper(input[i]))
                    {
                        if (i == length - 1 || !char.IsLower(input[i + 1]))
                        {
                            builder.Append(char.ToLowerInvariant(input[i++]));
                            continue;
                        }
                    }
                    builder.Append(input[i++]);
                }
                return builder.ToString();
            }
        }
        private sealed class LowerStrictCamelCaseConverter : JsonNameConverter
        {
            public override string Convert(string input)
            {
                var length = input.Length;
                var i = 0;
                var builder = new System.Text.StringBuilder(length);
                builder.Append(char.ToLowerInvariant(input[i++]));
                while (i < length)
                {
                    if (!char.IsLower(input[i - 1]) && char.IsUpper(input[i]))
                    {
                        if (i == length - 1 || !char.IsLower(input[i + 1]))
                        {
                            builder.Append(char.ToLowerInvariant(input[i++]));
                            continue;
                        }
                    }
                    builder.Append(input[i++]);
                }
                return builder.ToString();
            }
        }
        private static readonly JsonNameConverter upperCase = new UpperCaseConverter();
        private static readonly JsonNameConverter lowerCase = new LowerCaseConverter();
        private static readonly JsonNameConverter camelBack = new CamelBackConverter();
        private static readonly JsonNameConverter upperCamelCase = new UpperCamelCaseConverter();
        private static readonly JsonNameConverter strictCamelBack = new StrictCamelBackConverter();
        private static readonly JsonNameConverter upperStrictCamelCase = new UpperStrictCamelCaseConverter();
        private static readonly JsonNameConverter lowerStrictCamelCase = new LowerStrictCamelCaseConverter();
        private static readonly JsonNameConverter dotLowerCase = new DotLowerCaseConverter();

        public abstract string Convert(string input);

        /// <summary>
        /// Gets a converter that converts member names to upper-case.
        /// </summary>
        public static JsonNameConverter UpperCase
        {
            get { return upperCase; }
        }

        /// <summary>
        /// Gets a converter that converts member names to lower-case.
        /// </summary>
        public static JsonNameConverter LowerCase
        {
            get { return lowerCase; }
        }

        /// <summary>
        /// Gets a converter that converts the first letter of member names to lower-case.
        /// "CamelBack" is also known as camel case, but differs from
        /// <see cref="UpperCamelCase"/> by making the first letter lower-case.
        /// </summary>
        public static JsonNameConverter CamelBack
        {
            get { return camelBack; }
        }

        /// <summary>
        /// Gets a converter that converts the first letter of member names to upper-case.
        /// "CamelCase" is really known as "UpperCamelCase".
        /// Furthermore, original camel casing, also known as "CamelBack", differs from
        /// <see cref="UpperCamelCase"/> by making the first letter lower-case.
        /// </summary>
        public static JsonNameConverter UpperCamelCase
        {
            get { return upperCamelCase; }
        }

        /// <summary>
        /// Gets a converter that converts the first letter of member names to lower-case and turns sequences of upper-case letters into lower-case.
        /// </summary>
        public static JsonNameConverter StrictCamelBack
        {
            get { return strictCamelBack; }
        }

        /// <summary>
        /// Gets a converter that converts the first letter of member names to upper-case and turns sequences of upper-case letters into lower-case.
        /// </summary>
        public static JsonNameConverter UpperStrictCamelCase
        {
            get { return upperStrictCamelCase; }
        }

        /// <summary>
        /// Gets a converter that converts the first letter of member names to lower-case and turns sequences of upper-case letters into lower-case.
        /// </summary>
        public static JsonNameConverter LowerStrictCamelCase
        {
            get { return lowerStrictCamelCase; }
        }

        /// <summary>
        /// Gets a converter that separates words by a dot (.) and makes member names lower-case,
        /// treating a sequence of upper-case letters as one word.
        /// </summary>
        public static JsonNameConverter DotLowerCase
        {
            get { return dotLowerCase; }
        }
    }

    /// <summary>
    /// Controls the serialization behavior of a type that is a JSON object type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface, AllowMultiple = false)]
    public sealed class JsonObjectAttribute : Attribute
    {
        internal JsonPropertyAttribute PropertyDefaults = new JsonPropertyAttribute()
        {
            ignoreCondition = IgnoreCondition.Always,
            isRequired = false,
            useTransform = false,
            propertyName = null
        };

        /// <summary>
        /// Gets and sets the member serialization mode.
        /// </summary>
        public MemberSerialization MemberSerialization
        {
            get { return PropertyDefaults.ignoreCondition != IgnoreCondition.Always ? MemberSerialization.OptOut : MemberSerialization.OptIn; }
            set { PropertyDefaults.ignoreCondition = value == MemberSerialization.OptIn ? IgnoreCondition.Always : default(IgnoreCondition); }
        }

        public JsonObjectAttribute()
        {
        }

        public JsonObjectAttribute(MemberSerialization memberSerialization)
        {
            MemberSerialization = memberSerialization;
        }

        public bool Transform
        {
            get { return PropertyDefaults.useTransform; }
            set { PropertyDefaults.useTransform = value; }
        }
    }

    public sealed class JsonDerivedTypeAttribute : JsonDerivedAttribute
    {
        internal Type DerivedType;
        internal string Discriminator;

        public JsonDerivedTypeAttribute(Type type)
        {
            DerivedType = type;
        }

        public JsonDerivedTypeAttribute(Type type, string name)
        {
            DerivedType = type;
            Discriminator = name;
        }

        public string Name { get { return Discriminator; } set { Discriminator = value; } }
    }
}
