/*
 * Adds users to a user collection by appending each user's identity object to the Members list of
 * the collection's underlying API object. Each user is checked by ShouldProcess on its own, so
 * -WhatIf and -Confirm act on each user separately.
 */
using System.Management.Automation;

namespace Galdezo.Server.PowerShell.Commands
{
    [Cmdlet(VerbsCommon.Add, "GaldezoUserCollectionMember", SupportsShouldProcess = true)]
    public class AddUserCollectionMember : BaseCmdlet
    {
        private Types.UserCollection _collection;

        private Types.User[] _member;

        [Parameter(Position = 0, ValueFromPipeline = true, Mandatory = true), ValidateNotNull]
        public Types.UserCollection UserCollection
        {
            get => _collection;
            set => _collection = value;
        }

        [Parameter(Position = 1, ValueFromPipelineByPropertyName = true, Mandatory = true), ValidateNotNull]
        public Types.User[] User
        {
            get => _member;
            set => _member = value;
        }

        protected override void ProcessRecord(GaldezoContext context)
        {
            foreach (var item in User)
            {
                // The as cast yields null instead of throwing when GetIdentity returns something
                // other than an API User.
                if (ShouldProcess(item.Name))
                    UserCollection.GetData().Members.Add(item.GetIdentity() as API.Server.V3.User);
            }
        }
    }
}
