/*
 * Holds one enum member's name and integer value as an immutable pair that only code in this
 * assembly can construct.
 */
namespace Galdezo.Rest.Model
{
    public sealed class RestEnumMemberType
    {
        private readonly string name;
        private readonly int value;

        public string Name => name;

        public int Value => value;

        internal RestEnumMemberType(string name, int value)
        {
            this.name = name;
            this.value = value;
        }
    }
}
