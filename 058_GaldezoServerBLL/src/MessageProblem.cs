/*
 * Wraps DAL message data as a problem message. The parameterless constructor creates new data with
 * Type set to Problem, and the other constructor wraps existing data as it is.
 */
using System;
using System.IO.Compression;
using System.Reflection;
using Galdezo.Common;
using Galdezo.Json;
using Galdezo.Rest;
using Galdezo.Server.DAL;

#pragma warning disable 1591 // warning CS1591: Missing XML comment for publicly visible type or member

namespace Galdezo.Server.BLL
{
    public class MessageProblem:Message
    {
        internal MessageProblem() : base(new DAL.Message { Type = (byte) MessageType.Problem })
        { }

        internal MessageProblem(DAL.Message data) : base(data)
        { }
    }
}
