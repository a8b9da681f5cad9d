using System;

namespace Galdezo.Server.BLL
{
	/// <summary>
	/// The ids of the licence features a zone licence lists; the licence service signs licences with these ids.
	/// </summary>
	internal static class GaldezoLicenseConstants
	{
		internal static readonly Guid AdminFeatureID = new Guid("75d6cff2-bb5d-540e-a99e-b91684e22ceb");
		internal static readonly Guid AgentFileBeatingFeatureID = new Guid("78271dcb-ba10-5451-a9de-5e5ebf69a897");
		internal static readonly Guid AgentFileCachingFeatureID = new Guid("2e9203a6-7e68-5e13-bcce-0e1c5301b473");
		internal static readonly Guid AgentFileDiffFeatureID = new Guid("17f2135a-ecad-596e-b7c9-ed25b95044d7");
		internal static readonly Guid AgentFileFeatureID = new Guid("7ed74d29-3057-5da9-a3a6-878bfc55c6b0");
		internal static readonly Guid AgentFileFloodingFeatureID = new Guid("a2464739-c472-52af-835a-3e66d53954c5");
		internal static readonly Guid AgentFileHttpRepositoryFeatureID = new Guid("6cd14555-72bb-59f8-9661-99048b6b2fdf");
		internal static readonly Guid AgentFileProxyFeatureID = new Guid("cd3af73f-4705-5fe3-87f8-5ca2baa50fd5");
		internal static readonly Guid AgentFileRepositoryFeatureID = new Guid("1b64eace-62f1-5fe5-961f-e61b346223f7");
		internal static readonly Guid AgentFileTorrenting2FeatureID = new Guid("7dc5262c-d3c0-57b0-aaf8-d759feae0780");
		internal static readonly Guid AgentFileTorrentingFeatureID = new Guid("e49aa6ec-dbd5-5421-b217-835ab9a0fcbe");
		internal static readonly Guid AgentFileTypesFeatureID = new Guid("88315643-78f3-5f74-adbd-4377224d99d4");
		internal static readonly Guid AgentMessageCompletionDialogFeatureID = new Guid("db2542dd-2e3a-5591-a16e-480a85461853");
		internal static readonly Guid AgentMessageFeatureID = new Guid("0a547128-2621-52f2-abe9-d31185158eba");
		internal static readonly Guid AgentMessagePostponeFeatureID = new Guid("59f45731-d612-54a1-ad7b-4caa7a452560");
		internal static readonly Guid AgentNotifier2FeatureID = new Guid("85533d3c-dd48-5d17-bce6-020c74c9d545");
		internal static readonly Guid AgentNotifierFeatureID = new Guid("128413f3-174a-513a-b97e-beea42942609");
		internal static readonly Guid AgentNotifierIconFeatureID = new Guid("b77126d5-1fc8-5d30-b726-a17846516690");
		internal static readonly Guid AgentRemoveFeatureID = new Guid("d9da4451-a5c5-5c6c-a18d-c1a6f27fc2a4");
		internal static readonly Guid AgentUpdateFeatureID = new Guid("b9901462-77b8-57e4-8be0-fb689c0f3a53");
		internal static readonly Guid AgentsFeatureID = new Guid("5f698d5a-5d34-5711-8dd0-84d8b492a899");
		internal static readonly Guid ClientLinkFeatureID = new Guid("a11d262b-3c68-5310-9e43-f51980574a51");
		internal static readonly Guid ClientsFeatureID = new Guid("c73f660e-0f8c-57e4-b6f7-8c7abeca1110");
		internal static readonly Guid DevicesFeatureID = new Guid("95eb92c9-726c-51e1-b8b7-fd411ca6b1e1");
		internal static readonly Guid FileBeatFeatureID = new Guid("c92820a6-70ee-57f6-b198-59a68cbad7a6");
		internal static readonly Guid GaldezoLinkFeatureID = new Guid("4da5699c-e6b3-5634-8e8d-e5ba9146528f");
		internal static readonly Guid IotFeatureID = new Guid("84702b9d-f629-5329-a802-8177cd48eb39");
		internal static readonly Guid IspLinkFeatureID = new Guid("632d290b-a162-50cb-96ef-ba00cab1b674");
		internal static readonly Guid LosFeatureID = new Guid("9ff93fb5-2bc0-5f16-b7c8-a427dd79822f");
		internal static readonly Guid MsiProviderFeatureID = new Guid("af4c51de-663d-58f2-beeb-2ff9101e9493");
		internal static readonly Guid MstFileBeatFeatureID = new Guid("2d211e54-586a-5d71-a651-082866af67b0");
		internal static readonly Guid PortalCustomizeFeatureID = new Guid("ded715a2-f5fd-57c7-b65b-bcad618fecab");
		internal static readonly Guid ProvisionCenterFeatureID = new Guid("e7f01915-48c2-5ecb-85f5-26792001a0fe");
		internal static readonly Guid RepairCenterLinkFeatureID = new Guid("eeb34e50-1d28-533e-afce-b4f7525ea511");
		internal static readonly Guid RoadsideFeatureID = new Guid("28bd4e80-6661-5a7b-b1da-dcea08da2de3");
		internal static readonly Guid ServersFeatureID = new Guid("239abc06-424a-5096-9ec9-5ab18ebb0468");
		internal static readonly Guid StatusPortalFeatureID = new Guid("80644a48-27c6-5b84-8d39-c7126df167f3");
		internal static readonly Guid SystemFeatureID = new Guid("8b9736d2-72d2-526f-ab87-f49395df2314");
		internal static readonly Guid TmbFeatureID = new Guid("1fb3f787-c308-56cc-9e2f-c7b6778826d5");
		internal static readonly Guid UiCompletionDialogFeatureID = new Guid("e9fa6519-8499-5e84-ab0e-79cee2089f38");
		internal static readonly Guid UiExtendedThemesFeatureID = new Guid("63484e20-9f1d-5778-ad4d-8de70651aae6");
		internal static readonly Guid UiFeatureID = new Guid("8272c616-8f5c-5601-bdeb-92e6ab6b43c2");
		internal static readonly Guid UiMultiLanguageFeatureID = new Guid("d0ef0077-e0e5-506c-afdf-4d70c7aecd65");
		internal static readonly Guid VirtualHostFeatureID = new Guid("14102bf3-b817-5b27-a05e-95487a4d2fbc");
		internal static readonly Guid ZoneDataFeatureID = new Guid("bf8a94d6-51c9-5186-99e6-227e66d36810");
	}

