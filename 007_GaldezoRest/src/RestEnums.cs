using System;

namespace Galdezo.Rest
{
    /// <summary>
    /// Tokens the query tokenizer reads from a path or a query option.
    /// </summary>
    public enum TokenKind
    {
        EndOfPath,
        OpenParen,
        CloseParen,
        Equal,
        Comma,
        Slash,
        Semicolon,
        Colon,
        Star,
        /// <summary>"double quoted"</summary>
        String,
        /// <summary>'single quoted'</summary>
        StringLiteral,
        /// <summary>true or false</summary>
        Boolean,
        NullValue,
        Int32,
        Double,
        Guid,
        Date,
        Time,
        DateTime,
        Identifier,
        Not
    }

    /// <summary>
    /// How the tokenizer reads its input: a path segment also takes '%', '@', '\' and '$' inside names.
    /// </summary>
    [Flags]
    public enum ParseMode
    {
        Default = 0,
        URI = 1
    }

    [Flags]
    public enum RestPathOption
    {
        None = 0,
        SelectOrExpand = 1,
        AllowCustomPath = 2,
        Batch = 4
    }

    public enum RestBinaryOperatorType
    {
        Or,
        And,
        Addition,
        Substract,
        Multiply,
        Divide,
        Modulo,
        Equal,
        NotEqual,
        GreaterThan,
        GreaterEqual,
        LessThan,
        LessEqual
    }

    public enum RestUnaryOperatorType
    {
        Not
    }

    public enum RestOrderByDirection
    {
        Asc,
        Desc
    }

    /// <summary>
    /// How a filter treats a property that an entry lacks: by default the value is null;
    /// with <see cref="SkipMissingProperties"/> an and/or branch on it counts as false
    /// (or true with <see cref="IncludeMissingProperties"/>).
    /// </summary>
    [Flags]
    public enum RestFilterFlags
    {
        Default = 0,
        SkipMissingProperties = 1,
        IncludeMissingProperties = 2
    }

    [Flags]
    public enum RestPropertyAccessFlags
    {
        Read = 1,
        Create = 2,
        Modify = 4,
        Default = Read | Create | Modify
    }

    public enum RestMethodType
    {
        GET,
        POST,
        PUT,
        DELETE,
        HEAD,
        OPTIONS,
        PATCH
    }

    /// <summary>
    /// An action is invoked with POST and its parameters in the body; a function with GET and its parameters in the path.
    /// </summary>
    public enum RestOperationKind
    {
        Action,
        Function
    }

    /// <summary>
    /// How the model maps a [RestResource] type: <see cref="Auto"/> by the interfaces it implements.
    /// </summary>
    public enum RestResourceType
    {
        Auto,
        Entity,
        Complex
    }

    public enum RestValueType
    {
        Simple,
        Complex,
        Entity
    }

    public enum RestOutputFormat
    {
        Default,
        Raw,
        Count
    }

    public enum ODataMetadataLevel
    {
        None,
        Minimal,
        Full
    }

    /// <summary>
    /// How markdown properties are written: as they are, as HTML or as plain text.
    /// </summary>
    public enum RestMarkdownOutput
    {
        Markdown,
        Html,
        Text
    }

    public enum RestMemberKind
    {
        Property,
        Operation
    }
}

namespace Galdezo.Rest.Model
{
    internal enum WriteMode
    {
        Create,
        Modify,
        Load
    }
}
