/*
 * Presents a question and answer on a catalog item as a REST entity backed by a question message.
 * Question maps to the message subject and Answer to its content. Creator and modifier references
 * are copied from the message at construction and refreshed after each commit. Definition links
 * the question to its catalog item by GUID. Commit and delete check the matching question
 * permission before writing under the elevated context.
 */
using System;
using Galdezo.DAL;
using Galdezo.Rest;
using Galdezo.Common;

namespace Galdezo.Server.BLL
{
    public class CatalogQuestion : Entity<Guid>, IEntity
    {
        protected readonly MessageQuestion message;

        protected internal override AuthorizationType Authorization
        {
            get { return AuthorizationType.Self; }
        }

        [RestProperty]
        public override Guid ID
        {
            get { return message.ID; }
        }

        [RestProperty(Searchable = true, Required = true, Nullable = false)]
        public string Question
        {
            get { return message.Subject; }
            set { message.Subject = value; }
        }

        [RestProperty(Searchable = true, Markdown = true)]
        public string Answer
        {
            get { return message.Content; }
            set { message.Content = value; }
        }

        [RestProperty]
        public DateTime CreatedAt
        {
            get { return message.CreatedAt; }
        }

        /// <summary>
        /// Held separately from the message and refreshed only at construction and after a commit.
        /// </summary>
        private IdentityRef createdBy;

        [RestProperty]
        public IdentityRef CreatedBy
        {
            get { return createdBy; }
            private set { createdBy = value; }
        }

        [RestProperty]
        public DateTime? ModifiedAt
        {
            get { return message.ModifiedAt; }
        }

        private IdentityRef modifiedBy;

        [RestProperty]
        public IdentityRef ModifiedBy
        {
            get { return modifiedBy; }
            private set { modifiedBy = value; }
        }

        private CatalogItem parent;

        public override IEntity Parent
        {
            get { return parent; }
        }

        internal CatalogItem Definition
        {
            get { return parent; }
            set
            {
                Guid id;

                // Leaves the parent and the message's ParentId unchanged when the item ID is not a
                // GUID.
                if (Guid.TryParse(value.ID, out id))
                {
                    parent = value;

                    message.ParentId = id;
                }
            }
        }

        public CatalogQuestion()
        {
            this.message = new MessageQuestion();
            this.parent = null;
        }

        internal CatalogQuestion(CatalogItem parent, MessageQuestion question)
        {
            this.parent = parent;
            this.message = question;
            this.CreatedBy = question.CreatedByRef;
            this.ModifiedBy = question.ModifiedByRef;
        }

        protected override void InternalCommit(EnvironmentContext context)
        {
            // The state is read before the commit, so the permission choice and the later refresh
            // of CreatedBy or ModifiedBy both use the state the message had on entry.
            var state = message.ObjectState;

            if (!Authorized(context, (state == DataObjectState.New) ? "question:create" : "question:modify"))
                throw new RestAccessDeniedException();

            message.Commit(context.Elevated);

            // After the write, a new question takes its creator reference from the message and an
            // existing one takes its modifier reference.
            if (state == DataObjectState.New)
                CreatedBy = message.CreatedByRef;
            else
                ModifiedBy = message.ModifiedByRef;
        }

        protected override void InternalDelete(EnvironmentContext context)
        {
            if (!Authorized(context, "question:delete"))
                throw new RestAccessDeniedException();

            message.Delete(context.Elevated);
        }
    }
}
