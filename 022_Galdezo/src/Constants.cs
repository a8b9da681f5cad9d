/// <summary>
/// Names the user host uses on the agent's JSON RPC connection: the agent's method and parameter names.
/// </summary>
internal static class Constants
{
    internal static class Json_Rpc_Method
    {
        internal const string UsrAgent_SC_Upload = "Update";
        internal const string UsrAgent_SC_Upload_PARAM_Data = "data";

        internal const string UsrAgent_SC_GetCredential = "GetCredential";
        internal const string UsrAgent_SC_GetCredential_PARAM_Context = "context";
        internal const string UsrAgent_SC_GetCredential_PARAM_EntityId = "id";

        internal const string UsrAgent_SC_GetContent = "GetContent";
        internal const string UsrAgent_SC_GetContent_PARAM_Context = "context";
        internal const string UsrAgent_SC_GetContent_PARAM_ContentRef = "contentRef";
        internal const string UsrAgent_SC_GetContent_PARAM_IsInternal = "executable";

        internal const string UsrAgent_SC_GetTempFile = "GetTempFile";
        internal const string UsrAgent_SC_GetTempFile_PARAM_FileName = "extension";

        internal const string UsrAgent_SC_Ping = "Ping";
        internal const string UsrAgent_SC_Ping_PARAM_Configuration = "force";

        internal const string UsrAgent_SC_AgentPing = "AgentPing";
        internal const string UsrAgent_SC_AgentPing_PARAM_Data = "echo";

        internal const string UsrAgent_SC_IsOfflineSupported = "IsOfflineSupported";

        internal const string UsrAgent_SC_Refresh = "Refresh";
        internal const string UsrAgent_SC_Refresh_PARAM_Type = "type";
        internal const string UsrAgent_SC_Refresh_PARAM_Trigger = "trigger";
        internal const string UsrAgent_SC_Refresh_PARAM_Force = "wait";

        internal const string UsrAgent_SC_ProcessEncodedZoneData = "ProcessEncodedZoneData";

        internal const string UsrAgent_SC_TryInitializeEmptyZone = "TryInitializeEmptyZone";
        internal const string UsrAgent_SC_TryInitializeEmptyZone_PARAM_ZoneUuid = "zone";

        internal const string UsrAgent_SC_SetPromptZoneSetting = "SetPromptZoneSetting";
        internal const string UsrAgent_SC_SetPromptZoneSetting_PARAM_Setting = "setting";

        internal const string UsrAgent_SC_GetWebLink = "GetWebLink";
        internal const string UsrAgent_SC_GetWebLink_PARAM_EnvironmentContext = "context";
        internal const string UsrAgent_SC_GetWebLink_PARAM_Target = "url";
    }
}
