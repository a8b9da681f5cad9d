/*
 * Holds a named value that has no model property type behind it, which is why Type returns null.
 * The setter can replace the value at any time.
 */
using Galdezo.Rest.Model;

namespace Galdezo.Rest {

	public sealed class RestCustomProperty : RestProperty {

    private readonly string name;
    private object value;

	  /// <summary>
	  /// The property counts as navigation only when the value is an IRestEntity or a mapped entry
	  /// of entity type. A null value or any other value gives false, because the null-conditional
	  /// chain yields null, and null never equals Entity.
	  /// </summary>
	  internal override bool IsNavigation => value is IRestEntity || (value as RestMappedEntry)?.Type.Type == RestValueType.Entity;

    public override RestType Type => null;

    public override string Name => name;

    public override object Value { get => value; set => this.value = value; }

    public RestCustomProperty(string name, object value) {
      this.name = name;
      this.value = value;
    }

  }
	
}
