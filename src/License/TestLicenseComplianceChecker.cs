/*
 * Replaces the license checker in tests. It never consults a license source and never reports a
 * personal license count as exceeded. It returns null statistics and reports the public
 * LastCheckResult field, which starts in demo mode and which tests may replace.
 */
using System.Threading;
using System.Threading.Tasks;

using Briraria.Platform.Licensing.Abstractions;
using Briraria.Platform.Licensing.Models;

namespace Briraria.Delo.Platform.Storage.Tests.Base.License
{
    public class TestLicenseComplianceChecker : ILicenseComplianceChecker
    {
        /// <summary>
        /// Read on every GetLastCheckResultAsync call, so a test can assign it at any time to
        /// change the next result; UpdateLastCheckResultAsync never changes it.
        /// </summary>
        public LicenseComplianceCheckResult LastCheckResult = LicenseComplianceCheckResult.ValidDemoMode(null, null);

        public Task<LicenseComplianceCheckResult> GetLastCheckResultAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult(LastCheckResult);
        }

        public Task UpdateLastCheckResultAsync(CancellationToken cancellationToken = default)
        {
            return Task.CompletedTask;
        }

        public Task<bool> CountExceededForPersonalLicenseTypeAsync(LicenseOption option, long? exceptIsnUser = null, CancellationToken cancellationToken = default)
        {
            return Task.FromResult(false);
        }

        public Task<LicenseStatistics> GetLicenseStatisticsAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult<LicenseStatistics>(null);
        }
    }
}
