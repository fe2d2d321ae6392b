// Stands in for the maker's licence library Zalnodor.LicenseLocker, which no registry serves:
// the licence types, with only the members that MyMfcLocker uses.
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Zalnodor.LicenseLocker
{
    public enum LicenseLevel { Developer, MaintenanceENG, SystemOperator, Dealer, Sample }

    public enum TrialStatus { OK, OtherMachine, OverDays }

    public enum LicenseErrorCode { Success, TrialUpperLimit, TrialOver, Unkown }

    public class LicenseChangeEventArgs : EventArgs { }

    public class SoftwareId
    {
        public string Id { get; set; }
    }

    public class UpgradeLicense
    {
        public string FeatureName { get; set; }
    }

    public class License
    {
        public string ModelName { get; set; }
        public LicenseLevel Level { get; set; }
        public string DestinationCode { get; set; }
        public SoftwareId SoftwareId { get; set; }
        public bool IsTrial { get; set; }
        public int TrialDaysCount { get; set; }

        /// <summary>The trial record: this machine's name and the day of the first validation.</summary>
        internal string TrialRecordPath { get; set; }

        public int DaysRemaining => IsTrial ? Math.Max(0, TrialDaysCount - DaysUsed()) : 0;

        internal int DaysUsed()
        {
            return File.Exists(TrialRecordPath)
                ? (DateTime.Today - DateTime.ParseExact(File.ReadAllLines(TrialRecordPath)[1], "yyyy-MM-dd", CultureInfo.InvariantCulture)).Days
                : 0;
        }

        /// <summary>48 hex digits of the SHA-256 of the licence's content.</summary>
        public string GetHashString()
        {
            var content = string.Join("|", ModelName, Level, DestinationCode, SoftwareId.Id, IsTrial, TrialDaysCount);
            using (var sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(content)), 0, 24).Replace("-", "");
            }
        }
    }
}
