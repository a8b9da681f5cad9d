using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

using Galdezo.Cache;
using Galdezo.Acme.Protocol;
using System.Linq;
using Galdezo.Json;
using Galdezo.Jwt;
using System.Threading;

namespace Galdezo.Acme
{
    /// <summary>
    /// Represents a simple ACME client that implements the ACME protocol v2
    /// </summary>
    public class AcmeClient
    {
        private static readonly JsonObjectContract AcmeErrorResponseType = new JsonObjectContract();
        private static readonly CacheDictionary<Uri, Galdezo.Acme.Protocol.Directory> DirectoryCache = new CacheDictionary<Uri, Galdezo.Acme.Protocol.Directory>(900);        

        private string Nonce;

        internal Galdezo.Acme.Protocol.Directory ServiceDirectory
        {
            get
            {
                return DirectoryCache.GetOrAdd(DirectoryUrl, () => this.post<Galdezo.Acme.Protocol.Directory>(DirectoryUrl, "GET"));              
            }
        }

        /// <summary>
        /// The URL of the directory for the currently connected ACME certificate authority
        /// </summary>
        public Uri DirectoryUrl
        {
            get;private set;
        }

        /// <summary>
        /// The URL of the currently registered account for this instance
        /// </summary>
        public Uri AccountUrl
        {
            get;private set;
        }

        /// <summary>
        /// The currently associated account public and private keys for this instance of AcmeClient
        /// </summary>
        public X509Certificate2 AccountCertificate
        {
            get;private set;
        }


        /// <summary>
        /// Initializes a new instance of the AcmeClient class
        /// </summary>
        /// <param name="directoryUrl">The URL of the directory for the certificate authority</param>
        /// <param name="accountUrl">The URL of the account for this instance of the AcmeClient</param>
        /// <param name="accountCertificate">The pulbic and private keys of the account registered with the certificate authority for this instance of the AcmeClient</param>
        /// <example>
        /// This example shows how to initialize a new instance of the AcmeClient class
        /// <code>
        /// RSAParameters parameters = new RSAParameters();
        /// 
        /// parameters.Exponent = Convert.FromBase64String("AQAB");
        /// parameters.Modulus = Convert.FromBase64String("<the rsa modulus encoded in base64>");
        /// 
        /// string[] publicKey = new string[] { Convert.ToBase64String(parameters.Modulus), Convert.ToBase64String(parameters.Exponent)};        
        /// 
        /// CspParameters cspParams = new CspParameters();
        /// 
        /// // Very important that export flag is set on key container!!
        /// cspParams.Flags = System.Security.Cryptography.CspProviderFlags.UseExistingKey | System.Security.Cryptography.CspProviderFlags.UseExistingKey;                
        /// cspParams.KeyContainerName = "container_name";
        /// 
        /// RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(cspParams);
        /// rsa.PersistKeyInCsp = true;
        /// rsa.FromXmlString(Encoding.ASCII.GetString(Convert.FromBase64String("<a private rsa key encoded in base64 as a Xml string">")));
        /// 
        /// X509Certificate2 certificate = new X509Certificate2(null, publicKey);
        /// 
        /// // associates the private key RSACryptoServiceProvider container
        /// certificate.PrivateKey = rsa;
        /// 
        /// // create the AcmeClient using the provided Account Certificate
        /// AcmeClient client = new AcmeClient(new Uri("https://acme-v02.api.letsencrypt.org/directory"), new Uri("https://acme-v02.api.letsencrypt.org/acme/acct/12345678"), certificate);
        /// </code>
        /// </example>
        public AcmeClient(Uri directoryUrl,Uri accountUrl, X509Certificate2 accountCertificate)
        {
            this.DirectoryUrl = directoryUrl;
            this.AccountUrl = accountUrl;
            this.AccountCertificate = accountCertificate;
        }

