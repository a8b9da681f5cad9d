using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Galdezo.AzureStorage
{
    public partial class BlobService : IDisposable
    {
        // 100MB
        public static readonly int BlockSize = 100 * 1024 * 1024;

        public static readonly int SingleBlockMaxSize = 256 * 1024 * 1024;

        /// <summary>
        /// 표준형 Storage 계정에 있는 Blob을 복제합니다. Source Blob에서 Destination Blob으로 복제됩니다. Auth는 DestinationContainer를 기준으로 Authentication됩니다.
        /// </summary>
        /// <param name="container">복제하여 생성할 Blob의 Container 이름입니다. 컨테이너 URI 중 "https://(계정이름).blob.core.windows.net/(컨테이너 이름)"입니다.</param>
        /// <param name="name">복제하여 생성할 Blob의 Name입니다.</param>
        /// <param name="sourceContainer">원본 자료를 가지고 있는 Container 이름입니다.</param>
        /// <param name="sourceName">원본 자료를 가지고 있는 Blob의 Name입니다.</param>
        /// <param name="accessTier">BlobStorage 형의 계정인 경우 선택할 수 있는 Blob의 액세스 Tier 기본값은 Hot입니다.</param>
        public HttpStatusCode CopyBlob(string container, string name, string sourceContainer, string sourceName, AccessTier accessTier)
        {
            return this.CopyBlobAsync(container, name, this.AccountUri + sourceContainer + "/" + sourceName, new BlobCopyOptions()
            {
                AccessTier = accessTier
            }).GetAwaiter().GetResult();
        }

        public HttpStatusCode CopyBlob(string container, string name, string sourceContainer, string sourceName, AccessTier accessTier, Guid? leaseId)
        {
            return this.CopyBlobAsync(container, name, this.AccountUri + sourceContainer + "/" + sourceName, new BlobCopyOptions() { AccessTier = accessTier, LeaseId = leaseId }).GetAwaiter().GetResult();
        }

        public HttpStatusCode CopyBlob(string container, string name, string sourceContainer, string sourceName, BlobCopyOptions options)
        {
            return this.CopyBlobAsync(container, name, this.AccountUri + sourceContainer + "/" + sourceName, options).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 표준형 Storage (BlobStorage 형식 포함) 계정인 경우 Blob의 Tier를 변경할 수 있습니다. 구형 StorageV1의 경우 변경할 수 없습니다.
        /// </summary>
        /// <param name="container">대상 Blob이 있는 Container 이름입니다. 컨테이너 URI 중 "https://(계정이름).blob.core.windows.net/(컨테이너 이름)"입니다.</param>
        /// <param name="name">Blob의 이름입니다.</param>
        /// <param name="accessTier">대상 컨테이너의 변경할 Access Tier입니다.</param>
        public HttpStatusCode SetBlobTier(string container, string name, AccessTier accessTier)
        {
            return this.SetBlobTierAsync(container, name, accessTier, RehydratePriority.Standard).GetAwaiter().GetResult();
        }

        public HttpStatusCode SetBlobTier(string container, string name, AccessTier accessTier, RehydratePriority rehydratePriority)
        {
            return this.SetBlobTierAsync(container, name, accessTier, rehydratePriority).GetAwaiter().GetResult();
        }


#if BLOBSERVICE_COPIES // also in BlobService.Blocks.cs, whose copy is built
        public async Task<HttpStatusCode> SetBlobTierAsync(string container, string name, AccessTier accessTier)
        {
            return await this.SetBlobTierAsync(container, name, accessTier, RehydratePriority.Standard);
        }
#endif

        /// <summary>
        /// Blob을 잠그고 잠금 Token을 반환합니다. 잠금이 걸린 Blob은 해당 Token이 있는 사람만 변경 및 삭제할 수 있습니다.
        /// </summary>
        /// <param name="container">대상 Blob의 Container 이름</param>
        /// <param name="name">Blob의 Name</param>
        public Guid AcquireLeaseBlob(string container, string name)
        {
            return this.AcquireLeaseBlobAsync(container, name, -1, null).GetAwaiter().GetResult();
        }

        public Guid AcquireLeaseBlob(string container, string name, int leaseDuration)
        {
            return this.AcquireLeaseBlobAsync(container, name, leaseDuration, null).GetAwaiter().GetResult();
        }

        public Guid AcquireLeaseBlob(string container, string name, int leaseDuration, Guid? proposedLeaseId)
        {
            return this.AcquireLeaseBlobAsync(container, name, leaseDuration, proposedLeaseId).GetAwaiter().GetResult();
        }


#if BLOBSERVICE_COPIES // also in BlobService.Leases.cs, whose copy is built
        public async Task<Guid> AcquireLeaseBlobAsync(string container, string name)
        {
            return await this.AcquireLeaseBlobAsync(container, name, -1, null);
        }
#endif

#if BLOBSERVICE_COPIES // also in BlobService.Leases.cs, whose copy is built
        public async Task<Guid> AcquireLeaseBlobAsync(string container, string name, int leaseDuration)
        {
            return await this.AcquireLeaseBlobAsync(container, name, leaseDuration, null);
        }
#endif

        /// <summary>
        /// 해당 Blob에 걸린 잠금을 연장합니다. 최대 60초까지만 연장할 수 있으며, 최초 발급받은 LeaseId에 대한 잠금 갱신이므로 AcquireLeaseBlob으로 잠금 Id를 요청했던 클라이언트에서 호출해야 합니다.
        /// </summary>
        /// <param name="container">대상 Blob의 Container 이름입니다.</param>
        /// <param name="name">Blob의 Name 입니다.</param>
        /// <param name="leaseId">최초 요청한 LeaseID를 입력해야하며, 잘못된 Lease Id가 입력되면 갱신할 수 없습니다. AcquireLeaseBlob에서 발급한 ID를 사용합니다.</param>
        public Guid RenewLeaseBlob(string container, string name, Guid leaseId)
        {
            return this.RenewLeaseBlobAsync(container, name, leaseId).GetAwaiter().GetResult();

        }

        public Guid ChangeLeaseBlob(string container, string name, Guid leaseId, Guid proposedLeaseId)
        {
            return this.ChangeLeaseBlobAsync(container, name, leaseId, proposedLeaseId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 잠긴 Blob을 잠금 해제 합니다. 잠금 해제된 이후에는 다른 클라이언트에서 LeaseId를 할당받아 잠금을 걸 수 있습니다.
        /// </summary>
        /// <param name="container">대상 Blob의 Container 이름입니다.</param>
        /// <param name="name">Blob의 Name 입니다.</param>
        /// <param name="leaseId">AcquireLeaseBlob에서 발급받은 LeaseId 값이어야 해제할 수 있습니다.</param>
        /// <returns>HttpStatusCode.OK를 반환되어야 해제된 상태이고 그 이외의 값이 반환되는 경우 해제에 실패한 것입니다. HttpStatusCode.OK가 아닌 경우 정확한 상태를 확인하시기를 권장합니다.</returns>
        public HttpStatusCode ReleaseLeaseBlob(string container, string name, Guid leaseId)
        {
            return this.ReleaseLeaseBlobAsync(container, name, leaseId).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Azure에서 잠겨진 Blob를 잠금해제합니다. LeaseId 없이 잠금해제가 가능하나, 잠금해제까지 대기하는 시간이 있어 즉시 잠금해제되지 않습니다. (잠금해제까지 Sleep을 발생시키기 때문에 비동기적으로 해제해야합니다.)
        /// </summary>
        /// <param name="container">대상 Blob의 Container 이름입니다.</param>
        /// <param name="name">Blob의 Name 입니다.</param>
        /// <returns>잠겨져 있던 시간을 초 단위로 반환합니다. (consecutive time in seconds, between 15 and 60)</returns>
        public int BreakLeaseBlob(string container, string name)
        {
            return this.BreakLeaseBlobAsync(container, name, -1).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Azure에서 잠겨진 Blob를 잠금해제합니다. LeaseId 없이 잠금해제가 가능하나, 잠금해제까지 대기하는 시간이 있어 즉시 잠금해제되지 않습니다. (잠금해제까지 Sleep을 발생시키기 때문에 비동기적으로 해제해야합니다.)
        /// </summary>
        /// <param name="container">대상 Blob의 Container 이름입니다.</param>
        /// <param name="name">Blob의 Name 입니다.</param>
        /// <param name="proposedBreakDuration">잠금해제 유예시간을 초 단위로 입력합니다. </param>
        /// <returns>잠겨져 있던 시간을 초 단위로 반환합니다. (consecutive time in seconds, between 15 and 60)</returns>
        public int BreakLeaseBlob(string container, string name, int proposedBreakDuration)
        {
            return this.BreakLeaseBlobAsync(container, name, proposedBreakDuration).GetAwaiter().GetResult();
        }


#if BLOBSERVICE_COPIES // also in BlobService.Leases.cs, whose copy is built
        public async Task<int> BreakLeaseBlobAsync(string container, string name)
        {

            return await this.BreakLeaseBlobAsync(container, name, -1);
        }
#endif

        public Dictionary<string, string> GetBlobMetadata(string container, string name)
        {
            return this.GetBlobMetadataAsync(container, name, null).GetAwaiter().GetResult();
        }

        public Dictionary<string, string> GetBlobMetadata(string container, string name, Guid? leaseId)
        {
            return this.GetBlobMetadataAsync(container, name, leaseId).GetAwaiter().GetResult();
        }

        public async Task<Dictionary<string, string>> GetBlobMetadataAsync(string container, string name)
        {
            return await GetBlobMetadataAsync(container, name, null);
        }

        /// <summary>
        /// Blob의 MetaData를 설정합니다.
        /// </summary>
        /// <param name="container">대상 Blob의 Container 이름입니다.</param>
        /// <param name="name">Blob의 Name 입니다.</param>
        /// <param name="metadata">설정할 MetaData 자료입니다. 파일에 대한 설명이나 태그 같은 것들을 입력하시면 됩니다.</param>
        public HttpStatusCode SetBlobMetadata(string container, string name, Dictionary<string, string> metadata)
        {
            return this.SetBlobMetadataAsync(container, name, null, metadata).GetAwaiter().GetResult();
        }

        public HttpStatusCode SetBlobMetadata(string container, string name, Guid? leaseId, Dictionary<string, string> metadata)
        {
            return this.SetBlobMetadataAsync(container, name, leaseId, metadata).GetAwaiter().GetResult();
        }

        public async Task<HttpStatusCode> SetBlobMetadataAsync(string container, string name, Dictionary<string, string> metadata)
        {
            return await this.SetBlobMetadataAsync(container, name, null, metadata);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private abstract class AuthHandler
        {
            internal abstract AuthMethod AuthScheme { get; }

            protected AuthHandler() { }
            internal virtual string Sign(string baseFull) => baseFull;
            internal virtual void Sign(WebRequest request) { }
        }

        private class SharedKeyAuth : AuthHandler
        {
            private readonly string _account;
            private readonly byte[] _key;

            internal override AuthMethod AuthScheme => AuthMethod.SharedKey;

            internal SharedKeyAuth(string account, byte[] key)
            {
                _account = account;
                _key = key;
            }

            private void AppendCanonicalizedHeaders(StringBuilder sb, WebRequest request)
            {
                var dic = new SortedDictionary<string, string>();
                foreach (string key in request.Headers.AllKeys)
                {
                    if (key.StartsWith("x-ms", StringComparison.OrdinalIgnoreCase))
                        dic.Add(key.ToLower(), request.Headers[key]);
                }
                foreach (var kvp in dic)
                {
                    sb.Append(kvp.Key);
                    sb.Append(':');
                    if (!string.IsNullOrEmpty(kvp.Value)) sb.Append(kvp.Value);
                    sb.Append('\n');
                }
            }

            private void AppendCanonicalizedResource(StringBuilder sb, WebRequest request)
            {
                sb.Append('/').Append(_account).Append(request.RequestUri.AbsolutePath);
                if (string.IsNullOrEmpty(request.RequestUri.Query)) return;
                var dic = new SortedDictionary<string, string>();
                string[] parameters = request.RequestUri.Query.Substring(1).Split(new char[1] { '&' });
                for (int index = 0; index < parameters.Length; ++index)
                {
                    string parameter = parameters[index];
                    if (parameter.Length != 0)
                    {
                        string[] nameAndValue = parameter.Split(new char[1] { '=' }, 2);
                        if (nameAndValue.Length == 2)
                            dic.Add(Uri.UnescapeDataString(nameAndValue[0]).ToLower(), Uri.UnescapeDataString(nameAndValue[1]));
                        else
                            dic.Add(Uri.UnescapeDataString(nameAndValue[0]).ToLower(), null);
                    }
                }
                foreach (var kvp in dic)
                {
                    sb.Append('\n');
                    sb.Append(kvp.Key);
                    sb.Append(':');
                    if (!string.IsNullOrEmpty(kvp.Value)) sb.Append(kvp.Value);
                }
            }

            private static void AppendValue(StringBuilder sb, WebRequest request, string key)
            {
                string header = request.Headers.Get(key);
                if (!string.IsNullOrEmpty((header)))
                    sb.Append(request.Headers.Get(key));
                sb.Append('\n');
            }

            internal override void Sign(WebRequest request)
            {
                var stringBuilder = new StringBuilder(200);
                StringBuilder append = stringBuilder.Append(request.Method.ToUpper());
                stringBuilder.Append('\n');
                AppendValue(stringBuilder, request, "Content-Encoding");
                AppendValue(stringBuilder, request, "Content-Language");
                if (request.ContentLength > 0L)
                    stringBuilder.Append(request.ContentLength);
                stringBuilder.Append('\n');
                AppendValue(stringBuilder, request, "Content-MD5");
                if (!string.IsNullOrEmpty(request.ContentType))
                    stringBuilder.Append(request.ContentType);
                stringBuilder.Append('\n');
                AppendValue(stringBuilder, request, "Date");
                AppendValue(stringBuilder, request, "If-Modified-Since");
                AppendValue(stringBuilder, request, "If-Match");
                AppendValue(stringBuilder, request, "If-None-Match");
                AppendValue(stringBuilder, request, "If-Unmodified-Since");
                AppendValue(stringBuilder, request, "Range");
                AppendCanonicalizedHeaders(stringBuilder, request);
                AppendCanonicalizedResource(stringBuilder, request);

                string signature;
                using (var hmac = new HMACSHA256(_key))
                    signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringBuilder.ToString())));
                request.Headers.Set(HttpRequestHeader.Authorization, "SharedKey " + _account + ":" + signature);
            }
        }

        private class SasAuth : AuthHandler
        {
            private readonly string signature;

            internal override AuthMethod AuthScheme => AuthMethod.SharedAccessSignature;

            internal SasAuth(string sasToken)
            {
                if (string.IsNullOrEmpty(sasToken))
                    throw new ArgumentException("SAS토큰은 필수 인자입니다.", nameof(sasToken));
                signature = sasToken[0] == '?' ? sasToken.Substring(1) : sasToken;
            }

            internal override string Sign(string baseFull) => baseFull + (baseFull.IndexOf('?') == -1 ? '?' : '&') + signature;
        }

        internal class BlobReadStream : Stream
        {
            private Stream reader;
            private int retryCount = 0;
            private readonly BlobService _parent;
            private readonly string _containerName;
            private readonly string _blobName;
            private readonly Guid? _leaseId;
            private long _length = -1;
            private long _position = 0;

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => _length;

            public override long Position
            {
                get => _position;
                set => throw new NotSupportedException();
            }


            internal BlobReadStream(BlobService parent, string containerName, string blobName, Guid? leaseId)
            {
                _parent = parent;
                _containerName = containerName;
                _blobName = blobName;
                _leaseId = leaseId;
                PrepareReader();
            }


            private void PrepareReader(bool isRealPrepare = false)
            {
                reader?.Close();
                reader = _parent.OpenBlobRange(_containerName, _blobName, _leaseId, out long outSize, _position, -1);
                _length = _position + outSize;
                if (!isRealPrepare) ++retryCount;
            }

            public override void Flush() => throw new NotSupportedException();

            public override int Read(byte[] buffer, int offset, int count)
            {
                try
                {
                    int readByte = reader.Read(buffer, offset, count);
                    _position += readByte;
                    return readByte;
                }
                catch
                {
                    if (_position == 0) throw;       // 아예 첫 Read에서 실패하면 다른 원인으로 Read가 불가능한 것으로 보고 에러 발생
                    if (retryCount >= 10) throw;     // 재시도 범위를 넘어서면 에러 발생토록
                    PrepareReader();
                    return Read(buffer, offset, count);
                }
            }

            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
            public override bool CanTimeout => false;

            protected override void Dispose(bool disposing)
            {
                try
                {
                    if (disposing)
                        reader?.Close();
                }
                finally
                {
                    base.Dispose(disposing);
                }
            }
        }
    }
}
