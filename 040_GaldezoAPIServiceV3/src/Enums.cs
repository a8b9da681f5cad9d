namespace Galdezo.API.Service.V3
{
    // The service's own enumerations; the ones its packages share with the connector framework
    // (action, action set, filter and media types) are the connector's (see the project's Using aliases).

    public enum EntityType { Application, Content, Document, Filter, Module }

    // Device, User and ElevatedUser carry the connector's FilterContext numbers.
    public enum FilterContext { Device, User, ElevatedUser, All, Unknown }

    public enum IdentityType { User, Device, UserGroup, DeviceGroup, Organization, Everyone }

    public enum PackageSnapshotType { Test, Production, Both }

    public enum VariableType { String, Secure }
}
