/*
 * Supplies per-directory-type settings: a table of attribute-name maps and a choice of LDAP bind
 * method. The table is a static array built when the class's static data is first needed, with
 * every name fetched through StringLookup.LookupString. An exception thrown while building it
 * surfaces as a TypeInitializationException rather than at a lookup. GetProfile selects a map by
 * the numeric value of DirectoryType. GetAuthType only chooses between Negotiate and Basic and
 * never reads the table, so the two calls are independent and can be made in either order.
 */
using System;
using System.DirectoryServices.Protocols;
using Galdezo.Ldap;

/// <exclude />
internal static class DirectoryProfiles
{
    /// <summary>
    /// Holds four maps, and GetProfile indexes this array by the numeric value of DirectoryType.
    /// Entry 0 is a bare new AttributeNameMap(), so its names are whatever that type's constructor
    /// leaves. Entries 1 to 3 fill UserAttributes, GroupAttributes and ExtraAttributes. Those
    /// nested initializers have no new, so they assign into the objects the properties already
    /// hold, and building the array throws if any of them is null. Members an entry does not list
    /// keep their defaults, and entries 2 and 3 set parentOU to null explicitly. Inserting or
    /// reordering entries changes which DirectoryType value receives which map, so the order has to
    /// follow the enum's values.
    /// </summary>
    private static readonly AttributeNameMap[] s_wkd = {
        new AttributeNameMap(),
        new AttributeNameMap {
            UserAttributes = {
                Domain = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Domain", 58484),
                Locate = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Locate", 62790),
                Permission = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Permission", 60872),
                Version = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Version", 59020),
                Active = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Active", 60473),
                Group = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Group", 59746),
                Member = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Member", 61360),
                OrganizationalUnit = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.OrganizationalUnit", 60666),
                OrganizationOU = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.OrganizationOU", 60666),
                User = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.User", 59597),
                UNIX = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.UNIX", 58597),
                uid = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.uid", 59936),
                Enabled = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Enabled", 58070),
                Disabled = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Disabled", 61839),
                Created = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Created", 63390),
                Modified = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Modified", 60299),
                Subschema = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Subschema", 61081),
                RootDSE = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.RootDSE", 58306),
                Flat = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Flat", 57741),
                Description = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Description", 59381),
                EMail = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.EMail", 57625),
                Display = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Display", 58542),
                Header = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Header", 61058),
                PhoneNumber = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.PhoneNumber", 59283),
                ExternalDN = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.ExternalDN", 59863),
                parentOU = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.parentOU", 58194),
                Container = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Container", 60724)
            },
            GroupAttributes = {
                CommonName = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Ad.Administrators", 62536),
                Members = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Ad.Created", 58317),
                EMailFilter = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Ad.EMailFilter", 61192),
                GroupFilter = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Ad.GroupFilter", 57457),
                Member = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Ad.Member", 61360),
                OrganizationalUnit = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Ad.OrganizationalUnit", 60666),
                Description = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Ad.Description", 58070),
                UserPasswordExpirationDateType = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Ad.UserPasswordExpirationDateType", 62928),
                Populated = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Ad.Populated", 57653),
                Container = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Ad.Container", 60724)
            }, ExtraAttributes = {
                CommonName = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.CommonName", 58999),
                Container = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.UPED", 62928)
            }},
        new AttributeNameMap {
            UserAttributes = {
                Domain = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Domain", 59580),
                Locate = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Locate", 57693),
                Version = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Version", 57800),
                Group = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Group", 62941),
                Member = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Member", 62391),
                OrganizationalUnit = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.OrganizationalUnit", 57900),
                OrganizationOU = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.OrganizationOU", 62855),
                User = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.User", 57625),
                uid = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.uid", 59854),
                UNIX = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.UNIX", 58038),
                Enabled = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Enabled", 58070),
                Disabled = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Disabled", 61839),
                Created = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Created", 61002),
                Modified = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Modified", 60299),
                Subschema = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Subschema", 61517),
                RootDSE = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.RootDSE", 58306),
                Flat = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Flat", 62190),
                Description = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Description", 59381),
                EMail = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.EMail", 57625),
                Display = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Display", 58542),
                Header = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Header", 61058),
                PhoneNumber = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.PhoneNumber", 59283),
                ExternalDN = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.ExternalDN", 61703),
                parentOU = null,
                Container = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Container", 59715)
            }, GroupAttributes = {
                CommonName = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.CommonName", 62679),
                Members = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.Members", 62687),
                GroupFilter = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.GroupFilter", 63487),
                Member = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.Member", 62391),
                OrganizationalUnit = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.OrganizationalUnit", 62855),
                UserPasswordExpirationDateType = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.Container", 62855),
                Description = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.Description", 58070),
                Populated = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.Populated", 57653),
                Container = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.UNIX", 59715)
            }, ExtraAttributes = {
                CommonName = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.OpenLdap.CommonName", 62747),
                Container = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.OpenLdap.Container", 62855)
            }},
        new AttributeNameMap {
            UserAttributes = {
                Domain = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Domain", 58864),
                Locate = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Locate", 62487),
                Version = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Version", 57800),
                Group = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Group", 62941),
                Member = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Member", 61306),
                OrganizationalUnit = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.OrganizationalUnit", 57900),
                OrganizationOU = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.OrganizationOU", 59483),
                User = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.User", 57625),
                uid = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.uid", 59936),
                UNIX = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.UNIX", 58038),
                Enabled = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Enabled", 58070),
                Disabled = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Disabled", 61839),
                Created = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Created", 61781),
                Modified = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Modified", 60299),
                Subschema = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Subschema", 61517),
                RootDSE = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.RootDSE", 58306),
                Flat = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Flat", 57741),
                Description = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Description", 59381),
                EMail = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.EMail", 57625),
                Display = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Display", 58542),
                Header = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Header", 61058),
                PhoneNumber = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.PhoneNumber", 59283),
                ExternalDN = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.ExternalDN", 61703),
                parentOU = null,
                Container = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.CommonFields.Container", 60724)
            }, GroupAttributes = {
                CommonName = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.CommonName", 62679),
                Members = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.Members", 61120),
                GroupFilter = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.GroupFilter", 63487),
                Member = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.Member", 61306),
                OrganizationalUnit = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.OrganizationalUnit", 62855),
                UserPasswordExpirationDateType = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.Container", 62855),
                Description = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.Description", 61002),
                Populated = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.Populated", 57653),
                Container = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.Novell.UNIX", 60724)
            }, ExtraAttributes = {
                CommonName = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.OpenLdap.CommonName", 60555),
                Container = StringLookup.LookupString(@"Galdezo.Ldap.DirectoryInformation.s_wkd.OpenLdap.Container", 61002)
            }}
    };

