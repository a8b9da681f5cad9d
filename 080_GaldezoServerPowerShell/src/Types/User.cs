/*
 * Extends Identity with a user's directory details such as job title, department, address and
 * phone numbers. The same API object goes to the Identity base constructor and is also kept here
 * in _user, typed as an API User, so these properties can reach the user-specific fields.
 */
using Galdezo.API.Server.V3;

namespace Galdezo.Server.PowerShell.Types
{
    public class User : Identity
    {
        private readonly API.Server.V3.User _user;

        public string JobTitle => _user.JobTitle;

        public string Description => _user.Description;

        public string Department => _user.Department;

        public string Company => _user.Company;

        public string Street => _user.Street;

        public string PostalCode => _user.PostalCode;

        public string City => _user.City;

        public string Country => _user.Country;

        public string Mail => _user.Mail;

        public string Telephone => _user.Telephone;

        public string Mobile => _user.Mobile;

        public string Fax => _user.Fax;

        internal User(API.Server.V3.User data) : base(data)
        {
            _user = data;
        }
    }
}