        /// <summary>
        /// Registeres the currently associated account certificate to the directory certificate authority
        /// </summary>
        /// <param name="termsOfServiceAgreed">True if Terms of Service has been accepted</param>
        /// <param name="accountContacts">List of optional account contacts such as email address</param>
        /// <example>
        /// This example shows how to register an account with a directory certificate authority
        /// <code>
        /// // associates the private key RSACryptoServiceProvider container "container_name"
        /// RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(){ Flags = System.Security.Cryptography.CspProviderFlags.UseExistingKey | System.Security.Cryptography.CspProviderFlags.UseExistingKey, KeyContainerName = "container_name" });
        /// certificate.PrivateKey = rsa;        
        /// 
        /// // create the AcmeClient using the provided Account Certificate
        /// AcmeClient client = new AcmeClient(new Uri("https://acme-v02.api.letsencrypt.org/directory"), null, certificate);                
        /// client.Register(true, new string[] { "cert-admin@example.org", "admin@example.org" });
        /// Console.WriteLine("Registered Account URL: " + client.AccountUrl);
        /// </code>
        /// </example>
        public void Register(bool termsOfServiceAgreed, IList<string> accountContacts)
        {
            Account respAccount = post<Account>(this.ServiceDirectory.newAccount, "POST", new Account() { termsOfServiceAgreed = termsOfServiceAgreed, contacts = accountContacts.Select(e => "mailto:" + e).ToArray()}, out var location);

            AccountUrl = location;

            if (respAccount.status != "valid")
            {
                throw new AcmeException("account_status", "Account registration status is not valid, status is " + respAccount.status);
            }
        }

        /// <summary>
        /// Updates the currently associated certificate account contacts to the list of supplied account contacts
        /// </summary>
        /// <param name="accountContacts">List of account contacts such as email addresses</param>
        /// <example>
        /// This example shows how to update an account contancts
        /// <code>
        /// // associates the private key RSACryptoServiceProvider container "container_name"
        /// RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(){ Flags = System.Security.Cryptography.CspProviderFlags.UseExistingKey | System.Security.Cryptography.CspProviderFlags.UseExistingKey, KeyContainerName = "container_name" });
        /// certificate.PrivateKey = rsa;        
        /// 
        /// // create the AcmeClient using the provided Account Certificate
        /// AcmeClient client = new AcmeClient(new Uri("https://acme-v02.api.letsencrypt.org/directory"), null, certificate);                        
        /// client.UpdateContacts(new string[] { "cert-admin@example.org", "admin@example.org" });        
        /// </code>
        /// </example>
        public void UpdateContacts(IList<string> accountContacts)
        {
            post<IgnoreReponse>(AccountUrl, "POST", new Account() { contacts = accountContacts.Select(e => "mailto:" + e).ToArray()});
        }


        /// <summary>
        /// Creates a new Order for a certificate
        /// </summary>
        /// <param name="hostnames">List of dns hostnames the certificate should be valid for</param>
        /// <param name="daysValid">The expiration date in days that the certificate will be valid</param>        
        /// <example>
        /// This example shows how to generate a new certificate order from using a directory certificate authority
        /// <code>
        ///  // associates the private key RSACryptoServiceProvider container "container_name"
        /// RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(){ Flags = System.Security.Cryptography.CspProviderFlags.UseExistingKey | System.Security.Cryptography.CspProviderFlags.UseExistingKey, KeyContainerName = "container_name" });
        /// certificate.PrivateKey = rsa;        
        /// 
        /// // create the AcmeClient using the provided Account Certificate
        /// AcmeClient client = new AcmeClient(new Uri("https://acme-v02.api.letsencrypt.org/directory"), null, certificate);                                                
        /// 
        /// // generate a new certificate order
        /// var order = client.NewOrder(new string[] { "test.example.org" });
        /// 
        /// // list the dns challenges
        /// foreach (var authorization in order.Authorizations)
        /// {
        ///     var challenge = authorization.Challenges.Where(e => e.Type == "dns-01").FirstOrDefault(); 
        ///     string dnsRecordValue = challenge.KeyAuthorization;
        /// 
        ///     // show what the dns requirements are for this challege
        ///     Console.WriteLine("dns-01 challenge value: " + dnsRecordValue);                                
        /// }        
        /// </code>
        /// </example>
        /// <remarks>
        /// It's important to note this method only initiates the certificate order process.  You will still need to complete the validation process using the <see cref="StartOrderChallanges(ref AcmeOrder, HashSet{string})"/> method and that process will take 30 secends to 5 minutes to validate.  You will also need to complete the order to obtain the CER file using the <see cref="FinalizeOrder(ref AcmeOrder, string)"/> method.
        /// </remarks>
        /// <returns>An instance of the <see cref="AcmeOrder"/> object that represents this order</returns>
        public AcmeOrder NewOrder(string[] hostnames,int daysValid = 90)
        {
            // submit the request
            Uri newOrderUrl = ServiceDirectory.newOrder;
            string method = "POST";
            var request = new Order();

            request.expires = DateTime.UtcNow.AddDays(daysValid);
            request.identifiers = hostnames.Select(e=> new OrderIdentifier() { type = "dns", value = e }).ToArray();

            // submit the order request
            Galdezo.Acme.Protocol.Order order = post<Galdezo.Acme.Protocol.Order>(newOrderUrl, method, request);

            if (order.status != "ready" && order.status != "pending") { 
                throw new AcmeException("order_status_failed", "Order status is not ready, it is " + order.status);
            };

            RSAParameters privateParameters = (AccountCertificate.PublicKey.Key as RSACryptoServiceProvider).ExportParameters(false);

            string jwkThumbprint = @"{""e"":" + "\""+Base64Url.Encode(privateParameters.Exponent) + @""",""kty"":""RSA"",""n"":"+"\"" + Base64Url.Encode(privateParameters.Modulus) + @""""+"}"; ;

