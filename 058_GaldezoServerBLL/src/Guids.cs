/*
 * Defines a fixed set of Guid values, each paired with a text name, and builds a lookup from Guid
 * to name while the type initializes. Each private Guid field gets its value by calling Add, which
 * parses the text, records the pair in the shared dictionary and returns the Guid; a matching
 * read-only property then exposes that field. Static field initializers run in the order they
 * appear, so the dictionary must be declared above every Add call. The four GUID fields at the end
 * are built with new Guid directly and so never enter the lookup.
 */
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL
{
    internal static class Guids
    {
        /// <summary>
        /// This field must stay the first static field. Initializers run top to bottom, and every
        /// Add call below writes into this dictionary. If it were moved below them, the first Add
        /// would find it null and throw, and the type would then fail to initialize on first use.
        /// </summary>
        private static readonly Dictionary<Guid, string> appRoleToText = new Dictionary<Guid, string>();

        /// <summary>
        /// Each field in this block is set once, during type initialization, to the Guid that Add
        /// returns. Add also records the text name against that Guid in appRoleToText as a side
        /// effect, so the order of these lines is the order in which names are offered to the
        /// dictionary.
        /// </summary>
        private static readonly Guid isAdministrator = Add("09ba0e19-5eeb-4180-9380-b23c483cd501", "IsAdministrator");

        /// <summary>
        /// Add parses the text with Guid.Parse. Any malformed string here would throw during static
        /// initialization, and the first access to any member of the class would then fail with a
        /// TypeInitializationException.
        /// </summary>
        private static readonly Guid password = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "password");

        private static readonly Guid addressList = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Adresseliste");

        private static readonly Guid computer = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Computer");

        private static readonly Guid locked = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "locked");

        private static readonly Guid lockTimes = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Sperrzeiten");

        private static readonly Guid user = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Benutzer");

        private static readonly Guid description = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Beschreibung");

        private static readonly Guid domainName = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Domain Name");

        private static readonly Guid errorCode = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Fehlercode");

        private static readonly Guid fqdn = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "FQDN");

        private static readonly Guid groups = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Gruppen");

        private static readonly Guid objectGuid = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "GUID");

        private static readonly Guid lastBadPasswordAttempt = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "LastBadPasswordAttempt");

        private static readonly Guid lastDnsQueryTime = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "LastDNSQueryTime");

        private static readonly Guid lastLogoutTime = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "LastLogoutTime");

        private static readonly Guid lockoutTime = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "LockoutTime");

        private static readonly Guid networkName = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "NetworkName");

        private static readonly Guid hostName = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "HostName");

        private static readonly Guid passwordLastChanged = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "PasswordLastChanged");

        private static readonly Guid primaryGroup = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "PrimaryGroup");

        private static readonly Guid status = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Status");

        private static readonly Guid securityGroup = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "SecurityGroup");

        private static readonly Guid tags = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Tags");

        private static readonly Guid informationFields = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "InformationFields");

        private static readonly Guid methods = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Methods");

        private static readonly Guid groupMethods = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "GroupMethods");

        private static readonly Guid notGroupMethods = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "NotGroupMethods");

        private static readonly Guid la = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "la");

        private static readonly Guid os = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "OS");

        private static readonly Guid site = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Site");

        private static readonly Guid filter00 = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Filter00");

        private static readonly Guid filter01 = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Filter01");

        private static readonly Guid filter02 = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Filter02");

        private static readonly Guid filter03 = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Filter03");

        private static readonly Guid filter04 = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Filter04");

        private static readonly Guid filter05 = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Filter05");

        private static readonly Guid latitude = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Latitude");

        private static readonly Guid longitude = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "Longitude");

        private static readonly Guid filteredAvailableApp = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "FilteredAvailableApp");

        private static readonly Guid filteredAvailableActivationLogic = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "FilteredAvailableActivationLogic");

        private static readonly Guid filteredAvailableActions = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "FilteredAvailableActions");

        private static readonly Guid filteredAvailableDats = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "FilteredAvailableDats");

        private static readonly Guid filteredAvailableScripts = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "FilteredAvailableScripts");

        private static readonly Guid filteredAvailableTasks = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "FilteredAvailableTasks");

        private static readonly Guid filteredAssignedApp = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "FilteredAssignedApp");

        private static readonly Guid filteredAssignedActivationLogic = Add("f788da31-698f-5922-a5c0-ff0af6a0b0a2", "FilteredAssignedActivationLogic");

        /// <summary>
        /// Returns the same dictionary instance that Add fills, not a copy. A lookup through it
        /// reflects whatever names were kept when the static fields were initialized.
        /// </summary>
        internal static Dictionary<Guid, string> AppRoletoText { get { return appRoleToText; } }

        /// <summary>
        /// These getters only return the stored fields. Because the fields are readonly and are set
        /// in the initializers, every read after initialization yields the same value.
        /// </summary>
        internal static Guid IsAdministrator { get { return isAdministrator; } }

        internal static Guid Password { get { return password; } }

        internal static Guid AddressList { get { return addressList; } }

        internal static Guid Computer { get { return computer; } }

        internal static Guid Locked { get { return locked; } }

        internal static Guid LockTimes { get { return lockTimes; } }

        internal static Guid User { get { return user; } }

        internal static Guid Description { get { return description; } }

        internal static Guid DomainName { get { return domainName; } }

        internal static Guid ErrorCode { get { return errorCode; } }

        internal static Guid Fqdn { get { return fqdn; } }

        internal static Guid Groups { get { return groups; } }

        internal static Guid ObjectGuid { get { return objectGuid; } }

        internal static Guid LastBadPasswordAttempt { get { return lastBadPasswordAttempt; } }

        internal static Guid LastDnsQueryTime { get { return lastDnsQueryTime; } }

        internal static Guid LastLogoutTime { get { return lastLogoutTime; } }

        internal static Guid LockoutTime { get { return lockoutTime; } }

        internal static Guid NetworkName { get { return networkName; } }

        internal static Guid HostName { get { return hostName; } }

        internal static Guid PasswordLastChanged { get { return passwordLastChanged; } }

        internal static Guid PrimaryGroup { get { return primaryGroup; } }

        internal static Guid Status { get { return status; } }

        internal static Guid SecurityGroup { get { return securityGroup; } }

        internal static Guid Tags { get { return tags; } }

        internal static Guid InformationFields { get { return informationFields; } }

        internal static Guid Methods { get { return methods; } }

        internal static Guid GroupMethods { get { return groupMethods; } }

        internal static Guid NotGroupMethods { get { return notGroupMethods; } }

        public static Guid La { get { return la; } }

        internal static Guid Os { get { return os; } }

        internal static Guid Site { get { return site; } }

        internal static Guid Filter00 { get { return filter00; } }

        internal static Guid Filter01 { get { return filter01; } }

        internal static Guid Filter02 { get { return filter02; } }

        internal static Guid Filter03 { get { return filter03; } }

        internal static Guid Filter04 { get { return filter04; } }

        internal static Guid Filter05 { get { return filter05; } }

        internal static Guid Latitude { get { return latitude; } }

        internal static Guid Longitude { get { return longitude; } }

        internal static Guid FilteredAvailableApp { get { return filteredAvailableApp; } }

        internal static Guid FilteredAvailableActivationLogic { get { return filteredAvailableActivationLogic; } }

        internal static Guid FilteredAvailableActions { get { return filteredAvailableActions; } }

        internal static Guid FilteredAvailableDats { get { return filteredAvailableDats; } }

        internal static Guid FilteredAvailableScripts { get { return filteredAvailableScripts; } }

        internal static Guid FilteredAvailableTasks { get { return filteredAvailableTasks; } }

        internal static Guid FilteredAssignedApp { get { return filteredAssignedApp; } }

        internal static Guid FilteredAssignedActivationLogic { get { return filteredAssignedActivationLogic; } }

        // The kinds of identity whose setting values outweigh inherited ones (SettingDefaultsType.strength).
        internal static readonly Guid GroupGUID = new Guid("4d4a1f0e-7c1b-4a53-9d0e-2f1c3b6a8e01");
        /// <summary>
        /// Unlike the fields above, these are built with new Guid rather than through Add. They
        /// therefore have no entry in appRoleToText, and a lookup by any of them finds nothing
        /// unless an equal Guid was registered by Add.
        /// </summary>
        internal static readonly Guid EndpointGUID = new Guid("4d4a1f0e-7c1b-4a53-9d0e-2f1c3b6a8e02");
        internal static readonly Guid ContextGUID = new Guid("4d4a1f0e-7c1b-4a53-9d0e-2f1c3b6a8e03");
        internal static readonly Guid ManagerGUID = new Guid("4d4a1f0e-7c1b-4a53-9d0e-2f1c3b6a8e04");

        /// <summary>
        /// Parses the text, offers the pair to the shared dictionary and returns the parsed Guid,
        /// so one call can both initialize a field and register its name.
        /// </summary>
        static Guid Add(string guidText, string name)
        {
            Guid g = Guid.Parse(guidText);
            // TryAdd leaves an existing entry untouched when the key is already present. For a
            // Guid equal to one added earlier, the first name registered is the one the dictionary
            // keeps, and this call's name is dropped without an exception. For example, if
            // Add("x", "A") runs before Add("x", "B"), both calls return the same Guid, but the
            // dictionary maps it to "A".
            AppRoletoText.TryAdd(g, name);
            // The Guid is returned whether or not TryAdd stored the pair, so a field always
            // receives its parsed value even when its name was not added.
            return g;
        }
    }
}
