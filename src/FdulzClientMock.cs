/*
 * Replaces IFdulzClient with a stub that does no I/O, whatever the arguments. Downloads return a
 * new empty memory stream, and upload, delete and gate requests complete at once with an empty
 * string.
 */
using System.IO;
using System.Threading.Tasks;
using Briraria.Platform.Fdulz.Abstractions;

namespace Briraria.Delo.Platform.Storage.Tests.Base
{
    internal class FdulzClientMock : IFdulzClient
    {
        public Task<Stream> DownloadFileAsync(string fileName, bool nodelete)
        {
            return Task.FromResult((Stream)new MemoryStream());
        }

        public Task<string> UploadFileAsync(Stream content, string fileName, long? contentLength = null)
        {
            return Task.FromResult(string.Empty);
        }

        public Task<string> DeleteFileAsync(string fileName)
        {
            return Task.FromResult(string.Empty);
        }

        public Task<string> GetGateAsync()
        {
            return Task.FromResult(string.Empty);
        }
    }
}
