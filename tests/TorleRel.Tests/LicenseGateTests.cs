/*
 * Tests LicenseGate against a fresh temp folder per instance, so the machine-wide folder is never
 * touched: the trial counter in trial.dat and the refusal of keys that do not verify. Dispose
 * deletes the folder and ignores the case where nothing created it.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace TorleRel.Tests
{
    public class LicenseGateTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "torlerel-lic-" + Guid.NewGuid().ToString("N"));

        public void Dispose() { try { Directory.Delete(_folder, true); } catch (DirectoryNotFoundException) { } }

        [Fact]
        public void TrialCountsDownWithEachMigrationAndStopsAtZero()
        {
            var start = LicenseGate.Read(_folder);
            Assert.False(start.Licensed);
            Assert.Equal(LicenseGate.TrialAllowance, start.TrialRemaining);
            // With an allowance of 5, the remaining count goes 4, 3, 2, 1, 0 after each recorded
            // migration.
            for (int left = LicenseGate.TrialAllowance - 1; left >= 0; left--)
            {
                LicenseGate.RecordMigration(_folder);
                Assert.Equal(left, LicenseGate.Read(_folder).TrialRemaining);
            }
            // One record past zero: RecordMigration caps the stored count at the allowance, so the
            // remaining count stays 0 and does not go negative.
            LicenseGate.RecordMigration(_folder);
            var after = LicenseGate.Read(_folder);
            Assert.Equal(0, after.TrialRemaining);
            Assert.Equal(LicMode.Trial, after.Mode);
        }

        [Fact]
        public void MadeUpAndAlteredKeysAreRefused()
        {
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("TorleRel|ACME Corp|unlimited"));
            // 64 bytes is the length of a raw P-256 signature, but these are random, so
            // verification must fail.
            byte[] sig = new byte[64];
            new Random(7).NextBytes(sig);
            string madeUp = payload + "." + Convert.ToBase64String(sig);
            // Flipping the first byte gives a second, altered signature.
            sig[0] ^= 0xFF;
            string altered = payload + "." + Convert.ToBase64String(sig);

            // Every key, including a non-Base64 one and the empty string, must return false and
            // leave no license.key behind.
            foreach (string key in new[] { madeUp, altered, "not-a-key", "" })
            {
                Assert.False(LicenseGate.Activate(key, _folder));
                Assert.False(LicenseGate.Read(_folder).Licensed);
            }
            Assert.False(File.Exists(Path.Combine(_folder, "license.key")));
        }
    }
}
