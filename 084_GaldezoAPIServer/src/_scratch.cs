namespace Galdezo.API.Server { internal class ServerClient {} internal class Remote { internal Remote(System.Uri u){} } }
