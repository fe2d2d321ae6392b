// Stands in for the maker's licence library Zalnodor.LicenseLocker, which no registry serves.
// Licences are XML files in one folder (LICENSE_LOCKER_DIR, else LicenseLocker under the
// machine's common application data): <License ModelName="..." Level="Developer"
// DestinationCode="..." SoftwareId="..." IsTrial="true" TrialDaysCount="30" /> for a licence,
// <UpgradeLicense FeatureName="..." /> for an upgrade licence.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace Zalnodor.LicenseLocker
{
    public class Locker
    {
        private readonly string model;
        private Func<LicenseLevel, bool> enable = level => true;
        private string loadedHashes;

        public Locker(string model, bool unused)
        {
            this.model = model;
        }

        public static string Folder => Environment.GetEnvironmentVariable("LICENSE_LOCKER_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "LicenseLocker");

        public List<License> Licenses { get; private set; } = new List<License>();

        public License AutoSelectedLicense { get; private set; }

        public List<UpgradeLicense> UpgradeLicenses { get; private set; } = new List<UpgradeLicense>();

        public event EventHandler<LicenseChangeEventArgs> UpdateLicense;

        public void SetEnableDelegate(Func<LicenseLevel, bool> enableLevel)
        {
            enable = enableLevel;
        }

        private static IEnumerable<XElement> Read(string name)
        {
            var files = Directory.Exists(Folder) ? Directory.GetFiles(Folder, "*.xml") : new string[0];
            return files.OrderBy(file => file, StringComparer.Ordinal).Select(XElement.Load).Where(x => x.Name == name);
        }

        public Task<bool> Load()
        {
            Licenses = Read("License").Select(x => new License
            {
                ModelName = (string)x.Attribute("ModelName"),
                Level = (LicenseLevel)Enum.Parse(typeof(LicenseLevel), (string)x.Attribute("Level")),
                DestinationCode = (string)x.Attribute("DestinationCode"),
                SoftwareId = new SoftwareId { Id = (string)x.Attribute("SoftwareId") },
                IsTrial = (bool?)x.Attribute("IsTrial") ?? false,
                TrialDaysCount = (int?)x.Attribute("TrialDaysCount") ?? 0,
            }).Where(license => license.ModelName == model && enable(license.Level)).ToList();
            foreach (var license in Licenses)
            {
                license.TrialRecordPath = Path.Combine(Folder, license.GetHashString() + ".trial");
            }
            AutoSelectedLicense = Licenses.FirstOrDefault(license => !license.IsTrial) ?? Licenses.FirstOrDefault();

            var hashes = string.Join(",", Licenses.Select(license => license.GetHashString()));
            if (loadedHashes != null && hashes != loadedHashes)
            {
                UpdateLicense?.Invoke(this, new LicenseChangeEventArgs());
            }
            loadedHashes = hashes;
            return Task.FromResult(Licenses.Count > 0);
        }

        public License FindLicense(string hash)
        {
            return Licenses.FirstOrDefault(license => license.GetHashString() == hash);
        }

        public TrialStatus TrialValidate(License license)
        {
            if (!File.Exists(license.TrialRecordPath))
            {
                File.WriteAllLines(license.TrialRecordPath, new[] { Environment.MachineName, DateTime.Today.ToString("yyyy-MM-dd") });
            }
            if (File.ReadAllLines(license.TrialRecordPath)[0] != Environment.MachineName)
            {
                return TrialStatus.OtherMachine;
            }
            return license.DaysUsed() > license.TrialDaysCount ? TrialStatus.OverDays : TrialStatus.OK;
        }

        public Task<bool> LoadUpgradeLicense()
        {
            UpgradeLicenses = Read("UpgradeLicense").Select(x => new UpgradeLicense { FeatureName = (string)x.Attribute("FeatureName") }).ToList();
            return Task.FromResult(UpgradeLicenses.Count > 0);
        }
    }
}
