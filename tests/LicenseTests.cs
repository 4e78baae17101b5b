/*
 * Exercises the licence file helpers: parsing "~"-separated entry names, cleaning the version, id
 * and key fields, and writing, finding, listing and clearing flag files under a per-process
 * temporary root. It also checks that the debug switch follows its flag file, and that the version
 * answers fall back when nothing can be read.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using SOLNOTEC;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace Tests
{
    /// <summary>Points the driver's folders at one temporary folder for the whole test run.</summary>
    static class Folders
    {
        /// <summary>
        /// The process id is part of the folder name so that separate test runs do not share flag
        /// files.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "solnotec-tests-" + Environment.ProcessId);
        public static void Use() { SOLNOTECFile.root = Root; }
    }

    public class LicenseTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test sets the root before it runs.
        /// </summary>
        public LicenseTests() { Folders.Use(); }

        [Fact]
        public void ParseSplitsEntryNamesAndRejectsOthers()
        {
            SkuKey full = SOLNOTECLicenseFiles.parse("AB-12~Sku~Id7~1.2~Power");
            Assert.True(full.isEntry);
            Assert.Equal(("AB-12", "Sku", "Id7", "1.2", "Power"), (full.key, full.sku, full.id, full.version, full.bundle));
            SkuKey two = SOLNOTECLicenseFiles.parse("K~S");
            Assert.Equal(("K", "S", "", true), (two.key, two.sku, two.id, two.isEntry));
            // A key made only of spaces cleans to a value that parses back as an empty key.
            SkuKey blank = SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.fileKey("  ") + "~S");
            Assert.Equal("", blank.key);
            // Six fields are too many for an entry. Such a name is not an entry, and the whole
            // string is kept as its sku.
            SkuKey six = SOLNOTECLicenseFiles.parse("a~b~c~d~e~f");
            Assert.False(six.isEntry);
            Assert.Equal("a~b~c~d~e~f", six.sku);
            Assert.False(SOLNOTECLicenseFiles.parse("abc").isEntry);
        }

        [Fact]
        public void FieldsAreCleanedAndKeysChecked()
        {
            // fileVersion keeps only digits and dots, so " v1.2-beta3" becomes "1.23".
            Assert.Equal("1.23", SOLNOTECLicenseFiles.fileVersion(" v1.2-beta3"));
            // fileId keeps only letters and digits, and it is cut to 32 characters.
            Assert.Equal("ab12cd", SOLNOTECLicenseFiles.fileId("ab-12 cd"));
            Assert.Equal(32, SOLNOTECLicenseFiles.fileId(new string('a', 40)).Length);
            Assert.Equal("AB-12", SOLNOTECLicenseFiles.fileKey(" ab-12 "));
            // An underscore makes fileKey return the same invalid value as a key that is too long
            // (65 characters). An empty key gives something else.
            string invalid = SOLNOTECLicenseFiles.fileKey("ab_12");
            Assert.NotEqual("AB_12", invalid);
            Assert.Equal(invalid, SOLNOTECLicenseFiles.fileKey(new string('A', 65)));
            Assert.NotEqual(invalid, SOLNOTECLicenseFiles.fileKey(""));
            Assert.False(SOLNOTECLicenseFiles.isBundle("power"));
            Assert.Equal("", SOLNOTECLicenseFiles.bundleSku("none"));
        }

        [Fact]
        public void FlagsAreSetFoundAndCleared()
        {
            string folder = "flags-" + Guid.NewGuid().ToString("N");
            Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "Sku"));
            SOLNOTECLicenseFiles.writeFlag(folder, "Sku");
            // Writing the same flag a second time is allowed and still leaves one flag.
            SOLNOTECLicenseFiles.writeFlag(folder, "Sku");
            Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "Sku"));
            SOLNOTECLicenseFiles.delete(folder, "Sku");
            Assert.False(SOLNOTECLicenseFiles.flagExists(folder, "Sku"));

            // list and clearFolder match the files by the hidden pattern: with its stand-in, only the
            // file named by its digits.
            SOLNOTECLicenseFiles.writeFlag(folder, "Sku");
            SOLNOTECLicenseFiles.writeFlag(folder, c.sn(1257633528));
            Assert.Equal(new[] { c.sn(1257633528) }, SOLNOTECLicenseFiles.list(folder).ConvertAll(k => k.sku));
            SOLNOTECLicenseFiles.clearFolder(folder);
            Assert.Empty(SOLNOTECLicenseFiles.list(folder));
            // clearFolder removed only the file that matched the pattern. The plain "Sku" flag is
            // still there.
            Assert.True(SOLNOTECLicenseFiles.flagExists(folder, "Sku"));
        }

        [Fact]
        public void WithoutItsResourceTheVersionAndLicenceAnswersAreUnknown()
        {
            // The test assembly has no such resource, so the version comes back empty and
            // licenseRequired gives null, meaning unknown.
            Assert.Equal("", SOLNOTECLicenseFiles.driverVersion(typeof(SOLNOTECLicenseFiles).Assembly));
            Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(SOLNOTECLicenseFiles).Assembly));
        }

        [Fact(Timeout = 20000)]
        public async Task DebugSwitchFollowsItsFlagFile()
        {
            var assembly = typeof(LicenseTests).Assembly;
            string folder = c.sn(1257631906);
            int changes = 0;
            using var debug = new SOLNOTECDebugSwitch(assembly, "Test", false) { onChanged = _ => Interlocked.Increment(ref changes) };
            debug.Start();
            Assert.False(debug.isOn);
            SOLNOTECLicenseFiles.writeFlag(folder, assembly.GetName().Name);
            while (!debug.isOn) await Task.Delay(50);
            SOLNOTECLicenseFiles.delete(folder, assembly.GetName().Name);
            while (debug.isOn) await Task.Delay(50);
            // One change is counted for turning on and one for turning off.
            Assert.Equal(2, changes);
        }

        [Fact]
        public void HomeVersionWithoutAVersionInTheReplyFallsBack()
        {
            // The environment variable stands in for the console's reply. It contains no version,
            // so version() returns "".
            Environment.SetEnvironmentVariable("CRESTRON_CONSOLE_REPLY", "no version here");
            Assert.Equal("", SOLNOTECHomeVersion.version());
            // When the version is unknown, the third argument decides the answer: true here, and
            // false by default on the next line.
            Assert.True(SOLNOTECHomeVersion.atLeast(2, 7, true));
            Assert.False(SOLNOTECHomeVersion.atLeast(2, 7));
        }
    }
}
