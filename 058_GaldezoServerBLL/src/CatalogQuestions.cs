/*
 * Exposes the questions of a catalog item as a read-only REST collection, wrapping each stored
 * package question in a CatalogQuestion tied to the item. Get and List return results only when
 * the item is a CatalogItemPackage. They read the package's questions with the elevated context,
 * drop questions whose answer is blank, and then check the caller's read access on each wrapper.
 * Add attaches a new, parentless question to the item and commits it. IsAuthorized refuses
 * creation for any item that is not a package.
 */
using Galdezo.Cache;
using Galdezo.Common;
using Galdezo.DAL;
using Galdezo.Rest;
using System;
using System.Collections.Generic;

namespace Galdezo.Server.BLL
{
    /// <summary>
    /// Collection of CatalogQuestion wrappers keyed by the question Guid, built on demand from the
    /// package data rather than stored separately.
    /// </summary>
    public class CatalogQuestions : EntitySet<Guid, CatalogQuestion>, IRestReadOnlyEntityCollection
    {
        #region --- Context ---------------------------------------------------

        private readonly CatalogItem mItem;
        private readonly Package mPackage;

        #endregion

        #region --- Internal properties ---------------------------------------

        internal Package Package { get { return mPackage; } }

        #endregion

        #region --- IEntity ---------------------------------------------------

        protected override IEntity Parent { get { return mItem; } }
        protected internal override AuthorizationType Authorization { get { return AuthorizationType.Self; } }

        #endregion

        #region --- Construction ----------------------------------------------

        internal CatalogQuestions(CatalogItem item)
        {
            mItem = item;
        }

        #endregion

        #region --- Access control --------------------------------------------

        protected internal override bool IsAuthorized(EnvironmentContext environment, string action)
        {
            // Create is refused for non-package items because only a package holds question data;
            // Add throws for the same case, so the two must stay in step. Other actions fall
            // through to the base rules.
            if (action.Equals(AccessType.Create) && !(mItem is CatalogItemPackage))
                return false;
            return base.IsAuthorized(environment, action);
        }

        #endregion

        #region --- Actions ---------------------------------------------------

        #region Add

        public override void Add(EnvironmentContext context, CatalogQuestion entity)
        {
            if (mItem is CatalogItemPackage package)
            {
                // Precondition: the incoming question must be unattached, because the collection
                // itself assigns the item as its definition before committing.
                if (entity.Parent != null)
                    throw new ArgumentException("Question may not have a parent", nameof(entity));

                // Set parent
                entity.Definition = mItem;

                // Save
                entity.Commit(context);
            }
            else
                throw new RestAccessDeniedException();
        }


        #endregion

        #region Get

        /// <summary>
        /// The underlying question is fetched with the elevated context so the lookup ignores the
        /// caller's rights, which are checked afterwards on the wrapper. A missing or unanswered
        /// question yields null. An existing but unreadable one throws instead of returning null.
        /// </summary>
        public override CatalogQuestion Get(EnvironmentContext context, Guid id,
            CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
        {
            if (mItem is CatalogItemPackage item)
            {
                // Get the questions
                var question = item.Data.Questions.Get(context.Elevated, id, behavior, access);
                if (question == null)
                    return null;

                // Create wrapper
                var catalogQuestion = new CatalogQuestion(mItem, question);
                // A question with a null, empty or whitespace-only answer is treated as not found,
                // so an unanswered question cannot be retrieved through the catalog.
                if (string.IsNullOrWhiteSpace(catalogQuestion.Answer))
                    return null;
                    
                // Check authorization
                if (!catalogQuestion.Authorized(context, AccessType.Read))
                    throw new RestAccessDeniedException();

                // Return
                return catalogQuestion;
            }

            // Not found
            return null;
        }

        #endregion

        #region List

        public override IEnumerable<CatalogQuestion> List(EnvironmentContext context,
            CacheBehavior behavior = CacheBehavior.Default, CacheAccess access = CacheAccess.ReadWrite)
        {
            // Scan cache behavior for possible incompatibilities
            CacheScope.Process(ref behavior);

            // Check parent
            if (mItem is CatalogItemPackage item)
            {
                // After CacheScope.Process adjusts the behavior, Valid is upgraded to Fresh for
                // the list read, and any other value is passed on unchanged; for example, Default
                // stays Default and Valid becomes Fresh.
                foreach (var question in item.Data.Questions.List(context.Elevated, behavior == CacheBehavior.Valid ? CacheBehavior.Fresh : behavior, access))
                {
                    // Create wrapper
                    CatalogQuestion catalogQuestion = new CatalogQuestion(mItem, question);
                    // Unanswered questions are skipped. Questions the caller cannot read are also
                    // skipped rather than raising an error, so the list shows only readable,
                    // answered questions.
                    if (string.IsNullOrWhiteSpace(catalogQuestion.Answer))
                        continue;
                    
                    // Check authorization
                    if (!catalogQuestion.Authorized(context, AccessType.Read))
                        continue;

                    // Return
                    yield return catalogQuestion;
                }
            }
        }

        #endregion

        #endregion
    }
}
