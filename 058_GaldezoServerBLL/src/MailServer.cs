/*
 * Wraps a mail server record from the data layer as a REST entity owned by a zone, and sends mail
 * over SMTP with its settings. The properties read and write the wrapped data object.
 * InternalCommit and InternalDelete check permissions and turn duplicate and referenced errors
 * from the data layer into REST exceptions. InternalCommit also encrypts the password before
 * saving it. Send creates one SmtpClient per instance on first use, decrypting the stored password
 * for its credentials, and reuses that client afterwards. Test passes the stored settings to a
 * task handler.
 */
namespace Galdezo.Server.BLL
{
    using global::System;
    using global::System.Net.Mail;
    using global::System.Text;
    using Rest;
    using DAL = Galdezo.Server.DAL;

    public class MailServer : Entity<Guid, DAL.MailServer>, IEntity, IEntityName
    {
        #region Properties
        [RestProperty(Required = true, Nullable = false, Searchable = true)]
        public string Name { get { return data.Name; } set { data.Name = value; } }

        [RestProperty]
        public bool Enabled { get { return data.Enabled; } set { data.Enabled = value; } }

        [RestProperty]
        public int Priority { get { return data.Priority; } set { data.Priority = value; } }

        [RestProperty(Searchable = true)]
        public string Server { get { return data.Server; } set { data.Server = value; } }

        [RestProperty]
        public ushort Port { get { return data.Port; } set { data.Port = value; } }

        [RestProperty]
        public bool Secure { get { return data.Secure; } set { data.Secure = value; } }

        [RestProperty]
        public string Username { get { return data.Username; } set { data.Username = value; } }

        /// <summary>
        /// Write-only, so the password is never read back through REST; it is kept as given until
        /// commit encrypts it.
        /// </summary>
        [RestProperty]
        public string Password { set { data.Password = value; } }

        [RestProperty(Searchable = true)]
        public string From { get { return data.From; } set { data.From = value; } }

        [RestProperty(Searchable = true)]
        public string Description { get { return data.Description; } set { data.Description = value; } }
        #endregion

        #region Parent
        public override IEntity Parent { get { return Entities.Get<Zone>(EnvironmentContext.Current?.Elevated, data.Parent); } }

        /// <summary>
        /// The raw zone Guid; the duplicate error in InternalCommit reports this property's name.
        /// </summary>
        internal Guid ParentId { get { return data.Parent; } set { data.Parent = value; } }
        #endregion

        #region Constructors
        public MailServer() : base(new DAL.MailServer()) { }

        internal MailServer(DAL.MailServer o) : base(o) { }
        #endregion

        #region Operations
        /// <summary>
        /// Deletes the mail server
        /// </summary>
        /// <param name="context"></param>
        protected override void InternalDelete(EnvironmentContext context)
        {
            // Permission is checked before anything is removed.
            if (Authorized(context, Properties.Resources.Delete) == false)
                throw new RestAccessDeniedException();

            try
            {
                DAL.MailServers.Remove(ID);
            }
            catch (Galdezo.DAL.DalException ex)
            {
                // A referenced error means other records still use this server and is reported
                // with its Name. Any other data-layer error is rethrown with throw, which keeps
                // its stack.
                if (ex is Galdezo.DAL.DalReferencedException)
                    throw new RestResourceReferencedException(Name);
                else
                    throw;
            }
        }

        protected internal override void InternalCommit(EnvironmentContext context, Galdezo.DAL.DataObjectState state)
        {
            // A new record needs Create permission; any other state needs Modify.
            if (Authorized(context, (state == Galdezo.DAL.DataObjectState.New ? Properties.Resources.Create : Properties.Resources.Modify)) == false)
                throw new RestAccessDeniedException();

            try
            {
                // The check keeps an already encrypted password from being encrypted again when a
                // record is re-committed without a new password. The zone Guid is the first
                // argument, and Send passes the same Guid to Decrypt.
                if (Encryption.IsEncrypted(data.Password) == false)
                    data.Password = Encryption.Encrypt(data.Parent, data.Password, null, true);

                if (state == Galdezo.DAL.DataObjectState.New)
                    DAL.MailServers.Add(data);
                else
                    DAL.MailServers.Modify(data);
            }
            catch (Galdezo.DAL.DalException ex)
            {
                // Duplicate records are reported against ParentId; other errors pass through
                // unchanged.
                if (ex is Galdezo.DAL.DalDuplicateException)
                    throw new RestDuplicateResourceException(nameof(ParentId));
                else
                    throw;
            }
        }