            string thumbprint = null;

            using (SHA256 hash = SHA256.Create())
            {
                thumbprint = Base64Url.Encode(hash.ComputeHash(Encoding.UTF8.GetBytes(jwkThumbprint)));
            }            

            List<AcmeAuthorization> authorizationList = new List<AcmeAuthorization>(1);

            // build response to client
            foreach (Uri authUrl in order.authorizations)
            {                
                List<AcmeAuthorizationChallenge> challengeList = new List<AcmeAuthorizationChallenge>(1);
                
                var authorizationChallenge = post<AuthorizationChallengeResponse>(authUrl, "POST");            

                if (authorizationChallenge.status == "valid")
                {
                    continue;
                } else if (authorizationChallenge.status != "pending")
                {
                    throw new AcmeException("challenge_status", "Authorization challenge status not pending or viald, status is "+ authorizationChallenge.status);
                }

                foreach (AuthorizationChallenge challenge in authorizationChallenge.challenges)
                {
                    // only include the challenges that are still pending
                    if (challenge.status == "pending")
                    {                        
                        challengeList.Add(new AcmeAuthorizationChallenge() { Type = challenge.type, 
                                Token = challenge.token,
                          KeyAuthorization = challenge.token + "." + thumbprint,
                                       Url = challenge.url });
                    }
                }

                authorizationList.Add(new AcmeAuthorization() { Status = authorizationChallenge.status, Challenges = challengeList.ToArray(), Url = authUrl });
            }
            
            AcmeOrder orderInformation = new AcmeOrder() { 
                Finalize = order.finalize, 
                  Authorizations = authorizationList.ToArray(),
                  Identifiers = hostnames.Select(e => new AcmeOrderIdentifier() { Type = "dns", Value = e }).ToArray()
            };

            return orderInformation;
        }