    /// <summary>
    /// Picks the AuthType that System.DirectoryServices.Protocols uses for binding. Only
    /// DirectoryType.ActiveDirectory gets Negotiate, which lets the platform negotiate Kerberos or
    /// NTLM. Every other value falls through to Basic, a simple bind with the supplied credentials,
    /// and this includes any value that has no entry in the profile table. The method reads no
    /// state and does no indexing, so an out-of-range enum value cannot make it throw, unlike
    /// GetProfile. Adding a directory type that also needs Negotiate requires widening this
    /// comparison, because the result does not come from the profile table.
    /// </summary>
    internal static AuthType GetAuthType(DirectoryType directoryType) => (directoryType == DirectoryType.ActiveDirectory) ? AuthType.Negotiate : AuthType.Basic;

    /// <summary>
    /// Casts the enum to int and uses that number directly as the array index, with no range check.
    /// For example, a value of 2 returns the third entry, and any value below 0 or above 3 throws
    /// IndexOutOfRangeException. A value of 0 does not raise an error: it returns the bare default
    /// map, so that directory type gets no attribute names from this class. The first call may
    /// trigger building the whole table, so a failure in any StringLookup.LookupString call shows
    /// up here as a TypeInitializationException.
    /// </summary>
    internal static AttributeNameMap GetProfile(DirectoryType directoryType) => s_wkd[(int)directoryType];
}
