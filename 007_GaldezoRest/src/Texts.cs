namespace Galdezo.Rest
{
    /// <summary>
    /// Messages of the REST errors the query parser raises.
    /// </summary>
    internal static class Texts
    {
        internal const string filter_functionbadparameterscount_0_forfunction_1 = "Bad parameters for function '{0}'.";
        internal const string ventilator_invalid_ipaddress_for_range_are_1 = "Invalid first IP address of the range: '{0}'.";
        internal const string ventilator_invalid_ipaddress_for_range_are_2 = "Invalid last IP address of the range: '{0}'.";
        internal const string ventilator_unsupported_function_type_0 = "Unsupported function '{0}'.";
    }

    /// <summary>
    /// Messages of the model's errors.
    /// </summary>
    internal static class GaldezoRes
    {
        internal const string ClassNotImplementsInterface0Must1 = "The class {0} must implement {1}.";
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
