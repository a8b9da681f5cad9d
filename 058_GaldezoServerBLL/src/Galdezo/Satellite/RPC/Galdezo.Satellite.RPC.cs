namespace Galdezo.Satellite.RPC
{
	
}
