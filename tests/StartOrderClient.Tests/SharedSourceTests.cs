/*
 * Tests the FinestraRegistry and HostUtils classes directly. FinestraRegistry is expected to read
 * a value from SOFTWARE\LandeLio, or from a key the caller names, and return blank for a missing
 * value or key. HostUtils reads and rewrites a hosts file found under the working folder at
 * c:/windows/system32/drivers/etc. Parallel runs are switched off for the whole assembly, because
 * these tests change the working folder and share one registry store.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The hosts tests move the working folder and the registry is one store per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StartOrderClient.Tests
{
    public class FinestraRegistryTests
    {
        public FinestraRegistryTests()
        {
            // Uses the same registry store as the Station fixture.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "startorderclient-tests-registry"));
        }

        [Fact]
        public void ReadsLandeLioValuesAndGivesBlankForWhatIsMissing()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\LandeLio"))
            {
                key.SetValue("RLOGHOST", "store-17");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\OtherVendor"))
            {
                key.SetValue("RLOGHOST", "other-store");
            }
            FinestraSettings.FinestraRegistry reg = new FinestraSettings.FinestraRegistry();

            Assert.Equal("store-17", reg.getFinestraRegEntry("RLOGHOST"));
            Assert.Equal("other-store", reg.getFinestraRegEntry("RLOGHOST", @"SOFTWARE\OtherVendor"));
            // A missing value and a missing key both give an empty string, not null.
            Assert.Equal("", reg.getFinestraRegEntry("NOSUCHVALUE"));
            Assert.Equal("", reg.getFinestraRegEntry("RLOGHOST", @"SOFTWARE\NoSuchKey"));
        }
    }

    public class HostUtilsTests : IDisposable
    {
        private readonly string oldDir = Directory.GetCurrentDirectory();
        private readonly string etc;

        public HostUtilsTests()
        {
            string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // "c:" is a plain folder name here. HostUtils is expected to find the hosts file at
            // this path relative to the working folder.
            etc = Path.Combine(work, "c:", "windows", "system32", "drivers", "etc");
            Directory.CreateDirectory(etc);
            // The file holds a comment line, a tab-separated entry with two names, and a second
            // line for alias.example.
            File.WriteAllText(Path.Combine(etc, "hosts"),
                "# 10.1.1.1 commented.example\n" +
                "127.0.0.1 localhost\n" +
                "10.2.2.2\tpos.example alias.example\n" +
                "10.3.3.3 alias.example\n");
            // xUnit makes a new instance per test, so each test gets a fresh folder; Dispose
            // restores the old one.
            Directory.SetCurrentDirectory(work);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(oldDir);
        }

        [Fact]
        public void LooksUpNamesAfterTheFirstFieldAndSkipsComments()
        {
            HostMaint.HostUtils hosts = new HostMaint.HostUtils();

            Assert.Equal("10.2.2.2", hosts.getIPfromHostFile("pos.example"));
            Assert.Equal("", hosts.getIPfromHostFile("commented.example"));
            // Looking up an address finds nothing, because only the fields after the first are
            // names.
            Assert.Equal("", hosts.getIPfromHostFile("10.2.2.2"));
            Assert.True(hosts.checkExistanceInHostfile("alias.example"));
            Assert.False(hosts.checkExistanceInHostfile("commented.example"));
        }

        [Fact]
        public void ReplaceRewritesEveryMatchingLineKeepsBackupAndAppendsWhenNoneMatched()
        {
            HostMaint.HostUtils hosts = new HostMaint.HostUtils();
            string original = File.ReadAllText(Path.Combine(etc, "hosts"));

            // Every line naming alias.example gets the new address with a tab separator.
            // hosts.back keeps the file as it was before the rewrite.
            hosts.ReplaceIPbyHostname("alias.example", "10.9.9.9");

            Assert.Equal(original, File.ReadAllText(Path.Combine(etc, "hosts.back")));
            string[] lines = File.ReadAllLines(Path.Combine(etc, "hosts"));
            Assert.Equal(new[] {
                "# 10.1.1.1 commented.example",
                "127.0.0.1 localhost",
                "10.9.9.9\tpos.example alias.example",
                "10.9.9.9\talias.example" }, lines);

            // No line names new.example, so one line is appended, making five.
            hosts.ReplaceIPbyHostname("new.example", "10.4.4.4");

            Assert.Equal("10.4.4.4\tnew.example", File.ReadAllLines(Path.Combine(etc, "hosts"))[4]);
            Assert.Equal(5, File.ReadAllLines(Path.Combine(etc, "hosts")).Length);
        }

        [Fact]
        public void ResolvesTheFirstIPv4AddressAndBlankForNoName()
        {
            HostMaint.HostUtils hosts = new HostMaint.HostUtils();

            Assert.Equal("127.0.0.1", hosts.getIPbyHostname("localhost"));
            // An empty name gives an empty string.
            Assert.Equal("", hosts.getIPbyHostname(""));
        }
    }
}
