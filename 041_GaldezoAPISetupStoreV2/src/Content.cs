/*
 * Declares a public class with no fields and an empty parameterless constructor.
 */
namespace Galdezo.API.SetupStore.V2
{
    public class Content
    {
        public Content(){
        }
    }
}
