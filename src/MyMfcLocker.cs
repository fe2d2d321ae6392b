/*
 * Exposes a license store to COM callers as plain structs. InitializeLicenseLocker creates a
 * static Locker that holds the loaded licenses, and every other public method uses that locker, so
 * initialization must come first. The other methods look licenses up by hash string, check them
 * (trial licenses also go through the locker's trial check) and copy them into LicenseValue
 * structs with fixed-size strings. Role flags given at initialization decide which license levels
 * the locker enables. A native function pointer can be registered to run whenever the locker
 * raises its update event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Zalnodor.LicenseLocker;

namespace MyMfcLicenseLocker
{
    /// <summary>
    /// COM contract; the ref parameters let native callers receive filled structs, the role flags
    /// and the count of returned licenses.
    /// </summary>
    [Guid("7eac07ca-4ec0-44f6-a759-3185487d8c0e")]
    public interface IMfcLocker
    {
        bool InitializeLicenseLocker(string Model , ref LicensePermission permit);
        int GetStartLicense(string hash, ref LicenseValue license);
        int ValidateLicense(LicenseValue license);
        LicenseValue[] GetLicenses(ref int size);
        void SetUpdateHandler(IntPtr handler);
        void ReleaseUpdateHandler();

        bool GetLoadUpgradeLicense();
        string GetLoadUpgradeLicenseFeatureName();
    }

    /// <summary>
    /// Flat copy of a license for marshaling; each ByValTStr string is embedded inline as a
    /// fixed-length character array, so longer values are truncated on the native side.
    /// </summary>
    [Guid("2e02fd87-6e67-4d27-96d3-c386e3320d46")]
    public struct LicenseValue
    {
        public int DaysRemaining;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 10)]

        public string DestinationCode;
        public bool IsTrial;
        public int Level;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]

        public string ModelName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]

        public string SoftwareId;
        public int TrialDaysCount;
        /// <summary>
        /// HashString is the key the public ValidateLicense uses to find the stored license again.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
        public string HashString;
    }

    /// <summary>
    /// Role flags; EnableValidLicenseLevel maps each license level to one of these fields.
    /// </summary>
    [Guid("b8662e6d-7bfe-4c52-b431-39810d9718f2")]
    public struct LicensePermission
    {
        public bool Engineer;
        public bool Service;
        public bool SystemOperator; 
        public bool Dealer;
        public bool Sample;
    };

    [ProgId("MyMfcLicenseLocker.MyMfcLocker")]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("fcf8e997-8c77-458f-90e1-8c5f1fefd69c")]
    public sealed class MyMfcLocker : IMfcLocker
    {
        /// <summary>
        /// Feature names that both upgrade methods look for among the upgrade licenses.
        /// </summary>
        private const string UpgradeFeatureNameD6 = "KWD-D6-L2";
        private const string UpgradeFeatureNameD6N = "KWD-D6N-L2";
        /// <summary>
        /// These fields are static, so every instance created through COM shares one locker, one
        /// permission set and one update handler, and the latest InitializeLicenseLocker call
        /// replaces them.
        /// </summary>
        private static Locker licenseLocker;
        private static LicensePermission permission;
        private static Action DoUpdateLicense;
        private static GCHandle gcHandle;

         /// <summary>
         /// Level is cast to int and SoftwareId is reduced to its Id string; GetHashString supplies
         /// the value used to look the license up later.
         /// </summary>
         private LicenseValue LicenseToLicenseValue(License license)
        {
            return new LicenseValue()
            {
                DaysRemaining = license.DaysRemaining,
                DestinationCode = license.DestinationCode,
                IsTrial = license.IsTrial,
                Level = (int)license.Level,
                ModelName = license.ModelName,
                SoftwareId = license.SoftwareId.Id,
                TrialDaysCount = license.TrialDaysCount,
                HashString = license.GetHashString()
            };
        }

         /// <summary>
         /// True only when the private ValidateLicense returns Success; a null license gives Unkown
         /// and so false.
         /// </summary>
         private bool IsBootableLicense(License license)
        {
            return ValidateLicense(license) == (int)LicenseErrorCode.Success;
        }

        /// <summary>
        /// Given to the locker as its enable delegate; a level not listed here, or one whose role
        /// flag was false at initialization, is rejected.
        /// </summary>
        private bool EnableValidLicenseLevel(LicenseLevel level)
        {

            switch (level)
            {
                case LicenseLevel.Developer:
                    return permission.Engineer;
                case LicenseLevel.MaintenanceENG:
                    return permission.Service;
                case LicenseLevel.SystemOperator:
                    return permission.SystemOperator;
                case LicenseLevel.Dealer:
                    return permission.Dealer;
                case LicenseLevel.Sample:
                    return permission.Sample;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Maps the locker's trial status to an error code. For example, a trial used on another
        /// machine gives TrialUpperLimit, and one past its days gives TrialOver.
        /// </summary>
        private int ValidateTrialLicense(License license)
        {
            if (license == null)
            {
                return (int)LicenseErrorCode.Unkown;
            }

            switch (licenseLocker.TrialValidate(license))
            {
                case TrialStatus.OK:
                    return (int)LicenseErrorCode.Success;
                case TrialStatus.OtherMachine:
                    return (int)LicenseErrorCode.TrialUpperLimit;
                case TrialStatus.OverDays:
                    return (int)LicenseErrorCode.TrialOver;
                default:
                    return (int)LicenseErrorCode.Unkown;
            }
        }

        /// <summary>
        /// A found non-trial license counts as valid with no further check; only trials go on to
        /// ValidateTrialLicense.
        /// </summary>
        private int ValidateLicense(License license)
        {
            if (license != null)
            {
                if (license.IsTrial)
                {
                    return ValidateTrialLicense(license);
                }
                return (int)LicenseErrorCode.Success;
            }
            return (int)LicenseErrorCode.Unkown;
        }

        /// <summary>
        /// permission is stored before the enable delegate is set, so the delegate reads the new
        /// flags. Load runs synchronously through Wait. Any exception, including a failed load
        /// wrapped in AggregateException, is swallowed and false is returned. The update event is
        /// subscribed only after a load that did not throw.
        /// </summary>
        public bool InitializeLicenseLocker(string Model , ref LicensePermission permit)
        {
            licenseLocker = new Locker(Model, false);
            var bLoad = false;
            permission = permit;
            licenseLocker.SetEnableDelegate(EnableValidLicenseLevel);

            try
            {
                var task = licenseLocker.Load();
                task.Wait();
                bLoad = task.Result;
                licenseLocker.UpdateLicense += licenseLocker_UpdateLicense;
            }
            catch (Exception)
            { }

            return bLoad;
        }
        /// <summary>
        /// Forwards the locker's update event to the registered native callback, if one is set; the
        /// sender and event arguments are not passed on.
        /// </summary>
        static void licenseLocker_UpdateLicense(object sender, LicenseChangeEventArgs e)
        {
            if(DoUpdateLicense != null)
            {
                DoUpdateLicense();
            }
        }

        /// <summary>
        /// Tries the license matching hash first, then the locker's auto-selected license. The ref
        /// struct is overwritten only when the chosen license is bootable. If neither is bootable,
        /// the caller's value is left as passed, and the returned code comes from the auto-selected
        /// license.
        /// </summary>
        public int GetStartLicense(string hash, ref LicenseValue license)
        {
            License useLicense = null;

            useLicense = licenseLocker.FindLicense(hash);

            if (IsBootableLicense(useLicense))
            {
                license = LicenseToLicenseValue(useLicense);
                return ValidateLicense(useLicense);
            }

            if (IsBootableLicense(licenseLocker.AutoSelectedLicense))
            {
                license = LicenseToLicenseValue(licenseLocker.AutoSelectedLicense); 
            }

            return ValidateLicense(licenseLocker.AutoSelectedLicense); 
        }

        /// <summary>
        /// The lookup before Load keeps the license object as it was before the reload. If the hash
        /// is gone after the reload, a non-trial license gives Unkown, while a trial is still
        /// checked through that earlier object. An exception from Load is not caught here and
        /// reaches the caller.
        /// </summary>
        public int ValidateLicense(LicenseValue license)
        {
            var targetLicense = licenseLocker.FindLicense(license.HashString);
            var task = licenseLocker.Load();
            task.Wait();
            if (!task.Result)
            {
                return (int)LicenseErrorCode.Unkown;
            }
            if (licenseLocker.FindLicense(license.HashString) == null)
            {
                if (license.IsTrial)
                {
                    return ValidateTrialLicense(targetLicense);
                }
                return (int)LicenseErrorCode.Unkown;
            }

            return ValidateLicense(targetLicense);
        }

        /// <summary>
        /// Copies every stored license; size is set to the store's count after the copy.
        /// </summary>
        public LicenseValue[] GetLicenses(ref int size)
        {
            List<LicenseValue> licenses = new List<LicenseValue>();
           
            foreach (var license in licenseLocker.Licenses)
	        {
                licenses.Add(LicenseToLicenseValue(license));
            } 
            size = licenseLocker.Licenses.Count;
            return licenses.ToArray();
        }

        public void SetUpdateHandler(IntPtr handler)
        {
            ReleaseUpdateHandler();
            DoUpdateLicense = (Action)Marshal.GetDelegateForFunctionPointer(handler, typeof(Action));
            // The GCHandle keeps the wrapper delegate reachable until ReleaseUpdateHandler frees
            // it. A second call frees the earlier handle first.
            gcHandle = GCHandle.Alloc(DoUpdateLicense, GCHandleType.Normal);
        }

        /// <summary>
        /// The handle is freed only when one is allocated; clearing DoUpdateLicense stops later
        /// update events from calling out.
        /// </summary>
        public void ReleaseUpdateHandler()
        {
            if (gcHandle.IsAllocated)
            {
                gcHandle.Free();
            }
            DoUpdateLicense = null;
        }

        /// <summary>
        /// The async load runs inside Task.Run and is blocked on with Wait, so the await resumes on
        /// a pool thread rather than on the caller's context. Returns true once any upgrade license
        /// has either feature name; string Equals here is ordinal and case-sensitive.
        /// </summary>
        public bool GetLoadUpgradeLicense()
        {
            var isSupportD6Upgrade = false;
            Task.Run(async () =>
            {
                var isLoaded = await licenseLocker.LoadUpgradeLicense();
                if (isLoaded)
                {
                    foreach (var license in licenseLocker.UpgradeLicenses)
                    {
                        if (license.FeatureName.Equals(UpgradeFeatureNameD6) || license.FeatureName.Equals(UpgradeFeatureNameD6N))
                        {
                            isSupportD6Upgrade = true;
                            break;
                        }
                    }
                }
                else
                {
                    isSupportD6Upgrade = false;
                }
            }).Wait();

            return isSupportD6Upgrade;
        }

        /// <summary>
        /// Same search as GetLoadUpgradeLicense, returning the first matching feature name, or an
        /// empty string when loading fails or nothing matches.
        /// </summary>
        public string GetLoadUpgradeLicenseFeatureName()
        {
            var resultFeatureName = "";
            Task.Run(async () =>
            {
                var isLoaded = await licenseLocker.LoadUpgradeLicense();
                if (isLoaded)
                {
                    foreach (var license in licenseLocker.UpgradeLicenses)
                    {
                        if (license.FeatureName.Equals(UpgradeFeatureNameD6) || license.FeatureName.Equals(UpgradeFeatureNameD6N))
                        {
                            resultFeatureName = license.FeatureName;
                            break;
                        }
                    }
                }
            }).Wait();

            return resultFeatureName;
        }
    }
}
