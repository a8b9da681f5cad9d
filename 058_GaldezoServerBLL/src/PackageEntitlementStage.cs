/*
 * Four stages in steps of 25, from Development at 25 to Production at 100.
 */
namespace Galdezo.Server.BLL
{
    public enum PackageEntitlementStage
    {
        Development = 25,
        Test = 50,
        Acceptance = 75,
        Production = 100
    }
}
