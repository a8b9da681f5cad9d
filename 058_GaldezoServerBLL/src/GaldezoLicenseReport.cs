/*
 * Two REST complex resources: one holds a purchased type, counts of purchased, excluded and
 * billable items, a refresh time and a list of per-identity counts; the other is one such
 * per-identity entry. Both have internal constructors and, for the report, internal setters, so
 * only this assembly builds and fills them.
 */
using System;
using System.Collections.Generic;
using Galdezo.Server.DAL;
using Database = Galdezo.Server.BLL.Database;
using Galdezo.DAL;
using Galdezo.Json.Rpc;
using Galdezo.Rest;

namespace Galdezo.Server.BLL
{
    [RestResource(Type = RestResourceType.Complex)]
    public class GaldezoLicenseReport
    {
        [RestProperty]
        public string PurchasedType { get; internal set; }

        [RestProperty]
        public int Purchased { get; internal set; }

        [RestProperty]
        public int Excluded { get; internal set; }

        [RestProperty]
        public int Billable { get; internal set; }

        [RestProperty]
        public DateTime RefreshedAt { get; internal set; }

        [RestProperty]
        public List<GaldezoLicenseReportPermission> Permissions { get; } = new List<GaldezoLicenseReportPermission>();

        internal GaldezoLicenseReport()
        {

        }
    }
    [RestResource(Type = RestResourceType.Complex)]
    public class GaldezoLicenseReportPermission
    {
        [RestProperty]
        public IdentityRef Identity { get; set; }

        [RestProperty]
        public int Count { get; set; }

        internal GaldezoLicenseReportPermission()
        {

        }
    }
}