        /// <summary>
        /// The session is cast with as, so a session that is not an EnvironmentContext reaches the
        /// handler as null.
        /// </summary>
        [RestOperation(Type = RestOperationKind.Action)]
        public Task Test(RestRequestContext request, string to) => TaskHandlers.TestMailServer.Create(request.Session as EnvironmentContext, Parent as Zone, data.Server, data.Port, data.Secure, data.From, data.Username, data.Password, to);
        #endregion

        #region Helper
        /// <summary>
        /// Send a mail to one or multiple recipients using the configured SMTP server.
        /// </summary>
        /// <param name="to">Recipients by string, split by a semicolon</param>
        /// <param name="subject">Subject of the mail</param>
        /// <param name="body">Body of the mail</param>
        /// <param name="html">true to send the mail as HTML, false as plain text</param>
        internal void Send(string to, string subject, string body, bool html = false, string fromAddressOverride = null)
        {
            // Double-checked locking: the field is read once without the lock, and only when it is
            // null does the lock get taken and the field get checked again, so concurrent first
            // calls build just one client.
            var client = _persistentClient; 

            if (client == null)
            {
                lock (_lockPersistentClient)
                {
                    if (_persistentClient == null)
                    {
                        // Server, port, SSL and credentials are read only here, when the client is
                        // built. Credentials are set only when Username is non-empty, and the
                        // password is decrypted with the zone Guid.
                        _persistentClient = client = new SmtpClient()
                        {
                            Host = data.Server,
                            Port = data.Port,
                            EnableSsl = data.Secure,
                            Credentials = string.IsNullOrEmpty(data.Username) ? null : new global::System.Net.NetworkCredential(data.Username, Encryption.Decrypt(data.Parent, data.Password))
                        };
                    }
                    else
                    {
                        client = _persistentClient;
                    }
                }
            }

            // fromAddressOverride replaces the configured From whenever it is not null; subject
            // and body are encoded as UTF-8.
            var message = new MailMessage()
            {
                From = new MailAddress(fromAddressOverride ?? data.From),
                Subject = subject,
                Body = body,
                IsBodyHtml = html,
                BodyEncoding = Encoding.UTF8,
                SubjectEncoding = Encoding.UTF8
            };

            // Empty entries are dropped, so "a@x;;b@x;" gives two recipients.
            foreach (var t in to.Split(new[] { ";" }, StringSplitOptions.RemoveEmptyEntries))
                message.To.Add(t);

            client.Send(message);
        }

        /// <summary>
        /// Send a mail to one or multiple recipients using the configured SMTP server.
        /// </summary>
        /// <param name="to">Recipients array</param>
        /// <param name="subject">Subject of the mail</param>
        /// <param name="body">Body of the mail</param>
        /// <param name="html">true to send the mail as HTML, false as plain text</param>
        /// <param name="fromAddressOverride">used to override the from address of the mailserver (can be used for support tickets to enable the end user to directly respond to the ticket)</param>
        internal void Send(string[] to, string subject, string body, bool html = false, string fromAddressOverride = null) => Send(string.Join(";", to), subject, body, html, fromAddressOverride);
        #endregion

        #region Fields
        /// <summary>
        /// Null until the first Send on this instance.
        /// </summary>
        private SmtpClient _persistentClient = null;

        /// <summary>
        /// Only the creation of the client is guarded; the send itself runs outside the lock.
        /// </summary>
        private readonly object _lockPersistentClient = new object();
        #endregion
    }
}
