/*
 * A Message subtype whose public constructor creates new message data typed as Question, while the
 * internal constructor wraps existing data; Content is redeclared only to mark it required,
 * non-null, searchable and Markdown for REST.
 */
using Galdezo.DAL;
using Galdezo.Rest;
using System;
using CacheBehavior = Galdezo.Cache.CacheBehavior;
using MessageData = Galdezo.Server.DAL.Message;

namespace Galdezo.Server.BLL
{
    public class MessageQuestion : Message
    {
        [RestProperty(Required = true, Nullable = false, Searchable = true, Markdown = true)]
        public override string Content { get => base.Content; set => base.Content = value; }

        public MessageQuestion() : base(new MessageData() { Type = (byte)MessageType.Question })
        {
        }
        internal MessageQuestion(MessageData data) : base(data)
        {
        }
    }
}
