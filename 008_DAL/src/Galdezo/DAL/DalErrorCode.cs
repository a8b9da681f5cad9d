namespace Galdezo.DAL
{
    /// <summary>
    /// Conventies voor error codes. ErrorCode's eindigend op "_Unexpected" betekenen dat een mismatch is opgetreden in structuur tussen data acces laag en data base.
    /// </summary>
    public static class DalErrorCode
    {
        /// <summary> Voorwendsel voor onverwachte fouten </summary>
        public const string Unexpected = "Dal_Unexpected";

        /// <summary> Voorwendsel voor dubbele objecten fouten </summary>
        public const string Duplicate = "Dal_Duplicate";

        /// <summary> Voorwendsel voor object niet bestaande fouten</summary>
        public const string NotFound = "Dal_NotFound";

        /// <summary> Voorwendsel voor nog gerelateerde objecten indien men object wil verwijderen </summary>
        public const string Referenced = "Dal_Referenced";
    }
}
