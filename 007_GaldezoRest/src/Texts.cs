namespace Galdezo.Rest
{
    /// <summary>
    /// Messages of the REST errors the query parser raises. Their resource is not in the tree: each
    /// hands on its key.
    /// </summary>
    internal static class Texts
    {
        internal const string filter_functionbadparameterscount_0_forfunction_1 = nameof(filter_functionbadparameterscount_0_forfunction_1);
        internal const string ventilator_invalid_ipaddress_for_range_are_1 = nameof(ventilator_invalid_ipaddress_for_range_are_1);
        internal const string ventilator_invalid_ipaddress_for_range_are_2 = nameof(ventilator_invalid_ipaddress_for_range_are_2);
        internal const string ventilator_unsupported_function_type_0 = nameof(ventilator_unsupported_function_type_0);
    }

    /// <summary>
    /// Messages of the model's errors. Their resource is not in the tree: each hands on its key.
    /// </summary>
    internal static class GaldezoRes
    {
        internal const string ClassNotImplementsInterface0Must1 = nameof(ClassNotImplementsInterface0Must1);
    }

    /// <summary>
    /// Names of the functions a $filter expression can call.
    /// </summary>
    internal static class RestSpecifications
    {
        internal const string Function_Length = "length";
        internal const string Function_ToLower = "tolower";
        internal const string Function_ToUpper = "toupper";
        internal const string Function_Trim = "trim";
        internal const string Function_Concat = "concat";
        internal const string Function_StartsWith = "startswith";
        internal const string Function_EndsWith = "endswith";
        internal const string Function_Contains = "contains";
        internal const string Function_IndexOf = "indexof";
        internal const string Function_Substring = "substring";
        internal const string Function_Cast = "cast";
        internal const string Function_IsOf = "isof";
        internal const string Function_IpAddress = "ipaddress";
        internal const string Function_VersionCompare = "versioncompare";
        internal const string Function_VersionInRange = "versioninrange";
        internal const string Function_RegularExpressions = "regex";
    }
}
