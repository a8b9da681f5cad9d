/*
 * Exposes two report calls, grid and chart, and the JSON contracts they exchange. Each call passes
 * a typed request to ZoneInfo.SendRequest under a fixed function name and casts the returned
 * ResponseBase to the matching response type. Grid replies are a list of per-package rows; chart
 * replies pair one x-axis list with one point series per requested type.
 */
using System;
using System.Collections.Generic;
using Galdezo.API.Common;
using Galdezo.Json;

namespace Galdezo.API.Server
{
    public static class Report
    {
        /// <summary>
        /// Sent as function "ReportGrid"; a reply carrying a fault comes out of SendRequest as a
        /// thrown FaultException, never as a returned response.
        /// </summary>
        public static GridResponse Grid(ApiContext context, GridRequest request)
        {
            return (GridResponse)ZoneInfo.SendRequest(context, "ReportGrid", request, typeof(GridResponse));
        }

        /// <summary>
        /// Same path as Grid under the function name "ReportChart".
        /// </summary>
        public static ChartResponse Chart(ApiContext context, ChartRequest request)
        {
            return (ChartResponse)ZoneInfo.SendRequest(context, "ReportChart", request, typeof(ChartResponse));
        }

        #region Contracts
        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GridRequest : RequestBase
        {
            /// <summary>
            /// Nullable fields let a caller leave a filter unset instead of sending a default value
            /// such as 0.
            /// </summary>
            [JsonProperty]
            public string type;

            [JsonProperty]
            public int? count;

            [JsonProperty]
            public uint? from;

            [JsonProperty]
            public uint? to;
        }


        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GridResponsePackage
        {
            [JsonProperty]
            public Guid packageId;

            [JsonProperty]
            public Guid? icon;

            [JsonProperty]
            public string name;

            [JsonProperty]
            public int count;

            [JsonProperty]
            public int unique;

            [JsonProperty]
            public int rating;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class GridResponse : ResponseBase
        {
            [JsonProperty]
            public List<GridResponsePackage> entries;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ChartRequest : RequestBase
        {
            [JsonProperty]
            public string[] types;

            [JsonProperty]
            public Guid? entityId;

            [JsonProperty]
            public uint? from;

            [JsonProperty]
            public uint? to;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ChartResponseData
        {
            [JsonProperty]
            public string type;

            /// <summary>
            /// Points are typed as object, so each element keeps whatever JSON shape the server
            /// sends and callers must cast it themselves.
            /// </summary>
            [JsonProperty]
            public object[] points;
        }

        [JsonObject(MemberSerialization = MemberSerialization.OptIn)]
        public class ChartResponse : ResponseBase
        {
            /// <summary>
            /// Both lists start empty, so a ChartResponse built here never holds null xaxis or
            /// data.
            /// </summary>
            [JsonProperty]
            public List<object> xaxis = new List<object>();

            [JsonProperty]
            public List<ChartResponseData> data = new List<ChartResponseData>();
        }
        #endregion
    }
}
