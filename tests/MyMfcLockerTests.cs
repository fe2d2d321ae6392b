/*
 * Runs MyMfcLocker against the stub Locker, which reads licence XML from the folder named in
 * LICENSE_LOCKER_DIR. xUnit builds a new instance for each test, so each test points that variable
 * at its own empty temporary folder, and Dispose deletes the folder with its files. A test writes
 * licence files with Write and then calls InitializeLicenseLocker. It then reads a licence back
 * with Listed, through GetLicenses by its SoftwareId, or validates it. Record forges the trial
 * record that the stub keeps beside the licences.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Xunit;
using Zalnodor.LicenseLocker;

// MyMfcLocker keeps its state in static fields, and the licence folder is an environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MyMfcLicenseLocker.Tests
{
    public class MyMfcLockerTests : IDisposable
    {
        private readonly string folder = Directory.CreateTempSubdirectory().FullName;
        private readonly MyMfcLocker locker = new MyMfcLocker();
        private LicensePermission permit = new LicensePermission { Engineer = true, Service = true };

        public MyMfcLockerTests()
        {
            Environment.SetEnvironmentVariable("LICENSE_LOCKER_DIR", folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The name is both the file name and the SoftwareId, which is how Listed finds the licence
        /// again; a trialDays of 0 or less writes no trial attributes, which the stub reads as a
        /// full licence.
        /// </summary>
        private void Write(string name, string level = "Developer", string model = "M1", int trialDays = 0)
        {
            var trial = trialDays > 0 ? $" IsTrial=\"true\" TrialDaysCount=\"{trialDays}\"" : "";
            File.WriteAllText(Path.Combine(folder, name + ".xml"),
                $"<License ModelName=\"{model}\" Level=\"{level}\" DestinationCode=\"JP\" SoftwareId=\"{name}\"{trial} />");
        }

        /// <summary>
        /// Gives the default LicenseValue when no listed licence has that SoftwareId.
        /// </summary>
        private LicenseValue Listed(string softwareId)
        {
            int size = 0;
            return Array.Find(locker.GetLicenses(ref size), value => value.SoftwareId == softwareId);
        }

        /// <summary>
        /// Writes the record in the stub's layout, machine name then first-validation date, under
        /// the licence's hash plus .trial; with daysAgo 31 the stub counts 31 days used.
        /// </summary>
        private void Record(LicenseValue license, string machine, int daysAgo)
        {
            File.WriteAllLines(Path.Combine(folder, license.HashString + ".trial"),
                new[] { machine, DateTime.Today.AddDays(-daysAgo).ToString("yyyy-MM-dd") });
        }

        [Fact]
        public void InitializeLicenseLocker_NeedsALicenceOfTheModel()
        {
            Assert.False(locker.InitializeLicenseLocker("M1", ref permit));
            Write("other", model: "M2");
            Assert.False(locker.InitializeLicenseLocker("M1", ref permit));
            Write("a");
            Assert.True(locker.InitializeLicenseLocker("M1", ref permit));
        }

        [Fact]
        public void GetLicenses_ListsOnlyTheModelsLicencesOfPermittedLevels()
        {
            Write("developer");
            Write("service", level: "MaintenanceENG");
            Write("sample", level: "Sample");
            Write("other", model: "M2");
            // Sample is outside the permitted levels and other belongs to model M2, so two
            // licences remain.
            locker.InitializeLicenseLocker("M1", ref permit);

            int size = 0;
            var licenses = locker.GetLicenses(ref size);

            Assert.Equal(2, size);
            // Files load in ordinal name order (developer, other, sample, service), so the two
            // that pass keep that order.
            Assert.Equal(new[] { "developer", "service" }, Array.ConvertAll(licenses, value => value.SoftwareId));
            Assert.Equal((int)LicenseLevel.MaintenanceENG, licenses[1].Level);
        }

        [Fact]
        public void GetStartLicense_UsesTheHashedLicenceElseTheAutoSelectedOne()
        {
            // The stub auto-selects the first non-trial licence in file order, which is b.
            Write("a", trialDays: 30);
            Write("b");
            Write("c");
            locker.InitializeLicenseLocker("M1", ref permit);
            var license = new LicenseValue();

            Assert.Equal((int)LicenseErrorCode.Success, locker.GetStartLicense(Listed("c").HashString, ref license));
            Assert.Equal("c", license.SoftwareId);

            // A hash that matches no licence falls back to the auto-selected b.
            Assert.Equal((int)LicenseErrorCode.Success, locker.GetStartLicense("unknown", ref license));
            Assert.Equal("b", license.SoftwareId);

            // A record naming another machine fails a's trial, so the start licence falls back to
            // b, yet the code is still Success.
            Record(Listed("a"), "another-machine", 0);
            Assert.Equal((int)LicenseErrorCode.Success, locker.GetStartLicense(Listed("a").HashString, ref license));
            Assert.Equal("b", license.SoftwareId);
        }

        [Fact]
        public void ValidateLicense_ChecksTrialsAndLicencesThatAreGone()
        {
            Write("trial", trialDays: 30);
            Write("full");
            locker.InitializeLicenseLocker("M1", ref permit);
            var trial = Listed("trial");

            // The first validation writes the stub's record with today's date, so no day is used
            // and all 30 remain.
            Assert.Equal((int)LicenseErrorCode.Success, locker.ValidateLicense(trial));
            Assert.Equal(30, Listed("trial").DaysRemaining);
            Record(trial, "another-machine", 0);
            // The stub reports OtherMachine here, which comes back as TrialUpperLimit.
            Assert.Equal((int)LicenseErrorCode.TrialUpperLimit, locker.ValidateLicense(trial));
            Record(trial, Environment.MachineName, 31);
            // 31 days used is more than the 30 allowed, so the stub gives OverDays, returned as
            // TrialOver.
            Assert.Equal((int)LicenseErrorCode.TrialOver, locker.ValidateLicense(trial));

            var full = Listed("full");
            Assert.Equal((int)LicenseErrorCode.Success, locker.ValidateLicense(full));
            File.Delete(Path.Combine(folder, "full.xml"));
            // With full.xml deleted, the licence value still held by the test is no longer found
            // and gives Unkown.
            Assert.Equal((int)LicenseErrorCode.Unkown, locker.ValidateLicense(full));
        }

        [Fact]
        public void SetUpdateHandler_CallsTheHostWhenTheLicencesChange()
        {
            int calls = 0;
            Action changed = () => calls++;
            locker.SetUpdateHandler(Marshal.GetFunctionPointerForDelegate(changed));
            Write("a");
            locker.InitializeLicenseLocker("M1", ref permit);
            var license = Listed("a");

            locker.ValidateLicense(license);
            // The stub raises its change event only when the joined hashes of the loaded licences
            // differ from those of the previous load, so an unchanged folder gives no call.
            Assert.Equal(0, calls);
            Write("b");
            locker.ValidateLicense(license);
            Assert.Equal(1, calls);
            locker.ReleaseUpdateHandler();
            Write("c");
            locker.ValidateLicense(license);
            // After ReleaseUpdateHandler the new file c is not reported.
            Assert.Equal(1, calls);
            // Keeps the delegate reachable while its function pointer is registered.
            GC.KeepAlive(changed);
        }

        [Theory]
        [InlineData("KWD-D6-L2", true)]
        [InlineData("KWD-D6N-L2", true)]
        [InlineData("KWD-D5-L2", false)]
        [InlineData(null, false)]
        public void GetLoadUpgradeLicense_LooksForTheD6FeatureNames(string featureName, bool supported)
        {
            // The null case writes no upgrade file, so there is no upgrade licence and the feature
            // name is empty.
            if (featureName != null)
            {
                File.WriteAllText(Path.Combine(folder, "upgrade.xml"), $"<UpgradeLicense FeatureName=\"{featureName}\" />");
            }
            locker.InitializeLicenseLocker("M1", ref permit);

            Assert.Equal(supported, locker.GetLoadUpgradeLicense());
            Assert.Equal(supported ? featureName : "", locker.GetLoadUpgradeLicenseFeatureName());
        }
    }
}
