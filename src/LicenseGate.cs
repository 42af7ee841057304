using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TorleRel
{
    /// <summary>
    /// The licence and trial gate. Unlicensed, a machine has a small trial allowance of
    /// migrations, counted in a file under the machine-wide application data folder. A licence
    /// key is "payload.signature" (Base64), valid only when the ECDSA P-256 signature over the
    /// payload verifies against the public key below; the private half is not part of this
    /// program.
    /// </summary>
    internal sealed class LicenseGate
    {
        internal const int TrialAllowance = 5;
        private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMwY5vXS+0ey6yKACKe4hxsbPjKiSvmTDE2EfUjBByj9AyUwa5OWp4Nk7lmkPT2B5R3Dl12FODVpOFEeEDExhRQ==";
        private static readonly string MachineFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TorleRel");

        public LicMode Mode { get; private set; }
        public bool Licensed { get { return Mode == LicMode.Licensed; } }
        public int TrialRemaining { get; private set; }

        public static LicenseGate Read() { return Read(MachineFolder); }
        public static void RecordMigration() { RecordMigration(MachineFolder); }
        /// <summary>Stores the key and returns true when it is valid; else nothing changes.</summary>
        public static bool Activate(string key) { return Activate(key, MachineFolder); }

        internal static LicenseGate Read(string folder)
        {
            string key = ReadText(Path.Combine(folder, "license.key"));
            int used;
            if (!int.TryParse(ReadText(Path.Combine(folder, "trial.dat")), out used) || used < 0) used = 0;
            return new LicenseGate
            {
                Mode = IsValidKey(key) ? LicMode.Licensed : LicMode.Trial,
                TrialRemaining = Math.Max(0, TrialAllowance - used)
            };
        }

        internal static void RecordMigration(string folder)
        {
            int used = TrialAllowance - Read(folder).TrialRemaining;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "trial.dat"), Math.Min(TrialAllowance, used + 1).ToString());
        }

        internal static bool Activate(string key, string folder)
        {
            key = (key ?? "").Trim();
            if (!IsValidKey(key)) return false;
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "license.key"), key);
            return true;
        }

        private static bool IsValidKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            string[] parts = key.Trim().Split('.');
            if (parts.Length != 2) return false;
            try
            {
                byte[] payload = Convert.FromBase64String(parts[0]);
                byte[] signature = Convert.FromBase64String(parts[1]);
                using (ECDsa ec = ECDsa.Create())
                {
                    ec.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
                    return ec.VerifyData(payload, signature, HashAlgorithmName.SHA256)
                           && Encoding.UTF8.GetString(payload).StartsWith("TorleRel|", StringComparison.Ordinal);
                }
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static string ReadText(string path)
        {
            try { return File.Exists(path) ? File.ReadAllText(path).Trim() : ""; }
            catch (IOException) { return ""; }
            catch (UnauthorizedAccessException) { return ""; }
        }
    }
}
