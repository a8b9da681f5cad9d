namespace Galdezo.Server.DAL
{
    /// <summary>Tables and columns that the filter set statements name.</summary>
    internal static class Table
    {
        internal static readonly FilterSetTable FilterSet = new FilterSetTable();
        internal static readonly FilterTable Filter = new FilterTable();
        internal static readonly DeviceTable Device = new DeviceTable();

        internal sealed class FilterSetTable
        {
            internal string ID => "ID";
            internal string Parent => "Parent";
            internal string ObjectVersion => "ObjectVersion";
            public override string ToString() => "FilterSet";
        }

        internal sealed class FilterTable
        {
            internal string FilterSet => "Parent";
            internal string Value => "FilterValue";
            public override string ToString() => "Filters";
        }

        internal sealed class DeviceTable
        {
            internal string ID => "ID";
            internal string Parent => "Parent";
            public override string ToString() => "Devices";
        }
    }

    /// <summary>Audit tables that the filter set statements write.</summary>
    internal static class Audit
    {
        internal static readonly FilterSetAudit FilterSet = new FilterSetAudit();

        internal sealed class FilterSetAudit
        {
            internal string ID => "ID";
            internal string Parent => "Parent";
            internal string Source => "Source";
            public override string ToString() => "FilterSetAudit";
        }
    }
}
