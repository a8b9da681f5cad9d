using System;

namespace Galdezo.JSON {
	/// <summary>Allows class level customization of Galdezo.JSON's
	/// serialization and deserialization operations.</summary>
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Interface,
		AllowMultiple = false)]
	public class JsonObjectAttribute: Attribute {
		/// <summary>Control of property serialization.</summary>
		public MemberSerialization MemberSerialization {
			get { return _p._ignore == IgnoreCondition.Ignore ?
				  MemberSerialization.OptIn : MemberSerialization.OptOut; }
			set {	_p._ignore = value == MemberSerialization.OptIn ?
										IgnoreCondition.Ignore : IgnoreCondition.Never; }
		}
		/// <summary>Associates a transform function with this type definition. If
		/// used, and the WithTransform or ToTransform flags set on the writer or
		/// reader object, Galdezo.JSON will utilize the function before and/or
		/// after parsing and before and/or after serializing that type, regardless
		/// of the context where it's used (i.e. it's also a type converter).</summary>
		public bool Transform {
			get { return _p._transform; }
			set { _p._transform = value; }
		}
		
		internal JsonPropertyAttribute _p = new JsonPropertyAttribute() {
			Required = false, Name = null, _ignore = IgnoreCondition.Ignore,
			_transform = false };
	}
}
