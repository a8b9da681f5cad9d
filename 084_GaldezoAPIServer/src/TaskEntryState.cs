namespace Galdezo.API.Server
{
    #region #enum:TaskEntryState
    /// <summary>
    /// #enum:TaskEntryState
    /// #type:enum
    /// #layout:standard
    /// #description:State of task entry
    /// #parent:Galdezo.API.Server.Model
    /// </summary>
    public enum TaskEntryState
    {
        /// <summary>Queued</summary>
        /// <value>0</value>
        Queued,
        /// <summary>InProgress</summary>
        /// <value>1</value>
        InProgress,
        /// <summary>Success</summary>
        /// <value>2</value>
        Success,
        /// <summary>Failed</summary>
        /// <value>3</value>
        Failed,
        /// <summary>Cancelled</summary>
        /// <value>4</value>
        Cancelled,
        /// <summary>Suspended</summary>
        /// <value>5</value>
        Suspended
    }
    #endregion
}
