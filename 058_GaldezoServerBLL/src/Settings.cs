/*
 * Resolves named configuration values for one entity level, such as system, server, zone, context,
 * workspace or device, by merging records read through the data layer with a static table of
 * built-in definitions. Instance hands out a Settings object keyed by the first parent guid, and
 * rebuilds it for workspace and device levels when the parent chain changes. Get and List filter
 * definitions by the caller's token and by this instance's placement, substitute an inherited
 * default record when nothing is stored, derive a read-only flag, wrap the record through a
 * per-instance cache and check authorization. GetValue and SetValue are typed wrappers around Get.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Logger;
using Galdezo.Rest;
using Galdezo.Server.BLL;
using Galdezo.Server.DAL;
using Galdezo.Template;

namespace Galdezo.Server.BLL
{
    /// <summary>
    ///     Setting service that has different configures for different enties. We need to use guid paremeter from different entityies.
    /// </summary>
    public class Settings : EntitySet<string, Setting>
    {
        /// <summary>
        ///     Optional parents
        /// </summary>
        private readonly Guid[] _parents;

        /// <summary>
        /// Entity type of the owner whose id is _parents[0]; the constructor chooses it from the
        /// placement, and Parent uses it to look that owner up. It stays EntityType.Unknown when
        /// the placement passed in is a combination of flags or a value the switch does not list,
        /// because the switch compares whole values rather than testing single bits. For example
        /// System | Zone equals neither System nor Zone, so no case matches, _type keeps Unknown,
        /// and every later Parent lookup for that instance asks for an Unknown entity.
        /// </summary>
        private readonly EntityType _type;

        /// <summary>
        /// Placement this instance stands for, tested against each definition's access and modify
        /// flags with (flags &amp; this.access) == this.access, so every bit set here must also be
        /// set in the definition. With Zone here and the flags as separate bits, a definition whose
        /// access is System | Zone | Context passes, since masking keeps the Zone bit, while
        /// Server/Networking/Caching, whose access is only Server, masks to nothing and is hidden.
        /// The field shares its name with the constructor parameter, which is why the constructor
        /// writes this.access.
        /// </summary>
        private readonly SettingPlacement access;

        /// <summary>
        /// Built-in definitions keyed by setting id; only ids present here can be returned by Get
        /// or yielded by List, whatever the store holds. The entries pass their key string to the
        /// constructor as name, and Get and List build default records from that name, so a key and
        /// its name must stay equal. A duplicate key makes the collection initializer's Add throw
        /// during static initialization, so the whole type fails to load. access and modify list
        /// the placements allowed to see and change a value; accessLevel System hides an entry from
        /// non-system tokens, and Privileged makes Get and List demand Manage.
        /// </summary>
        private static readonly Dictionary<string, SettingDefaultsType> defaults = new Dictionary<string, SettingDefaultsType>
                                                                                   {
                                                                                       // base settings that should always be there
                                                                                       {"Name", new SettingDefaultsType<Content>("Name")
                                                                                                    {
                                                                                                        defaultValue = null,
                                                                                                        accessLevel = SettingAccess.Everyone,
                                                                                                        writeAccessLevel = SettingAccess.Privileged,
                                                                                                        strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                        access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                        modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                    }},
                                                                                       {"Description", new SettingDefaultsType<string>("Description")
                                                                                                           {
                                                                                                               defaultValue = "",
                                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                                               strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                               access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                               modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                           }},
                                                                                       {"Priority", new SettingDefaultsType<int>("Priority")
                                                                                                        {
                                                                                                            defaultValue = 40,
                                                                                                            accessLevel = SettingAccess.Everyone,
                                                                                                            writeAccessLevel = SettingAccess.Privileged,
                                                                                                            strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                            access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                            modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                        }},
                                                                                       {"Active", new SettingDefaultsType<bool>("Active")
                                                                                                      {
                                                                                                          defaultValue = true,
                                                                                                          accessLevel = SettingAccess.Everyone,
                                                                                                          writeAccessLevel = SettingAccess.Privileged,
                                                                                                          strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                          access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                          modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                      }},
                                                                                       {"Visible", new SettingDefaultsType<bool>("Visible")
                                                                                                       {
                                                                                                           defaultValue = true,
                                                                                                           accessLevel = SettingAccess.Everyone,
                                                                                                           writeAccessLevel = SettingAccess.Privileged,
                                                                                                           strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                           access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                           modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                       }},
                                                                                       {"Icon", new SettingDefaultsType<string>("Icon")
                                                                                                    {
                                                                                                        defaultValue = "",
                                                                                                        accessLevel = SettingAccess.Everyone,
                                                                                                        writeAccessLevel = SettingAccess.Privileged,
                                                                                                        strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                        access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                        modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                    }},
                                                                                       {"Priority/Notification", new SettingDefaultsType<bool>("Priority/Notification")
                                                                                                                     {
                                                                                                                         defaultValue = false,
                                                                                                                         accessLevel = SettingAccess.Everyone,
                                                                                                                         writeAccessLevel = SettingAccess.Privileged,
                                                                                                                         strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                                         access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                         modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                                     }},
                                                                                       {"Priority/Notification/Text", new SettingDefaultsType<string>("Priority/Notification/Text")
                                                                                                                      {
                                                                                                                          defaultValue = "",
                                                                                                                          accessLevel = SettingAccess.Everyone,
                                                                                                                          writeAccessLevel = SettingAccess.Privileged,
                                                                                                                          strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                                          access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                          modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                                      }},
                                                                                       {"Priority/Rebalance", new SettingDefaultsType<bool>("Priority/Rebalance")
                                                                                                              {
                                                                                                                  defaultValue = true,
                                                                                                                  accessLevel = SettingAccess.Everyone,
                                                                                                                  writeAccessLevel = SettingAccess.Privileged,
                                                                                                                  strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                                  access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                  modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                              }},
                                                                                       {"Priority/Reference", new SettingDefaultsType<string>("Priority/Reference")
                                                                                                              {
                                                                                                                  defaultValue = "",
                                                                                                                  accessLevel = SettingAccess.Everyone,
                                                                                                                  writeAccessLevel = SettingAccess.Privileged,
                                                                                                                  strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                                  access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                  modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                              }},
                                                                                       {"Priority/Rollback", new SettingDefaultsType<bool>("Priority/Rollback")
                                                                                                             {
                                                                                                                 defaultValue = true,
                                                                                                                 accessLevel = SettingAccess.Everyone,
                                                                                                                 writeAccessLevel = SettingAccess.Privileged,
                                                                                                                 strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                                 access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                 modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                             }},
                                                                                       {"Priority/Rateing", new SettingDefaultsType<string>("Priority/Rateing")
                                                                                                            {
                                                                                                                defaultValue = "",
                                                                                                                accessLevel = SettingAccess.Everyone,
                                                                                                                writeAccessLevel = SettingAccess.Privileged,
                                                                                                                strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                                access = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                            }},
                                                                                       {"Content/Credential", new SettingDefaultsType<string>("Content/Credential")
                                                                                                              {
                                                                                                                  defaultValue = "",
                                                                                                                  accessLevel = SettingAccess.Everyone,
                                                                                                                  writeAccessLevel = SettingAccess.Privileged,
                                                                                                                  strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                                  access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                  modify = SettingPlacement.Zone | SettingPlacement.Context
                                                                                                              }},
                                                                                       {"Content/EulaRequired", new SettingDefaultsType<bool>("Content/EulaRequired")
                                                                                                                {
                                                                                                                    defaultValue = true,
                                                                                                                    accessLevel = SettingAccess.Everyone,
                                                                                                                    writeAccessLevel = SettingAccess.Privileged,
                                                                                                                    strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                                    access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                    modify = SettingPlacement.Zone | SettingPlacement.Context
                                                                                                                }},
                                                                                       {"Content/EulaText", new SettingDefaultsType<int>("Content/EulaText")
                                                                                                            {
                                                                                                                defaultValue = 2,
                                                                                                                accessLevel = SettingAccess.Everyone,
                                                                                                                writeAccessLevel = SettingAccess.Privileged,
                                                                                                                access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                            }},
                                                                                       {"Content/ApproveRequired", new SettingDefaultsType<string>("Content/ApproveRequired")
                                                                                                                   {
                                                                                                                       defaultValue = "",
                                                                                                                       accessLevel = SettingAccess.Everyone,
                                                                                                                       writeAccessLevel = SettingAccess.Privileged,
                                                                                                                       strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                                       access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                       modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                                   }},
                                                                                       {"Content/ApproveText", new SettingDefaultsType<string>("Content/ApproveText")
                                                                                                               {
                                                                                                                   defaultValue = "",
                                                                                                                   accessLevel = SettingAccess.Everyone,
                                                                                                                   writeAccessLevel = SettingAccess.Privileged,
                                                                                                                   strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                                   access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                   modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                               }},
                                                                                       {"Content/EulaURL", new SettingDefaultsType<bool>("Content/EulaURL")
                                                                                                           {
                                                                                                               defaultValue = false,
                                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone,
                                                                                                               modify = SettingPlacement.System | SettingPlacement.Zone
                                                                                                           }},
                                                                                       {"Content/Predownload", new SettingDefaultsType<string>("Content/Predownload")
                                                                                                               {
                                                                                                                   defaultValue = "",
                                                                                                                   accessLevel = SettingAccess.Everyone,
                                                                                                                   writeAccessLevel = SettingAccess.Privileged,
                                                                                                                   strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                                   access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                   modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                               }},
                                                                                       {"Content/Action", new SettingDefaultsType<int>("Content/Action")
                                                                                                          {
                                                                                                              defaultValue = 1800,
                                                                                                              accessLevel = SettingAccess.Everyone,
                                                                                                              writeAccessLevel = SettingAccess.Privileged,
                                                                                                              access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                              modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                          }},
                                                                                       {"Content/Confirmation", new SettingDefaultsType<int>("Content/Confirmation")
                                                                                                                {
                                                                                                                    defaultValue = 1,
                                                                                                                    accessLevel = SettingAccess.Everyone,
                                                                                                                    writeAccessLevel = SettingAccess.Privileged,
                                                                                                                    strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID},
                                                                                                                    access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                    modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                                }},
                                                                                       {"Content/Pending", new SettingDefaultsType<int>("Content/Pending")
                                                                                                           {
                                                                                                               defaultValue = 0,
                                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                                               strength = new [] { Galdezo.Server.BLL.Guids.ContextGUID },
                                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                               modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                           }},
                                                                                       {"Content/Failed", new SettingDefaultsType<int>("Content/Failed")
                                                                                                          {
                                                                                                              defaultValue = 0,
                                                                                                              accessLevel = SettingAccess.Everyone,
                                                                                                              writeAccessLevel = SettingAccess.Privileged,
                                                                                                              strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID },
                                                                                                              access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                              modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                          }},
                                                                                       {"Content/Entitlement/Stage", new SettingDefaultsType<PackageEntitlementStage[]>("Content/Entitlement/Stage")
                                                                                                                     {
                                                                                                                         defaultValue = new [] { PackageEntitlementStage.Development, PackageEntitlementStage.Test, PackageEntitlementStage.Acceptance, PackageEntitlementStage.Production},
                                                                                                                         accessLevel = SettingAccess.Everyone,
                                                                                                                         writeAccessLevel = SettingAccess.Privileged,
                                                                                                                         strength = new [] { Galdezo.Server.BLL.Guids.ManagerGUID },
                                                                                                                         access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                         modify = SettingPlacement.System | SettingPlacement.Zone
                                                                                                                     }},
                                                                                       {"Content/Entitlement/Publish", new SettingDefaultsType<PackageEntitlementPublish>("Content/Entitlement/Publish")
                                                                                                                       {
                                                                                                                           defaultValue = PackageEntitlementPublish.Catalog,
                                                                                                                           accessLevel = SettingAccess.Everyone,
                                                                                                                           writeAccessLevel = SettingAccess.Privileged,
                                                                                                                           strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                                           access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                           modify = SettingPlacement.System | SettingPlacement.Zone
                                                                                                                       }},
                                                                                       {"Content/Entitlement/LogEvents", new SettingDefaultsType<bool>("Content/Entitlement/LogEvents")
                                                                                                                         {
                                                                                                                             defaultValue = true,
                                                                                                                             accessLevel = SettingAccess.System,
                                                                                                                             writeAccessLevel = SettingAccess.System,
                                                                                                                             access = SettingPlacement.System | SettingPlacement.Zone,
                                                                                                                             modify = SettingPlacement.System | SettingPlacement.Zone
                                                                                                                         }},
                                                                                       {"Notification/Contact", new SettingDefaultsType<ContactConfig>("Notification/Contact")
                                                                                                               {
                                                                                                                   defaultValue = new ContactConfig(),
                                                                                                                   accessLevel = SettingAccess.System,
                                                                                                                   writeAccessLevel = SettingAccess.System,
                                                                                                                   access = SettingPlacement.System | SettingPlacement.Zone,
                                                                                                                   modify = SettingPlacement.System | SettingPlacement.Zone
                                                                                                               }},
                                                                                       {"Security/AccountLockoutPolicy", new SettingDefaultsType<AccountLockoutPolicy>("Security/AccountLockoutPolicy")
                                                                                                                         {
                                                                                                                             defaultValue = new AccountLockoutPolicy() { Enabled = true },
                                                                                                                             accessLevel = SettingAccess.System,
                                                                                                                             writeAccessLevel = SettingAccess.System,
                                                                                                                             access = SettingPlacement.System | SettingPlacement.Zone,
                                                                                                                             modify = SettingPlacement.System | SettingPlacement.Zone
                                                                                                                         }},
                                                                                       {"Security/PasswordPolicy", new SettingDefaultsType<PasswordPolicy>("Security/PasswordPolicy")
                                                                                                                   {
                                                                                                                       defaultValue = new PasswordPolicy() { Enabled = true },
                                                                                                                       accessLevel = SettingAccess.System,
                                                                                                                       writeAccessLevel = SettingAccess.System,
                                                                                                                       access = SettingPlacement.System | SettingPlacement.Zone,
                                                                                                                       modify = SettingPlacement.System | SettingPlacement.Zone
                                                                                                                   }},
                                                                                       {"Kiosk/SystemMenu", new SettingDefaultsType<int>("Kiosk/SystemMenu")
                                                                                                            {
                                                                                                                defaultValue = 1,
                                                                                                                accessLevel = SettingAccess.Everyone,
                                                                                                                writeAccessLevel = SettingAccess.Privileged,
                                                                                                                strength = new [] { Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                                access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                            }},
                                                                                       {"Kiosk/Enabled", new SettingDefaultsType<bool>("Kiosk/Enabled")
                                                                                                         {
                                                                                                             defaultValue = false,
                                                                                                             accessLevel = SettingAccess.Everyone,
                                                                                                             writeAccessLevel = SettingAccess.Privileged,
                                                                                                             strength = new [] { Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                             access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                             modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                         }},
                                                                                       {"Kiosk/Persistent", new SettingDefaultsType<bool>("Kiosk/Persistent")
                                                                                                            {
                                                                                                                defaultValue = true,
                                                                                                                accessLevel = SettingAccess.Everyone,
                                                                                                                writeAccessLevel = SettingAccess.Privileged,
                                                                                                                strength = new [] { Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                                access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                            }},
                                                                                       {"Kiosk/Pending", new SettingDefaultsType<int>("Kiosk/Pending")
                                                                                                         {
                                                                                                             defaultValue = 0,
                                                                                                             accessLevel = SettingAccess.Everyone,
                                                                                                             writeAccessLevel = SettingAccess.Privileged,
                                                                                                             strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                             access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                             modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                         }},
                                                                                       {"Kiosk/Protect", new SettingDefaultsType<bool>("Kiosk/Protect")
                                                                                                         {
                                                                                                             defaultValue = true,
                                                                                                             accessLevel = SettingAccess.Everyone,
                                                                                                             writeAccessLevel = SettingAccess.Privileged,
                                                                                                             strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                             access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                             modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                         }},
                                                                                       {"Kiosk/Password", new SettingDefaultsType<string>("Kiosk/Password")
                                                                                                          {
                                                                                                              defaultValue = "",
                                                                                                              accessLevel = SettingAccess.Everyone,
                                                                                                              writeAccessLevel = SettingAccess.Privileged,
                                                                                                              strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                              access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                              modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                          }},
                                                                                       {"Kiosk/Timeout", new SettingDefaultsType<bool>("Kiosk/Timeout")
                                                                                                         {
                                                                                                             defaultValue = true,
                                                                                                             accessLevel = SettingAccess.Everyone,
                                                                                                             writeAccessLevel = SettingAccess.Privileged,
                                                                                                             strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                             access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                             modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                         }},
                                                                                       {"Kiosk/Bookmarks", new SettingDefaultsType<string>("Kiosk/Bookmarks")
                                                                                                           {
                                                                                                               defaultValue = "Description",
                                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                                               strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                               modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                           }},
                                                                                       {"Kiosk/BarDefaultHeight", new SettingDefaultsType<bool>("Kiosk/BarDefaultHeight")
                                                                                                                  {
                                                                                                                      defaultValue = true,
                                                                                                                      accessLevel = SettingAccess.Everyone,
                                                                                                                      writeAccessLevel = SettingAccess.Privileged,
                                                                                                                      access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                      modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                                  }},
                                                                                       {"Kiosk/BarExpandHeight", new SettingDefaultsType<bool>("Kiosk/BarExpandHeight")
                                                                                                                 {
                                                                                                                     defaultValue = true,
                                                                                                                     accessLevel = SettingAccess.Everyone,
                                                                                                                     writeAccessLevel = SettingAccess.Privileged,
                                                                                                                     strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID },
                                                                                                                     access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                     modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                                 }},
                                                                                       {"Kiosk/DrawerHeight", new SettingDefaultsType<bool>("Kiosk/DrawerHeight")
                                                                                                              {
                                                                                                                  defaultValue = true,
                                                                                                                  accessLevel = SettingAccess.Everyone,
                                                                                                                  writeAccessLevel = SettingAccess.Privileged,
                                                                                                                  strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID },
                                                                                                                  access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                  modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                              }},
                                                                                       {"Kiosk/Logo", new SettingDefaultsType<string>("Kiosk/Logo")
                                                                                                      {
                                                                                                          defaultValue = "",
                                                                                                          accessLevel = SettingAccess.Everyone,
                                                                                                          writeAccessLevel = SettingAccess.Privileged,
                                                                                                          access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                          modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                      }},
                                                                                       {"Kiosk/Bar", new SettingDefaultsType<int>("Kiosk/Bar")
                                                                                                     {
                                                                                                         defaultValue = 0,
                                                                                                         accessLevel = SettingAccess.Everyone,
                                                                                                         writeAccessLevel = SettingAccess.Privileged,
                                                                                                         access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                         modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                     }},
                                                                                       {"Kiosk/Drawer", new SettingDefaultsType<string[]>("Kiosk/Drawer")
                                                                                                        {
                                                                                                            defaultValue = new [] { ("Description")},
                                                                                                            accessLevel = SettingAccess.Everyone,
                                                                                                            writeAccessLevel = SettingAccess.Privileged,
                                                                                                            strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID },
                                                                                                            access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                            modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                        }},
                                                                                       {"Kiosk/Filters", new SettingDefaultsType<int>("Kiosk/Filters")
                                                                                                         {
                                                                                                             defaultValue = 0,
                                                                                                             accessLevel = SettingAccess.Everyone,
                                                                                                             writeAccessLevel = SettingAccess.Privileged,
                                                                                                             strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID },
                                                                                                             access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                             modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                         }},
                                                                                       {"Kiosk/Content", new SettingDefaultsType<string>("Kiosk/Content")
                                                                                                         {
                                                                                                             defaultValue = "",
                                                                                                             accessLevel = SettingAccess.Everyone,
                                                                                                             writeAccessLevel = SettingAccess.Privileged,
                                                                                                             strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID },
                                                                                                             access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                             modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                         }},
                                                                                       {"Kiosk/Order", new SettingDefaultsType<int>("Kiosk/Order")
                                                                                                       {
                                                                                                           defaultValue = 0,
                                                                                                           accessLevel = SettingAccess.Everyone,
                                                                                                           writeAccessLevel = SettingAccess.Privileged,
                                                                                                           strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID },
                                                                                                           access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                           modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                       }},
                                                                                       {"Kiosk/BarLocation", new SettingDefaultsType<bool>("Kiosk/BarLocation")
                                                                                                             {
                                                                                                                 defaultValue = false,
                                                                                                                 accessLevel = SettingAccess.Everyone,
                                                                                                                 writeAccessLevel = SettingAccess.Privileged,
                                                                                                                 strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                                 access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                 modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                             }},
                                                                                       {"Kiosk/DrawerOptions", new SettingDefaultsType<bool>("Kiosk/DrawerOptions")
                                                                                                               {
                                                                                                                   defaultValue = true,
                                                                                                                   accessLevel = SettingAccess.Everyone,
                                                                                                                   writeAccessLevel = SettingAccess.Privileged,
                                                                                                                   strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID },
                                                                                                                   access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                   modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                               }},
                                                                                       {"Kiosk/UserAvatar", new SettingDefaultsType<string>("Kiosk/UserAvatar")
                                                                                                            {
                                                                                                                defaultValue = "Description",
                                                                                                                accessLevel = SettingAccess.Everyone,
                                                                                                                writeAccessLevel = SettingAccess.Privileged,
                                                                                                                strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                                access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                            }},
                                                                                       {"Kiosk/UserPicture", new SettingDefaultsType<int>("Kiosk/UserPicture")
                                                                                                             {
                                                                                                                 defaultValue = 80,
                                                                                                                 accessLevel = SettingAccess.Everyone,
                                                                                                                 writeAccessLevel = SettingAccess.Privileged,
                                                                                                                 strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                                 access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                 modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                             }},
                                                                                       {"Kiosk/SelfProfile", new SettingDefaultsType<int>("Kiosk/SelfProfile")
                                                                                                             {
                                                                                                                 defaultValue = 0,
                                                                                                                 accessLevel = SettingAccess.Everyone,
                                                                                                                 writeAccessLevel = SettingAccess.Privileged,
                                                                                                                 strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                                                 access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                                                 modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                                             }},
                                                                                       {"Kiosk/Application/Maintenance/Execute",
                                                                                           new SettingDefaultsType<string>("Kiosk/Application/Maintenance/Execute")
                                                                                           {
                                                                                               defaultValue = "Description",
                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                               modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                           }
                                                                                       },
                                                                                       {"Kiosk/Application/Maintenance/Debug",
                                                                                           new SettingDefaultsType<Content>("Kiosk/Application/Maintenance/Debug")
                                                                                           {
                                                                                               defaultValue = null,
                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                               strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                               modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                           }
                                                                                       },
                                                                                       {"Kiosk/Application/Software/Sort",
                                                                                           new SettingDefaultsType<bool>("Kiosk/Application/Software/Sort")
                                                                                           {
                                                                                               defaultValue = true,
                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                               modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                           }
                                                                                       },
                                                                                       {"Kiosk/Application/Software/Order",
                                                                                           new SettingDefaultsType<int>("Kiosk/Application/Software/Order")
                                                                                           {
                                                                                               defaultValue = 0,
                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                               strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                               modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                           }
                                                                                       },
                                                                                       {"Kiosk/Application/Software/Pages",
                                                                                           new SettingDefaultsType<bool>("Kiosk/Application/Software/Pages")
                                                                                           {
                                                                                               defaultValue = false,
                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                               strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID },
                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                               modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                           }
                                                                                       },
                                                                                       {"Kiosk/Application/Software/Hidden",
                                                                                           new SettingDefaultsType<PackageEvent>("Kiosk/Application/Software/Hidden")
                                                                                           {
                                                                                               defaultValue = PackageEvent.GaldezoLogon,
                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                               modify = SettingPlacement.System | SettingPlacement.Zone | SettingPlacement.Context
                                                                                           }
                                                                                       },
                                                                                       {"Kiosk/Application/Software/ContextMenu",
                                                                                           new SettingDefaultsType<bool>("Kiosk/Application/Software/ContextMenu")
                                                                                           {
                                                                                               defaultValue = false,
                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                               strength = new [] { Galdezo.Server.BLL.Guids.GroupGUID, Galdezo.Server.BLL.Guids.EndpointGUID },
                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                               modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                           }
                                                                                       },
                                                                                       {"Kiosk/Application/Software/DefaultSelection",
                                                                                           new SettingDefaultsType<int>("Kiosk/Application/Software/DefaultSelection")
                                                                                           {
                                                                                               defaultValue = 20,
                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context,
                                                                                               modify = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone | SettingPlacement.Context
                                                                                           }
                                                                                       },
                                                                                       {"Kiosk/Application/Software/Highlight",
                                                                                           new SettingDefaultsType<bool>("Kiosk/Application/Software/Highlight")
                                                                                           {
                                                                                               defaultValue = false,
                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                               access = SettingPlacement.Workspace | SettingPlacement.Zone,
                                                                                               modify = SettingPlacement.Zone
                                                                                           }
                                                                                       },
                                                                                       {"Kiosk/Application/Software/Debug",
                                                                                           new SettingDefaultsType<string>("Kiosk/Application/Software/Debug")
                                                                                           {
                                                                                               defaultValue = null,
                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                               writeAccessLevel = SettingAccess.System,
                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone,
                                                                                               modify = SettingPlacement.System
                                                                                           }
                                                                                       },
                                                                                       {"Kiosk/Filter/ID", new SettingDefaultsType<string>("Kiosk/Filter/ID")
                                                                                                           {
                                                                                                               defaultValue = null,
                                                                                                               accessLevel = SettingAccess.Everyone,
                                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                                               access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone,
                                                                                                               modify = SettingPlacement.System | SettingPlacement.Zone
                                                                                                           }},
                                                                                       {"Kiosk/Filter/Name", new SettingDefaultsType<string>("Kiosk/Filter/Name")
                                                                                                             {
                                                                                                                 defaultValue = null,
                                                                                                                 accessLevel = SettingAccess.System,
                                                                                                                 writeAccessLevel = SettingAccess.System,
                                                                                                                 access = SettingPlacement.Zone,
                                                                                                                 modify = SettingPlacement.Zone
                                                                                                             }},
                                                                                       {"Server/Networking/CIDR", new SettingDefaultsType<AgentContentServer[]>("Server/Networking/CIDR")
                                                                                                                  {
                                                                                                                      defaultValue = new AgentContentServer[0],
                                                                                                                      accessLevel = SettingAccess.Everyone,
                                                                                                                      writeAccessLevel = SettingAccess.Privileged,
                                                                                                                      access = SettingPlacement.Zone | SettingPlacement.Context | SettingPlacement.Device,
                                                                                                                      modify = SettingPlacement.Zone | SettingPlacement.Context
                                                                                                                  }},
                                                                                       {"Server/Networking/Distribution", new SettingDefaultsType<ContentSyncStatus>("Server/Networking/Distribution")
                                                                                                                          {
                                                                                                                              defaultValue = new ContentSyncStatus(),
                                                                                                                              accessLevel = SettingAccess.System,
                                                                                                                              writeAccessLevel = SettingAccess.System,
                                                                                                                              access = SettingPlacement.Server,
                                                                                                                              modify = SettingPlacement.Server
                                                                                                                          }},
                                                                                       {"Server/Networking/Caching", new SettingDefaultsType<ServerSatelliteContentMode>("Server/Networking/Caching")
                                                                                                                     {
                                                                                                                         defaultValue = ServerSatelliteContentMode.OnDemand,
                                                                                                                         accessLevel = SettingAccess.Everyone,
                                                                                                                         writeAccessLevel = SettingAccess.Privileged,
                                                                                                                         access = SettingPlacement.Server,
                                                                                                                         modify = SettingPlacement.Server
                                                                                                                     }},
                                                                                       {"Server/Networking/CleanUp/Frequency", new SettingDefaultsType<int>("Server/Networking/CleanUp/Frequency")
                                                                                                                               {
                                                                                                                                   defaultValue = 60,
                                                                                                                                   accessLevel = SettingAccess.Everyone,
                                                                                                                                   writeAccessLevel = SettingAccess.Privileged,
                                                                                                                                   access = SettingPlacement.Server,
                                                                                                                                   modify = SettingPlacement.Server
                                                                                                                               }},
                                                                                       {"Server/Networking/CleanUp/Keep", new SettingDefaultsType<int>("Server/Networking/CleanUp/Keep")
                                                                                                                          {
                                                                                                                              defaultValue = 7,
                                                                                                                              accessLevel = SettingAccess.Everyone,
                                                                                                                              writeAccessLevel = SettingAccess.Privileged,
                                                                                                                              access = SettingPlacement.Server,
                                                                                                                              modify = SettingPlacement.Server
                                                                                                                          }},
                                                                                       {"Agent/SoftSpace/Driver", new SettingDefaultsType<string>("Agent/SoftSpace/Driver")
                                                                                                                  {
                                                                                                                      defaultValue = null,
                                                                                                                      accessLevel = SettingAccess.Privileged,
                                                                                                                      writeAccessLevel = SettingAccess.Privileged,
                                                                                                                      access = SettingPlacement.System,
                                                                                                                      modify = SettingPlacement.System
                                                                                                                  }},
                                                                                       {"Server/Reporting/Gathering", new SettingDefaultsType<bool>("Server/Reporting/Gathering")
                                                                                                                      {
                                                                                                                          defaultValue = true,
                                                                                                                          accessLevel = SettingAccess.Privileged,
                                                                                                                          writeAccessLevel = SettingAccess.Privileged,
                                                                                                                          access = SettingPlacement.System,
                                                                                                                          modify = SettingPlacement.System
                                                                                                                      }},
                                                                                       {"Server/Reporting/Retention", new SettingDefaultsType<bool>("Server/Reporting/Retention")
                                                                                                                      {
                                                                                                                          defaultValue = true,
                                                                                                                          accessLevel = SettingAccess.Everyone,
                                                                                                                          writeAccessLevel = SettingAccess.Privileged,
                                                                                                                          access = SettingPlacement.System | SettingPlacement.Zone,
                                                                                                                          modify = SettingPlacement.System
                                                                                                                      }},
                                                                                       {"Server/Reporting/Token", new SettingDefaultsType<string>("Server/Reporting/Token")
                                                                                           { defaultValue = null, accessLevel = SettingAccess.System, writeAccessLevel = SettingAccess.System, access = SettingPlacement.Zone, modify = SettingPlacement.Zone }},
                                                                                       {"Server/Reporting/Enabled", new SettingDefaultsType<bool>("Server/Reporting/Enabled")
                                                                                           { defaultValue = false, accessLevel = SettingAccess.Privileged, writeAccessLevel = SettingAccess.System, access = SettingPlacement.Zone, modify = SettingPlacement.Zone }},
                                                                                       {"Agent/Refresh", new SettingDefaultsType<string>("Agent/Refresh")
                                                                                                         {
                                                                                                             defaultValue = null,
                                                                                                             accessLevel = SettingAccess.Privileged,
                                                                                                             writeAccessLevel = SettingAccess.Privileged,
                                                                                                             access = SettingPlacement.System,
                                                                                                             modify = SettingPlacement.System
                                                                                                         }},
                                                                                       {"Agent/Refresh/Grace", new SettingDefaultsType<bool>("Agent/Refresh/Grace")
                                                                                                               {
                                                                                                                   defaultValue = true,
                                                                                                                   accessLevel = SettingAccess.Privileged,
                                                                                                                   writeAccessLevel = SettingAccess.Privileged,
                                                                                                                   access = SettingPlacement.System,
                                                                                                                   modify = SettingPlacement.System
                                                                                                               }},
                                                                                       {"Server/Reporting/Insights/Detailed", new SettingDefaultsType<InsightsSampleDataSet[]>("Server/Reporting/Insights/Detailed")
                                                                                                                              {
                                                                                                                                  defaultValue = new InsightsSampleDataSet[]
                                                                                                                                                 {
                                                                                                                                                     new InsightsSampleDataSet { SampleSize = 1, StoredFor = 24 }, // 1 minute interval, 24 hourly
                                                                                                                                                     new InsightsSampleDataSet { SampleSize = 15, StoredFor = 168 }, // 15 minute interval, 168 hours maximum (1 week)
                                                                                                                                                     new InsightsSampleDataSet { SampleSize = 120, StoredFor = (24 * 31) }, // 2 hour interval, 744 hours maximum (1 month)
                                                                                                                                                     new InsightsSampleDataSet { SampleSize = 1440, StoredFor = (24 * 365) } // 1 day interval, 8760 hours maximum (1 year)
                                                                                                                                                 },
                                                                                                                                  accessLevel = SettingAccess.Privileged,
                                                                                                                                  writeAccessLevel = SettingAccess.Privileged,
                                                                                                                                  access = SettingPlacement.System,
                                                                                                                                  modify = SettingPlacement.System
                                                                                                                              }
                                                                                       },
                                                                                       {"Server/Reporting/Insights/Replica", new SettingDefaultsType<string>("Server/Reporting/Insights/Replica")
                                                                                                                              {
                                                                                                                                  defaultValue = null,
                                                                                                                                  accessLevel = SettingAccess.System,
                                                                                                                                  writeAccessLevel = SettingAccess.System,
                                                                                                                                  access = SettingPlacement.System,
                                                                                                                                  modify = SettingPlacement.System
                                                                                                                              }
                                                                                       },
                                                                                       {"Server/Reporting/Insights/Replica/Secondary", new SettingDefaultsType<bool>("Server/Reporting/Insights/Replica/Secondary")
                                                                                                                              {
                                                                                                                                  defaultValue = false,
                                                                                                                                  accessLevel = SettingAccess.System,
                                                                                                                                  writeAccessLevel = SettingAccess.System,
                                                                                                                                  access = SettingPlacement.System,
                                                                                                                                  modify = SettingPlacement.System
                                                                                                                              }
                                                                                       },
                                                                                       // the events database (Events.Initialize): none writes events to the server database
                                                                                       {"galdezo.events", new SettingDefaultsType<string>("galdezo.events")
                                                                                                                          {
                                                                                                                              defaultValue = null,
                                                                                                                              accessLevel = SettingAccess.System,
                                                                                                                              writeAccessLevel = SettingAccess.System,
                                                                                                                              access = SettingPlacement.System,
                                                                                                                              modify = SettingPlacement.System
                                                                                                                          }
                                                                                       },
                                                                                       {"galdezo.events.replica.enable", new SettingDefaultsType<bool>("galdezo.events.replica.enable")
                                                                                                                          {
                                                                                                                              defaultValue = false,
                                                                                                                              accessLevel = SettingAccess.System,
                                                                                                                              writeAccessLevel = SettingAccess.System,
                                                                                                                              access = SettingPlacement.System,
                                                                                                                              modify = SettingPlacement.System
                                                                                                                          }
                                                                                       },
                                                                                       {"Server/Storage/Content/Active", new SettingDefaultsType<string>("Server/Storage/Content/Active")
                                                                                                                         {
                                                                                                                              defaultValue = ActiveStorage.FileStorageReference,
                                                                                                                              accessLevel = SettingAccess.Privileged,
                                                                                                                              writeAccessLevel = SettingAccess.Privileged,
                                                                                                                              access = SettingPlacement.System | SettingPlacement.Server,
                                                                                                                              modify = SettingPlacement.System | SettingPlacement.Server
                                                                                                                          }
                                                                                       },
                                                                                       {"Server/Storage/Content/Direct", new SettingDefaultsType<DirectStorageAccess>("Server/Storage/Content/Direct")
                                                                                                                          {
                                                                                                                              defaultValue = DirectStorageAccess.Disabled,
                                                                                                                              accessLevel = SettingAccess.Privileged,
                                                                                                                              writeAccessLevel = SettingAccess.Privileged,
                                                                                                                              access = SettingPlacement.System | SettingPlacement.Server,
                                                                                                                              modify = SettingPlacement.System | SettingPlacement.Server
                                                                                                                          }
                                                                                       },
                                                                                       {"Server/Storage/Azure/Tier", new SettingDefaultsType<Galdezo.AzureStorage.BlobService.AccessTier>("Server/Storage/Azure/Tier")
                                                                                                              {
                                                                                                                  defaultValue = Galdezo.AzureStorage.BlobService.AccessTier.Hot,
                                                                                                                  accessLevel = SettingAccess.Privileged,
                                                                                                                  writeAccessLevel = SettingAccess.Privileged,
                                                                                                                  access = SettingPlacement.System | SettingPlacement.Server,
                                                                                                                  modify = SettingPlacement.System | SettingPlacement.Server
                                                                                                              }
                                                                                       },
                                                                                       {"Server/Storage/Azure/UploadUrl", new SettingDefaultsType<string>("Server/Storage/Azure/UploadUrl")
                                                                                                                          {
                                                                                                                              defaultValue = AzureContainerLimitPolicy.DefaultUploadUrl,
                                                                                                                              accessLevel = SettingAccess.Privileged,
                                                                                                                              writeAccessLevel = SettingAccess.Privileged,
                                                                                                                              access = SettingPlacement.System | SettingPlacement.Server,
                                                                                                                              modify = SettingPlacement.System | SettingPlacement.Server
                                                                                                                          }
                                                                                       },
                                                                                       {"Server/Storage/Azure/DownloadUrl", new SettingDefaultsType<string>("Server/Storage/Azure/DownloadUrl")
                                                                                                                            {
                                                                                                                                defaultValue = AzureContainerLimitPolicy.DefaultDownloadUrl,
                                                                                                                                accessLevel = SettingAccess.Privileged,
                                                                                                                                writeAccessLevel = SettingAccess.Privileged,
                                                                                                                                access = SettingPlacement.System | SettingPlacement.Server,
                                                                                                                                modify = SettingPlacement.System | SettingPlacement.Server
                                                                                                                            }
                                                                                       },
                                                                                       {"Server/Storage/Azure/TenantUrl", new SettingDefaultsType<string>("Server/Storage/Azure/TenantUrl")
                                                                                                                          {
                                                                                                                              defaultValue = "",
                                                                                                                              accessLevel = SettingAccess.Privileged,
                                                                                                                              writeAccessLevel = SettingAccess.Privileged,
                                                                                                                              access = SettingPlacement.System | SettingPlacement.Server,
                                                                                                                              modify = SettingPlacement.System | SettingPlacement.Server
                                                                                                                          }
                                                                                       },
                                                                                       {"Server/Storage/Azure/AccountName", new SettingDefaultsType<string>("Server/Storage/Azure/AccountName")
                                                                                                                            {
                                                                                                                                defaultValue = "",
                                                                                                                                accessLevel = SettingAccess.Privileged,
                                                                                                                                writeAccessLevel = SettingAccess.Privileged,
                                                                                                                                access = SettingPlacement.System | SettingPlacement.Server,
                                                                                                                                modify = SettingPlacement.System | SettingPlacement.Server
                                                                                                                            }
                                                                                       },
                                                                                       {"Server/Storage/Azure/AccountKey", new SettingDefaultsType<string>("Server/Storage/Azure/AccountKey")
                                                                                                                           {
                                                                                                                               defaultValue = "",
                                                                                                                               accessLevel = SettingAccess.Privileged,
                                                                                                                               writeAccessLevel = SettingAccess.Privileged,
                                                                                                                               access = SettingPlacement.System | SettingPlacement.Server,
                                                                                                                               modify = SettingPlacement.System | SettingPlacement.Server
                                                                                                                           }
                                                                                       },
                                                                                       {"Server/Storage/Azure/ConnectionString", new SettingDefaultsType<string>("Server/Storage/Azure/ConnectionString")
                                                                                                                                 {
                                                                                                                                     defaultValue = null,
                                                                                                                                     accessLevel = SettingAccess.Privileged,
                                                                                                                                     writeAccessLevel = SettingAccess.Privileged,
                                                                                                                                     access = SettingPlacement.System | SettingPlacement.Server,
                                                                                                                                     modify = SettingPlacement.System | SettingPlacement.Server
                                                                                                                                 }
                                                                                       },
                                                                                       {"Server/Storage/Azure/KeyVault.AKP", new SettingDefaultsType<string>("Server/Storage/Azure/KeyVault.AKP")
                                                                                                                             {
                                                                                                                                 defaultValue = "",
                                                                                                                                 accessLevel = SettingAccess.Privileged,
                                                                                                                                 writeAccessLevel = SettingAccess.Privileged,
                                                                                                                                 access = SettingPlacement.System | SettingPlacement.Server,
                                                                                                                                 modify = SettingPlacement.System | SettingPlacement.Server
                                                                                                                             }
                                                                                       },
                                                                                       {"Agent/Offloading", new SettingDefaultsType<bool>("Agent/Offloading")
                                                                                                            {
                                                                                                                defaultValue = false,
                                                                                                                accessLevel = SettingAccess.Everyone,
                                                                                                                writeAccessLevel = SettingAccess.Privileged,
                                                                                                                access = SettingPlacement.System | SettingPlacement.Workspace | SettingPlacement.Zone,
                                                                                                                modify = SettingPlacement.None
                                                                                                            }
                                                                                       }
                                                                                   };

        /// <summary>
        /// Per-instance cache that turns DAL.Setting records into business Setting entities; both
        /// Get and List pass every record, stored or default, through cache.Get before
        /// authorization. Because Instance may create a fresh Settings object when a workspace or
        /// device parent chain changes, the fresh object starts with a new, empty cache and nothing
        /// cached by the replaced object is reused. It is constructed with 14400 and with the
        /// number of entries in defaults, so adding or removing a definition changes that second
        /// argument without any edit here.
        /// </summary>
        private readonly EntityCache<string, DAL.Setting, Setting> cache;

        /// <summary>
        /// Builds a settings view for one entity level. parents must hold at least one guid:
        /// Parent, Get and List all read _parents[0], default records take it as their Parent, and
        /// Instance keys its singleton on parents[0], so an empty array only fails later, with
        /// IndexOutOfRangeException at the first of those reads. access should be one placement
        /// flag when Parent matters, since only single values map to an entity type. Apart from
        /// creating the cache, the constructor only stores its two arguments and derives _type; it
        /// queries nothing itself.
        /// </summary>
        public Settings(Guid[] parents, SettingPlacement access)

        {
            // Created first in the constructor; defaults is a static field and is fully
            // initialized before any instance constructor runs, so defaults.Count already counts
            // every definition at this point. Each Settings object gets its own cache instance, so
            // two objects created for different parent chains, or for the same chain at different
            // times through Instance, do not share cached entities with each other.
            cache = new EntityCache<string, DAL.Setting, Setting>(14400, defaults.Count);

            // The caller's array is kept by reference, not copied. Instance later compares it
            // element by element against the parents of each new request for workspace and device
            // placements, DAL.Settings.Get and DAL.Settings.List receive the whole array, and
            // default records take _parents[0] as their Parent. Changing the caller's array after
            // construction would therefore silently change which records this instance reads and
            // what Instance compares against, so callers should hand over an array they no longer
            // modify.
            _parents = parents;

            // The this. prefix is required because the parameter has the same name; without it the
            // statement would assign the parameter to itself and the readonly field would keep its
            // default value for the life of the object. The stored value is what Get and List mask
            // against every definition's access and modify flags, so one Settings object answers
            // for exactly the placement value it was built with, including any combined flags.
            this.access = access;

            // Set before the switch so that a placement the switch does not match still leaves a
            // defined value. Example: access = Zone | Context equals neither Zone nor Context as a
            // whole value, so no case runs, _type stays Unknown, and Parent will ask
            // Entities.GetEntity for an entity of type Unknown with id _parents[0].
            _type = EntityType.Unknown;

            // Maps the placement to the entity type by exact equality of the enum value, not by
            // bit tests, which is why combined placements fall through every case. At most one
            // assignment runs per construction, and each case ends in break because C# does not
            // allow control to fall from one non-empty case section into the next.
            switch (access)
            {
                // A System-level instance looks its owner up as the System entity; Parent resolves
                // _parents[0] as that entity's id, and definitions such as Agent/Refresh, whose
                // access is System only, are visible only to an instance like this.
                case SettingPlacement.System:
                    _type = EntityType.System;
                    break;
                // Definitions such as Server/Networking/Caching and
                // Server/Networking/CleanUp/Frequency list only Server in their access flags, so
                // with separate flag bits an instance created for Server can see them while
                // instances for System, Zone or Context cannot; the owner is then looked up as a
                // Server entity.
                case SettingPlacement.Server:
                    _type = EntityType.Server;
                    break;
                // A Zone-level instance; Kiosk/Filter/Name and Server/Reporting/Token list only
                // Zone in access and modify, so only an instance like this can read or change
                // them, and then only with a system token because their accessLevel is System.
                case SettingPlacement.Zone:
                    _type = EntityType.Zone;
                    break;
                // A Context-level instance; with separate flag bits it sees
                // Server/Networking/CIDR, whose access includes Context, and may also change it,
                // since its modify flags include Context as well.
                case SettingPlacement.Context:
                    _type = EntityType.Context;

                    break;
                // A Device-level instance; Server/Networking/CIDR includes Device in its access
                // flags but not in its modify flags, so a device-level instance can read that
                // value while Get and List mark it ReadOnly. Device is also one of the two
                // placements for which Instance compares parent chains and rebuilds the object
                // when they differ.
                case SettingPlacement.Device:
                    _type = EntityType.Device;
                    break;
                // A Workspace-level instance; many Content and Kiosk definitions include Workspace
                // in access, yet some, such as Content/EulaText and Content/Action, leave it out
                // of modify, so a workspace instance sees them with ReadOnly set. Workspace is the
                // other placement for which Instance rebuilds on a changed parent chain.
                case SettingPlacement.Workspace:
                    _type = EntityType.Workspace;
                    break;
            }
        }

        /// <summary>
        /// Declares the authorization type as Parent, which goes with the Parent override below:
        /// the owning entity for this set is the one resolved from _type and _parents[0]. If _type
        /// is Unknown because a combined placement was passed to the constructor, the owner is
        /// still looked up, with EntityType.Unknown as the requested type.
        /// </summary>
        protected internal override AuthorizationType Authorization => AuthorizationType.Parent;

        /// <summary>
        /// Narrows the inherited check: the Delete action is refused for every context, with no
        /// token or placement considered, while any other action string is passed to the base
        /// implementation unchanged. Stored settings therefore cannot pass an authorization check
        /// for deletion through this set; SetValue, which assigns a new Value and calls Commit, is
        /// the write path this class offers.
        /// </summary>
        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // String comparison with == tests content, so any action string equal to
            // AuthorizationMethod.Delete is refused here; placing the test before the base call
            // means no rule in the base class is consulted for deletes.
            if (action == AuthorizationMethod.Delete)
                return false;

            // Every non-delete action is decided by the base class, which this override leaves
            // untouched apart from the Delete short-circuit above.
            return base.IsAuthorized(environment, action);
        }

        /// <summary>
        ///     Create a new instance of settings
        /// </summary>
        /// <param name="parents"></param>
        /// <param name="access"></param>
        /// <returns></returns>
        internal static Settings Instance(Guid[] parents, SettingPlacement access)
        {
            // we have to know where our parent stands or the cache will not work
            if ((access & (SettingPlacement.Workspace | SettingPlacement.Device)) > 0)
                return Singleton<Guid, Settings>.Instance(parents[0],
                                                          guid => new Settings(parents, access),
                                                          (guid, settings) =>
                                                          {
                                                              // if parents dont match, then refresh our cache
                                                              if (settings._parents.Length != parents.Length)
                                                                  return new Settings(parents, access);
                                                              // Refreshes when any guid differs at the same
                                                              // position, so order matters: a cached chain [A, B]
                                                              // and a request for [A, C] or [B, A] both produce a
                                                              // new Settings object with an empty cache, while an
                                                              // identical chain reaches the return below. The
                                                              // length comparison above runs first, which keeps
                                                              // this loop from indexing past the end of the
                                                              // shorter array. Only guids are compared here; the
                                                              // placement of the existing object is not part of
                                                              // the test.
                                                              for (var i = 0; i < parents.Length; i++)
                                                                  if (!parents[i].Equals(settings._parents[i]))
                                                                      return new Settings(parents, access);
                                                              // Same length and the same guids in the same order:
                                                              // the existing object, its _type, its placement and
                                                              // its cached entities are kept and handed back.
                                                              return settings;
                                                          });
            // For placements without a Workspace or Device bit, only the creating factory is
            // supplied, so no parent-chain comparison takes place for them; the factory builds an
            // object for parents[0] when the singleton asks for one. The bit test above uses > 0
            // on the masked value, so any placement carrying a Workspace or Device bit, alone or
            // combined with other flags, takes the comparing branch instead of this one.
            return Singleton<Guid, Settings>.Instance(parents[0],
                                                      guid => new Settings(parents, access));
        }

        /// <summary>
        /// Resolves the owning entity on every access, since the property is expression-bodied and
        /// nothing is stored: type _type, id _parents[0], default cache behavior and read-only
        /// cache access. The lookup uses EnvironmentContext.Current?.Elevated rather than the
        /// caller's context; when there is no current environment the null-conditional operator
        /// passes null as the context argument.
        /// </summary>
        protected override IEntity Parent => Entities.GetEntity(EnvironmentContext.Current?.Elevated, _type, _parents[0], CacheBehavior.Default, CacheAccess.Read);

        /// <summary>
        ///     Gets the hard coded defaults for the specified setting
        /// </summary>
        /// <param name="id">The ID of the setting to find</param>
        /// <returns>Returns the settings default configuration</returns>
        internal static SettingDefaultsType GetDefinition(string id)
        {
            // Static lookup straight into defaults with no token or placement filtering, unlike
            // Get and List, so it also returns definitions marked accessLevel System and those
            // whose access flags exclude a given placement.
            SettingDefaultsType result;

            // For an unknown id TryGetValue leaves result at null, since SettingDefaultsType is a
            // class; its bool result is not needed because the out value already carries the
            // answer. Keys use the default string comparer, so the match is ordinal and
            // case-sensitive: "priority" does not find "Priority", and a null id makes the
            // dictionary throw ArgumentNullException.
            Settings.defaults.TryGetValue(id, out result);

            // Callers must test for null before reading name, defaultValue or the flag fields of
            // the returned definition.
            return result;
        }

        /// <summary>
        /// Convenience write for callers that do not carry a context.
        /// </summary>
        public void SetValue(string id, object value)
        {
            // Uses the current environment when one exists and otherwise
            // EnvironmentContext.System, so code running outside any request writes, and is
            // authorized in Get, under the system context.
            SetValue(EnvironmentContext.Current ?? EnvironmentContext.System, id, value);
        }

        /// <summary>
        /// Write path: the setting is fetched through Get, its Value replaced and Commit called
        /// with the same context. Get applies the same filters as for reads, so an id unknown to
        /// defaults, hidden from this placement or system-only for a non-system token does not
        /// yield a setting, and a caller lacking the required Manage or Enumerate authorization
        /// gets RestAccessDeniedException before anything is assigned.
        /// </summary>
        public void SetValue(EnvironmentContext context, string id, object value)
        {
            // Passes CacheBehavior.Bypass and CacheAccess.ReadWrite down to DAL.Settings.Get;
            // within this class it is the only call that requests ReadWrite. When nothing is
            // stored, Get supplies a new default container with ObjectVersion 0, Force false and
            // Inherited true, built from the definition's defaultValue and tied to _parents[0],
            // and that container is what receives the new value.
            var setting = Get(context, id, CacheBehavior.Bypass, CacheAccess.ReadWrite);
            // No conversion happens in this method; the object is handed to the Setting entity
            // exactly as the caller passed it.
            setting.Value = value;
            // Commit receives the same context that passed authorization in Get, so the write runs
            // under the caller's context rather than the elevated one that Parent uses for the
            // owner lookup.
            setting.Commit(context);
        }

        /// <summary>
        /// Convenience typed read for callers that do not carry a context; behavior defaults to
        /// CacheBehavior.Default.
        /// </summary>
        public T GetValue<T>(string id, CacheBehavior behavior = CacheBehavior.Default)
        {
            // Falls back to EnvironmentContext.System when no current environment exists, matching
            // the SetValue fallback.
            return GetValue<T>(EnvironmentContext.Current ?? EnvironmentContext.System, id, behavior);
        }

        /// <summary>
        /// Typed read through Get with CacheAccess.Read. The final step is a plain C# cast, not a
        /// conversion: T must be the runtime type of Setting.Value or one it can be cast to by
        /// reference or unboxing, otherwise InvalidCastException is thrown. For example, if Value
        /// holds a boxed int, GetValue&lt;long&gt; throws, because unboxing needs the exact value
        /// type, while GetValue&lt;int&gt; and GetValue&lt;object&gt; succeed.
        /// </summary>
        public T GetValue<T>(EnvironmentContext context, string id, CacheBehavior behavior = CacheBehavior.Default)
        {
            // get our setting
            var setting = Get(context, id, behavior, CacheAccess.Read);

            // return our value
            return (T) setting.Value;
        }

        /// <summary>
        ///     Get the specified setting
        /// </summary>
        /// <param name="context"></param>
        /// <param name="id"></param>
        /// <param name="behavior"></param>
        /// <param name="access"></param>
        /// <returns></returns>
        public override Setting Get(EnvironmentContext context, string id, CacheBehavior behavior, CacheAccess access)
        {
            // our place holder
            DAL.Setting setting;

            // validate our setting id
            if (string.IsNullOrWhiteSpace(id))
                throw new RestResourceNotFoundException(id);

            // get our default values
            SettingDefaultsType defaults;

            // Returns null, rather than throwing as for a blank id, in three cases: the id is not
            // in defaults; the definition's accessLevel is System and the caller's token is not an
            // AccessTokenSystem; or the definition's access flags lack a bit of this.access. Since
            // && binds tighter than ||, the token test applies only to System-level entries.
            // Example, with separate flag bits: a Context instance asking for
            // Server/Networking/Caching masks Server with Context, gets nothing back and returns
            // null. The local named defaults shadows the static field, hence Settings.defaults.
            if (!Settings.defaults.TryGetValue(id, out defaults) || (defaults.accessLevel == SettingAccess.System && !(context.Token is AccessTokenSystem) || (defaults.access & this.access) != this.access))
                return null;

            // get the value from store, if it does not exist then return the defaults
            if ((setting = Galdezo.Server.DAL.Settings.Get(_parents, id, behavior, access)) == null)
                setting = (new Galdezo.Server.DAL.Setting(defaults.name) { Value = defaults.defaultValue?.ToString(), Force = false, ObjectVersion = 0, Parent = _parents[0], Inherited = true }).InstanceSelf<Galdezo.Server.DAL.Setting>(access);

            // set the modify flag on the setting
            setting.ReadOnly = (defaults.modify & this.access) != this.access || defaults.writeAccessLevel == SettingAccess.None;

            // return our value
            Setting result = cache.Get(setting);
            // When the store had no record, the setting given to cache.Get above is the default
            // container whose Value is defaultValue?.ToString(), so a null default gives a null
            // Value and any other default its string form. ReadOnly was set when the modify flags
            // lack this placement or writeAccessLevel is None, as for Content/EulaText seen from a
            // Workspace instance. Authorization asks for Manage on Privileged definitions and
            // Enumerate on all others, and unlike the null returns above, failure throws
            // RestAccessDeniedException.
            if (!result.Authorized(context, defaults.accessLevel == SettingAccess.Privileged ? AuthorizationMethod.Manage : AuthorizationMethod.Enumerate))
                throw new RestAccessDeniedException();
            // The returned entity is the one produced by this instance's cache from the DAL
            // record, whether that record came from the store or is a default container with
            // Inherited true and ObjectVersion 0.
            return result;
        }

        /// <summary>
        ///     Enumerates the specified setting entities. This will include all settings that a device could possibly have.
        /// </summary>
        /// <param name="context"> The environment context to perform this operation on behalf of. </param>
        /// <param name="behavior"> The optional cache behavior. </param>
        /// <param name="access"> The optional access of cached data. </param>
        /// <returns> Returns a forward only enumerable of the specified setting entities. </returns>
        public override IEnumerable<Setting> List(EnvironmentContext context, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // Delegates with names null, which the overload treats as no name filter: every stored
            // record for the parent chain is fetched, and every definition visible to this caller
            // and placement is considered for output.
            return List(context, null, behavior, access);
        }

/// <summary>
///     Enumerates the specified setting entities. This will include all settings that a device could possibly have.
/// </summary>
/// <param name="context"> The environment context to perform this operation on behalf of. </param>
/// <param name="names"> The optional list of setting names to include in this enumeration. </param>
/// <param name="behavior"> The optional cache behavior. </param>
/// <param name="access"> The optional access of cached data. </param>
/// <returns> Returns a forward only enumerable of the specified setting entities. </returns>
        public IEnumerable<Setting> List(EnvironmentContext context, IEnumerable<string> names, CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.Default)
        {
            // create our list of our results
            var set = names != null ? new HashSet<string>(names) : null;
            // The whole body is a C# iterator, so nothing, including building the name set and the
            // data-layer queries, runs until the caller starts enumerating, and each new
            // enumeration repeats the queries. Stored records are indexed by ID, a later duplicate
            // overwriting an earlier one; 64 is only the starting capacity. Output order follows
            // defaults.Values, and stored ids absent from defaults are never yielded. With names
            // null, set?.Contains(...) == false is null == false, which is false, so nothing is
            // skipped; an empty names collection yields nothing.
            var results = new Dictionary<string, DAL.Setting>(64);

            // first list all known known settings
            if (set != null)
                foreach (var loop in Galdezo.Server.DAL.Settings.List(_parents, set, behavior, access))
                    results[loop.ID] = loop;
            else
                foreach (var loop in Galdezo.Server.DAL.Settings.List(_parents, behavior, access))
                    results[loop.ID] = loop;

            // now loop through our default values
            foreach (var loop in defaults.Values)
            {
                // skip over any settings that are intended as system only
                if (loop.accessLevel == SettingAccess.System && !(context.Token is AccessTokenSystem))
                    continue;

                // determine if this setting is permitted to be accessed based on the access variable
                if ((loop.access & this.access) != this.access)
                    continue;

                // skip any missing records
                if (set?.Contains(loop.name) == false)
                    continue;

                // if the setting is missing from our store then we need to create a container for the default value
                DAL.Setting setting;

                // Reuses the stored record when one exists; otherwise builds the same default
                // container Get builds, with Value from defaultValue?.ToString(), Force false,
                // ObjectVersion 0, Parent _parents[0] and Inherited true. The token and mask tests
                // above mirror Get, but a failed authorization below only skips the entry, whereas
                // Get throws RestAccessDeniedException, so a caller without rights simply sees
                // fewer entries. Example: for a Zone instance and a non-system token,
                // Kiosk/Filter/Name, whose accessLevel is System, is skipped before this lookup
                // runs.
                if (!results.TryGetValue(loop.name, out setting))
                    setting = (new DAL.Setting(loop.name) { Value = loop.defaultValue?.ToString(), Force = false, ObjectVersion = 0, Parent = _parents[0], Inherited = true }).InstanceSelf<DAL.Setting>(access);

                // set the modify flag on the setting
                setting.ReadOnly = (loop.modify & this.access) != this.access || loop.writeAccessLevel == SettingAccess.None;

                // return our value
                Setting result = cache.Get(setting);

                // check if the callers context has access to this record
                if (!result.Authorized(context, loop.accessLevel == SettingAccess.Privileged ? AuthorizationMethod.Manage : AuthorizationMethod.Enumerate))
                    continue;

                // return the setting
                yield return result;
            }
        }
    }
}
