// Does the part of the MFC program that loads MyMfcLocker through COM: it calls each member of
// IMfcLocker once, as that host does, and prints what each gives.
using System;
using System.Linq;
using System.Runtime.InteropServices;
using MyMfcLicenseLocker;
using Zalnodor.LicenseLocker;

if (args.Length < 2)
{
    Console.Error.WriteLine("usage: MODEL LEVELS [HASH], LEVELS comma-separated from Engineer,Service,SystemOperator,Dealer,Sample");
    return 1;
}
// Held as object so that, if LicensePermission is a value type, each SetValue below changes this
// one boxed copy; the cast after the loop takes the filled value out.
object boxed = new LicensePermission();
// Each comma-separated name must match a public field of LicensePermission exactly, or GetField
// gives null and an ArgumentException stops the run; "Engineer,Dealer" sets just those two to
// true.
foreach (var level in args[1].Split(','))
{
    (typeof(LicensePermission).GetField(level) ?? throw new ArgumentException("unknown level " + level)).SetValue(boxed, true);
}
var permit = (LicensePermission)boxed;

Action changed = () => Console.WriteLine("UpdateHandler: the licences changed");
var locker = new MyMfcLocker();
locker.SetUpdateHandler(Marshal.GetFunctionPointerForDelegate(changed));
var loaded = locker.InitializeLicenseLocker(args[0], ref permit);
Console.WriteLine($"InitializeLicenseLocker: {loaded}" + (loaded ? "" : " (nothing was loaded)"));

int size = 0;
var licenses = locker.GetLicenses(ref size);
Console.WriteLine($"GetLicenses: size {size}");
foreach (var license in licenses)
{
    Console.WriteLine("  " + Show(license));
}

var start = new LicenseValue();
// Without a third argument an empty hash is passed; the int result is cast to LicenseErrorCode to
// print its name.
Console.WriteLine($"GetStartLicense: {(LicenseErrorCode)locker.GetStartLicense(args.Length > 2 ? args[2] : "", ref start)}");
Console.WriteLine("  " + Show(start));
Console.WriteLine($"ValidateLicense: {(LicenseErrorCode)locker.ValidateLicense(start)}");
Console.WriteLine($"GetLoadUpgradeLicense: {locker.GetLoadUpgradeLicense()}");
Console.WriteLine($"GetLoadUpgradeLicenseFeatureName: \"{locker.GetLoadUpgradeLicenseFeatureName()}\"");
locker.ReleaseUpdateHandler();
// Keeps the delegate reachable until after ReleaseUpdateHandler, since its function pointer alone
// does not stop the garbage collector from collecting it.
GC.KeepAlive(changed);
return 0;

// Lists every public field of a licence as name=value by reflection.
static string Show(LicenseValue license) =>
    string.Join(", ", typeof(LicenseValue).GetFields().Select(field => $"{field.Name}={field.GetValue(license)}"));