        /// <summary>
        /// Starts the order validation process
        /// </summary>
        /// <param name="order">An instance of the AcmeOrder object that was created using the <see cref="NewOrder(string[], int)"/> method</param>        
        /// <param name="supportedTypes">The collection of supported validation types such as "dns-01"</param>
        /// <example>
        /// This example shows how to generate a new certificate order
        /// <code>
        ///  // associates the private key RSACryptoServiceProvider container "container_name"
        /// RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(){ Flags = System.Security.Cryptography.CspProviderFlags.UseExistingKey | System.Security.Cryptography.CspProviderFlags.UseExistingKey, KeyContainerName = "container_name" });
        /// certificate.PrivateKey = rsa;        
        /// 
        /// // create the AcmeClient using the provided Account Certificate
        /// AcmeClient client = new AcmeClient(new Uri("https://acme-v02.api.letsencrypt.org/directory"), null, certificate);                                                
        /// 
        /// // generate a new certificate order
        /// var order = client.NewOrder(new string[] { "test.example.org" });
        /// 
        /// // list the dns challenges
        /// foreach (var authorization in order.Authorizations)
        /// {
        ///     var challenge = authorization.Challenges.Where(e => e.Type == "dns-01").FirstOrDefault(); 
        ///     string dnsRecordValue = challenge.KeyAuthorization;
        /// 
        ///     // show what the dns requirements are for this challege
        ///     Console.WriteLine("dns-01 challenge value: " + dnsRecordValue);                                
        /// }
        /// 
        /// client.StartOrderChallanges(ref order, new HashSet&lt;string&gt;() { "dns-01" });
        /// </code>
        /// </example>
        public void StartOrderChallanges(ref AcmeOrder order,HashSet<string> supportedTypes)
        {
            // now we need to complete the challenges for the authorizations/identifiers
            foreach (var authorize in order.Authorizations)
            {
                if (authorize.Status == "pending")
                {
                    // challenge the service for every supported challenge type
                    bool supportType = false;

                    foreach (AcmeAuthorizationChallenge authorizeChallenge in authorize.Challenges)
                    {                                                
                        if (supportedTypes.Contains(authorizeChallenge.Type))
                        {
                            // challenge the service
                            post<AuthorizationChallengeResponse>(authorizeChallenge.Url, "POST", new AuthorizeChallenge() { keyAuthorization = authorizeChallenge.Token });

                            supportType = true;
                        }
                    }

                    if (!supportType)
                    {
                        throw new AcmeException("unsupported_challenge_type", "None of the supported challenge types are supported.");
                    }
                }
            }
            
            return;
        }

