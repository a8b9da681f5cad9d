/* *****************************************************************************
 * AUTO GENERATED CODE - Changes can be lost overtime, move function to base
 * file or custom file if no longer auto-generated.
 * Generator: GALDEZO API V4 C# CLIENT GENERATOR (API v4.0.3090)
 * Generated: 11/27/2018 3:20:08 PM
 * >> REGENERATE CODE FOR UPDATES <<
 * ********************************************************************************/
using Galdezo.Rest;
using System.Runtime.CompilerServices;
namespace Galdezo.API.Server
{
	namespace V3
	{
		public enum IdentityCollectionType
		{
			// Unknown
			Unknown, 
	
			// Static
			Static, 
	
			// Dynamic
			Dynamic
		}
	}
}
