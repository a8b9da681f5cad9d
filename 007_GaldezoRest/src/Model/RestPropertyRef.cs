/*
 * Refers to a property under a name and an optional alias; the shorter constructor takes the name
 * from the property itself, and both constructors leave the alias null by default.
 */
namespace Galdezo.Rest.Model
{
	public class RestPropertyRef
	{
		private readonly RestPropertyType property;
		private string name;
		private string alias;
		public string Name
		{
			get
			{
				return this.name;
			}
			set
			{
				this.name = value;
			}
		}
		public string Alias
		{
			get
			{
				return this.alias;
			}
			set
			{
				this.alias = value;
			}
		}
		internal RestPropertyRef(RestPropertyType property, string alias = null)
			: this(property.Name, property, alias)
		{
		}
		internal RestPropertyRef(string name, RestPropertyType property, string alias = null)
		{
			this.Alias = alias;
			this.Name = name;
			this.property = property;
		}
	}
}
