/*
 * Stands in for IEdsHelperService so tests can run without a cryptography backend. Every
 * certificate and signature check succeeds at once, and server crypto is always reported as
 * available.
 */
using System.Threading;
using System.Threading.Tasks;
using Briraria.Carma.Cryptography.Client;
using Briraria.Delo.Platform.Storage.Cryptography;
using Briraria.Delo.Platform.Storage.Model;
using Briraria.Platform.Storage.Middleware;

namespace Briraria.Delo.Platform.Storage.Tests.Base
{
    public class EdsHelperServiceMock : IEdsHelperService
    {
        public Task<bool> CheckCertIsValidAsync(IRefFileEds refFileEds, string content, string signature, IMiddlewareContext context)
        {
            return Task.FromResult(true);
        }

        public Task<CheckCertResult> CheckCertAsync(IRefFileEds refFileEds, string content, string signature, IMiddlewareContext context)
        {
            return Task.FromResult(CheckCertResult.Success());
        }

        public Task<SignInfo[]> GetSignInfosAsync(IRefFileEds refFileEds, IMiddlewareContext context)
        {
            // This returns null rather than an empty array, so callers get no signature
            // information at all.
            return Task.FromResult<SignInfo[]>(null);
        }

        public Task<bool> HasServerCryptoAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(true);
        }

        public bool HasServerCrypto() => true;
    }
}