        /// <summary>
        /// Checks the order challanges
        /// </summary>
        /// <param name="order">An instance of the AcmeOrder object that was created using the <see cref="NewOrder(string[], int)"/> method</param>        
        /// <example>
        /// This example shows how to generate a new certificate order
        /// <code>
        ///  // associates the private key RSACryptoServiceProvider container "container_name"
        /// RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(){ Flags = System.Security.Cryptography.CspProviderFlags.UseExistingKey | System.Security.Cryptography.CspProviderFlags.UseExistingKey, KeyContainerName = "container_name" });
        /// certificate.PrivateKey = rsa;        
        /// 
        /// // create the AcmeClient using the provided Account Certificate
        /// AcmeClient client = new AcmeClient(new Uri("https://acme-v02.api.letsencrypt.org/directory"), null, certificate);                                                
        /// 
        /// // generate a new certificate order
        /// var order = client.NewOrder(new string[] { "test.example.org" });
        /// 
        /// // list the dns challenges
        /// foreach (var authorization in order.Authorizations)
        /// {
        ///     var challenge = authorization.Challenges.Where(e => e.Type == "dns-01").FirstOrDefault(); 
        ///     string dnsRecordValue = challenge.KeyAuthorization;
        /// 
        ///     // show what the dns requirements are for this challege
        ///     Console.WriteLine("dns-01 challenge value: " + dnsRecordValue);                                
        /// }
        /// 
        /// client.StartOrderChallanges(ref order, new HashSet&lt;string&gt;() { "dns-01" });
        /// 
        /// while (!client.CheckOrderChallanges(ref order))
        /// {
        ///     Thread.Sleep(5000);
        /// }
        /// </code>
        /// </example>
        public bool CheckOrderChallanges(ref AcmeOrder order)
        {
            // now we need to complete the challenges for the authorizations/identifiers
            foreach (var authorize in order.Authorizations)
            {
                if (authorize.Status == "pending")
                {
                    // query the current status of the authorization
                    var authorizationStatus = post< AuthorizationChallengeResponse>(authorize.Url, "POST");

                    // set the overall status to reflect the request status
                    authorize.Status = authorizationStatus.status;

                    // wait for the request to be validated
                    if (authorize.Status == "pending")
                    {
                        return false;
                    }

                    if (authorize.Status == "invalid")
                    {
                        System.Text.StringBuilder sb = new System.Text.StringBuilder();

                        foreach (var challenge in authorizationStatus.challenges)
                        {
                            if (sb.Length == 0)
                            {
                                sb.Append(' ');
                            }

                            if (challenge.error != null)
                            {   
                                sb.AppendFormat("[type: {0}; error type: {1}; detail: {2}]", challenge.type, challenge.error.type, challenge.error.detail);
                            }
                            else
                            {
                                sb.AppendFormat("[Unknown challenge error]", new object[0]);
                            }
                        }

                        throw new AcmeException("invalid_challenge_response",sb.ToString());
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Finalize the order process
        /// </summary>
        /// <param name="order">An instance of the AcmeOrder object that was created using the <see cref="NewOrder(string[], int)"/> method</param>
        /// <param name="certificateRequest">The Acme certificate request signature</param>
        /// <example>
        /// This example shows how to generate a new certificate order
        /// <code>
        ///  // associates the private key RSACryptoServiceProvider container "container_name"
        /// RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(){ Flags = System.Security.Cryptography.CspProviderFlags.UseExistingKey | System.Security.Cryptography.CspProviderFlags.UseExistingKey, KeyContainerName = "container_name" });
        /// certificate.PrivateKey = rsa;        
        /// 
        /// // create the AcmeClient using the provided Account Certificate
        /// AcmeClient client = new AcmeClient(new Uri("https://acme-v02.api.letsencrypt.org/directory"), null, certificate);                                                
        /// 
        /// // generate a new certificate order
        /// var order = client.NewOrder(new string[] { "test.example.org" });
        /// 
        /// // list the dns challenges
        /// foreach (var authorization in order.Authorizations)
        /// {
        ///     var challenge = authorization.Challenges.Where(e => e.Type == "dns-01").FirstOrDefault(); 
        ///     string dnsRecordValue = challenge.KeyAuthorization;
        /// 
        ///     // show what the dns requirements are for this challege
        ///     Console.WriteLine("dns-01 challenge value: " + dnsRecordValue);                                
        /// }
        /// 
        /// client.StartOrderChallanges(ref order, new HashSet&lt;string&gt;() { "dns-01" });
        /// 
        /// while (!client.CheckOrderChallanges(ref order))
        /// {
        ///     Thread.Sleep(5000);
        /// }
        /// 
        /// // submit the certificate signing request
        /// <![CDATA[ StringBuilder csr = new StringBuilder(CertificateWrapper.GenerateCertificateRequest(new Dictionary<string, string>()
        /// {
        ///    { "CN", "www.example.org" },
        ///    { "C", "US" },
        ///    { "S","State" },
        ///    { "L","City" },
        ///    { "O","Example Company" },
        ///    { "OU","IT" },
        ///    { "E","cert-admin@example.org" }
        /// }));
        /// 
        /// string certificateRequest = csr.Replace("-----BEGIN CERTIFICATE REQUEST-----", "").Replace("-----END CERTIFICATE REQUEST-----", "").Replace("\r", "").Replace("\n", "").ToString();
        /// 
        /// // finalize the order and obtain the certificate
        /// var certBody = client.FinalizeOrder(ref order, certificateRequest);
        /// ]]>
        /// </code>
        /// </example>
        public string FinalizeOrder(ref AcmeOrder order, string certificateRequest)
        {
            var orderStatus = post<Galdezo.Acme.Protocol.Order>(order.Finalize, "POST", new FinalizeRequest() { csr = certificateRequest.Trim() }, out var responseOrderUrl);
            
            // give the server a moment to process the request
            Thread.Sleep(1 * 1000);

            int wait = 0;

            while (orderStatus.status != "valid")
            {
                // make a new request for information about the order.
                orderStatus = post<Galdezo.Acme.Protocol.Order>(responseOrderUrl, "POST");

                if (orderStatus.status == "processing")
                {
                    // wait a second for the first attempts, then back off to 2.5 seconds
                    Thread.Sleep(wait++ < 5 ? 1 * 1000 : 2500);
                }
                else if (orderStatus.status != "valid")
                {
                    throw new AcmeException("invalid_order", "Order returned error status.  Error is '"+orderStatus.status);
                }
            }

            return post<string>(orderStatus.certificate, "POST");
        }

        /// <summary>
        /// Handles ACME protocol post requests
        /// </summary>
        /// <typeparam name="T">The request result type</typeparam>
        /// <param name="url">The destination url of the request</param>
        /// <param name="method">The request method</param>
        /// <param name="body">The optionally data to include in the request</param>
        /// <returns></returns>
        private T post<T>(Uri url, string method = "GET", object body = null) where T : class
        {
            return post<T>(url, method, body, out _);
        }
                
        private T post<T>(Uri url, string method,object body,out Uri responseUrl) where T:class
        { 
            HttpWebRequest request = (HttpWebRequest)System.Net.HttpWebRequest.Create(url);
            
            request.Method = method;

            if (method == "POST")
            {

                if (Nonce == null)
                {
                    // refresh the nonce
                    post<IgnoreReponse>(ServiceDirectory.newNonce, "GET");

                    if (Nonce == null)
                    {
                        throw new AcmeException("invalid_replay_nonce", "Server did not respond with a valid replay nonce");
                    }
                }
                    
                request.ContentType = "application/jose+json";
                
                JsonWebSignature signature = new JsonWebSignature(new JwsHeader(JwsAlgorithm.RS256) { Url = url.ToString(), Nonce = Nonce }, body == null ? null : new JwtClaimsSet((Dictionary<string, object>)JsonSerializer.ToObject(body)));                

                if (AccountUrl != null)
                {
                    signature.Header.KeyId = AccountUrl.ToString();
                }
                else
                {
                    RSAParameters privateParameters = (AccountCertificate.PublicKey.Key as RSACryptoServiceProvider).ExportParameters(false);

                    signature.Header.Jwk = new JsonWebKey() { Type = "RSA", PublicExponent = Base64Url.Encode(privateParameters.Exponent), Modulus = Base64Url.Encode(privateParameters.Modulus) };
                }
                
                signature.Sign((RSACryptoServiceProvider)AccountCertificate.PrivateKey);
  
                byte[] data = Encoding.ASCII.GetBytes(signature.ToJson());

                request.ContentLength = data.Length;
                
                using (Stream ouputStream = request.GetRequestStream())
                {
                    ouputStream.Write(data, 0, data.Length);
                }            
            }

            try {                                

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    if (response.Headers[HttpResponseHeader.Location] != null && response.Headers[HttpResponseHeader.Location].Length > 0)
                    {
                        responseUrl = new Uri(response.Headers[HttpResponseHeader.Location]);
                    }
                    else
                    {
                        responseUrl = null;
                    }

                    // always capture an updated nonce from the response
                    if (!String.IsNullOrEmpty(response.Headers["Replay-Nonce"]))
                    {
                        this.Nonce = response.Headers["Replay-Nonce"];                        
                    }

                    if (response.ContentType.Equals("application/problem+json", StringComparison.OrdinalIgnoreCase))
                    {
                        // read the error and retry the request when the nonce was rejected
                        using (Stream responseStream = response.GetResponseStream())
                        {
                            Error error = JsonSerializer.FromStream<Galdezo.Acme.Protocol.Error>(responseStream, AcmeErrorResponseType);                            

                            if (error.type == "urn:ietf:params:acme:error:badNonce")
                            {
                                return post<T>(url,method,body,out responseUrl);                                
                            }

                            throw new AcmeException(error);
                        }
                    } 
                    else
                    {
                        using (Stream requestResult = response.GetResponseStream())
                        {
                            if (response.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(IgnoreReponse))
                            {
                                return null;
                            }
                            else if (typeof(T) == typeof(string))
                            {
                                using (StreamReader reader = new StreamReader(requestResult,Encoding.UTF8))
                                {
                                    return reader.ReadToEnd() as T;
                                }
                            }

                            return JsonSerializer.FromStream<T>(requestResult, AcmeErrorResponseType);
                        }
                    }
                }
            }
            catch (WebException error)
            {
                Error acmeError = null;

                try
                {
                    using (HttpWebResponse response = error.Response as HttpWebResponse)
                    {
                        if (response != null)
                        {
                            using (Stream requestResult = response.GetResponseStream())
                            {
                                acmeError = JsonSerializer.FromStream<Error>(requestResult, (JsonObjectContract)null);

                                // retry the request when the server reports a bad nonce
                                if (acmeError.type == "urn:ietf:params:acme:error:badNonce")
                                {
                                    // refresh the replay-nonce
                                    if (!String.IsNullOrEmpty(response.Headers["Replay-Nonce"]))
                                    {
                                        this.Nonce = response.Headers["Replay-Nonce"];

                                        return post<T>(url, method, body, out responseUrl);                                        
                                    }
                                }
                            }
                        }
                    }
                }catch { }

                if (acmeError == null)
                {
                    throw new AcmeException("internal_server_error", error.Message);
                } else
                {
                    throw new AcmeException(acmeError);
                }                
            }
        }
    }    
}