	/// <summary>
	/// Licence features the server code checks by name, and the names the licence report shows for feature ids.
	/// </summary>
	internal static class LicenseFeatures
	{
		internal static readonly Guid Staging = new Guid("9fb27234-952d-51c8-953c-fc6197c89ac6");

		internal static readonly global::System.Collections.Generic.Dictionary<Guid, string> Names = new global::System.Collections.Generic.Dictionary<Guid, string>
		{
			[GaldezoLicenseConstants.AdminFeatureID] = "Admin",
			[GaldezoLicenseConstants.AgentFileBeatingFeatureID] = "AgentFileBeating",
			[GaldezoLicenseConstants.AgentFileCachingFeatureID] = "AgentFileCaching",
			[GaldezoLicenseConstants.AgentFileDiffFeatureID] = "AgentFileDiff",
			[GaldezoLicenseConstants.AgentFileFeatureID] = "AgentFile",
			[GaldezoLicenseConstants.AgentFileFloodingFeatureID] = "AgentFileFlooding",
			[GaldezoLicenseConstants.AgentFileHttpRepositoryFeatureID] = "AgentFileHttpRepository",
			[GaldezoLicenseConstants.AgentFileProxyFeatureID] = "AgentFileProxy",
			[GaldezoLicenseConstants.AgentFileRepositoryFeatureID] = "AgentFileRepository",
			[GaldezoLicenseConstants.AgentFileTorrenting2FeatureID] = "AgentFileTorrenting2",
			[GaldezoLicenseConstants.AgentFileTorrentingFeatureID] = "AgentFileTorrenting",
			[GaldezoLicenseConstants.AgentFileTypesFeatureID] = "AgentFileTypes",
			[GaldezoLicenseConstants.AgentMessageCompletionDialogFeatureID] = "AgentMessageCompletionDialog",
			[GaldezoLicenseConstants.AgentMessageFeatureID] = "AgentMessage",
			[GaldezoLicenseConstants.AgentMessagePostponeFeatureID] = "AgentMessagePostpone",
			[GaldezoLicenseConstants.AgentNotifier2FeatureID] = "AgentNotifier2",
			[GaldezoLicenseConstants.AgentNotifierFeatureID] = "AgentNotifier",
			[GaldezoLicenseConstants.AgentNotifierIconFeatureID] = "AgentNotifierIcon",
			[GaldezoLicenseConstants.AgentRemoveFeatureID] = "AgentRemove",
			[GaldezoLicenseConstants.AgentUpdateFeatureID] = "AgentUpdate",
			[GaldezoLicenseConstants.AgentsFeatureID] = "Agents",
			[GaldezoLicenseConstants.ClientLinkFeatureID] = "ClientLink",
			[GaldezoLicenseConstants.ClientsFeatureID] = "Clients",
			[GaldezoLicenseConstants.DevicesFeatureID] = "Devices",
			[GaldezoLicenseConstants.FileBeatFeatureID] = "FileBeat",
			[GaldezoLicenseConstants.GaldezoLinkFeatureID] = "GaldezoLink",
			[GaldezoLicenseConstants.IotFeatureID] = "Iot",
			[GaldezoLicenseConstants.IspLinkFeatureID] = "IspLink",
			[GaldezoLicenseConstants.LosFeatureID] = "Los",
			[GaldezoLicenseConstants.MsiProviderFeatureID] = "MsiProvider",
			[GaldezoLicenseConstants.MstFileBeatFeatureID] = "MstFileBeat",
			[GaldezoLicenseConstants.PortalCustomizeFeatureID] = "PortalCustomize",
			[GaldezoLicenseConstants.ProvisionCenterFeatureID] = "ProvisionCenter",
			[GaldezoLicenseConstants.RepairCenterLinkFeatureID] = "RepairCenterLink",
			[GaldezoLicenseConstants.RoadsideFeatureID] = "Roadside",
			[GaldezoLicenseConstants.ServersFeatureID] = "Servers",
			[GaldezoLicenseConstants.StatusPortalFeatureID] = "StatusPortal",
			[GaldezoLicenseConstants.SystemFeatureID] = "System",
			[GaldezoLicenseConstants.TmbFeatureID] = "Tmb",
			[GaldezoLicenseConstants.UiCompletionDialogFeatureID] = "UiCompletionDialog",
			[GaldezoLicenseConstants.UiExtendedThemesFeatureID] = "UiExtendedThemes",
			[GaldezoLicenseConstants.UiFeatureID] = "Ui",
			[GaldezoLicenseConstants.UiMultiLanguageFeatureID] = "UiMultiLanguage",
			[GaldezoLicenseConstants.VirtualHostFeatureID] = "VirtualHost",
			[GaldezoLicenseConstants.ZoneDataFeatureID] = "ZoneData",
			[Staging] = "Staging",
			[GaldezoFeatures.ClientIcons] = "ClientIcons"
		};
	}

	internal static class GaldezoFeatures
	{
		internal static readonly Guid ClientIcons = new Guid("ea454120-6d8b-555f-a938-7e7ff8789b67");
	}
}
