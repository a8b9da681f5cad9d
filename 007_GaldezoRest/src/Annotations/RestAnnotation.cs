namespace Galdezo.Rest.Annotations
{
    /// <summary>
    /// An annotation holding any value.
    /// </summary>
    public class RestAnnotation : IRestAnnotation
    {
        private readonly string name;
        private readonly object value;

        public string Name => name;

        public object Value => value;

        public RestAnnotation(string name, object value)
        {
            this.name = name;
            this.value = value;
        }
    }

    public sealed class RestStringAnnotation : RestAnnotation
    {
        public RestStringAnnotation(string name, string value) : base(name, value)
        {
        }
    }

    public sealed class RestBooleanAnnotation : RestAnnotation
    {
        public RestBooleanAnnotation(string name, bool value) : base(name, value)
        {
        }
    }

    public sealed class RestIntAnnotation : RestAnnotation
    {
        public RestIntAnnotation(string name, int value) : base(name, value)
        {
        }
    }

    /// <summary>
    /// Names of the annotations resources add to their entries.
    /// </summary>
    public static class AnnotationNames
    {
        /// <summary>The values a property may take.</summary>
        public const string Options = "options";
    }

    /// <summary>
    /// Link relations an entry announces through its annotations.
    /// </summary>
    public static class RestRel
    {
        /// <summary>Where the entry's media stream is read from.</summary>
        public const string Read = "mediaReadLink";
    }
}
