/*
 * Message subclass whose parameterless constructor creates a new Review-typed row.
 */
using System;

namespace Galdezo.Server.BLL
{
    public class MessageReview : Message
    {
        internal MessageReview() : base(new DAL.Message() { Type = (byte)MessageType.Review }) { }

        internal MessageReview(DAL.Message c) : base(c) { }
    }
}
