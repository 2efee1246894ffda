/*
 * Checks whether the file of the assembly that defines EntityVehicle is exactly the expected
 * build, by comparing the lowercase hex form of its SHA-256 hash with a fixed value.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace SELREFEN.Workmaster
{
    internal static class RuntimeBuildGuard
    {
        private const string SupportedAssemblySha256 =
            "a9b83757764db03733d994a2e4453c88793b88adb303fb1d072da5bf517bd038";

        internal static bool ExactBuildMatches()
        {
            string location = typeof(EntityVehicle).Assembly.Location;
            // An empty location or a missing file counts as a mismatch instead of throwing.
            if (string.IsNullOrWhiteSpace(location) || !File.Exists(location))
            {
                return false;
            }

            using (FileStream stream = File.OpenRead(location))
            using (SHA256 sha256 = SHA256.Create())
            {
                // BitConverter yields uppercase pairs joined by dashes, such as "0A-FF"; stripping
                // the dashes and lowercasing gives "0aff", the form the ordinal comparison needs.
                string computed = BitConverter.ToString(sha256.ComputeHash(stream))
                    .Replace("-", string.Empty)
                    .ToLowerInvariant();
                return string.Equals(computed, SupportedAssemblySha256, StringComparison.Ordinal);
            }
        }
    }
}
