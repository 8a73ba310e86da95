/*
 * Tests of the command path. Each test writes a command of the form version|name|id|param=value
 * into the External value HCCommand, runs one DoJob pass, and checks the tool command lines from
 * Log() along with the Guest values LastHCCommand and HCStatus. List parameters are comma
 * separated, and their entries are matched by position. The expected lines reuse the OldTaskTests
 * constants, so both paths must make the same tool calls.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace EvdaZa.Tests
{
    /// <summary>
    /// The commands the hosting software leaves in HCCommand
    /// </summary>
    public class CommandTests : GuestTest
    {
        [Fact]
        public void ChangeComputerName()
        {
            External("HCCommand", "1.0|changecomputername|17|computer-name=web01");

            RunJob();

            Assert.Equal(new[] { OldTaskTests.Rename }, Log());
            // On success the command id is copied to LastHCCommand, and
            // ACommandIdAlreadyDoneIsSkipped shows that the same id is not run again.
            Assert.Equal("17", Guest("LastHCCommand"));
            Assert.Equal("Successful", Guest("HCStatus"));
        }

        /// <summary>
        /// The second row checks that a password holding a double quote reaches net as one argument
        /// with the quote kept, which relies on quote() in MachineSettings.
        /// </summary>
        [Theory]
        [InlineData(OldTaskTests.Password, "S3cret!")]
        [InlineData("xaI5VhdiN/XXkPkr/gYisw==", "pa\"ss")]
        public void ChangeAdminPassword(string encrypted, string password)
        {
            External("HCCommand", "1.0|changeadminpassword|18|admin-password=" + encrypted);

            RunJob();

            // The command carries only the password, so the user name administrator comes from the
            // service.
            Assert.Equal(new[] { "net user administrator " + password }, Log());
        }

        [Fact]
        public void SetIPAddressesPutsPrivateOnTheOnlyNic()
        {
            Nics("Ethernet");
            External("HCCommand", "1.0|setipaddresses|19|private-ipaddresses=10.0.0.5,10.0.0.6|private-subnetmasks=255.0.0.0,255.255.0.0"
                + "|private-defaultgateways=10.0.0.1|private-preferreddns=10.0.0.2,10.0.0.3");

            RunJob();

            Assert.Equal(new[] {
                OldTaskTests.ListNics,
                "netsh interface ip set address name=Ethernet source=static addr=10.0.0.5 mask=255.0.0.0 gateway=10.0.0.1 gwmetric=1",
                "netsh interface ip add address name=Ethernet addr=10.0.0.6 mask=255.255.0.0",
                "netsh interface ip set dns name=Ethernet source=static addr=10.0.0.2 register=primary",
                "netsh interface ip add dns name=Ethernet addr=10.0.0.3 index=2" }, Log());
        }

        [Fact]
        public void SetupVMConfig()
        {
            Nics("Ethernet", "Internal");
            External("HCCommand", "1.0|setupvmconfig|20|computer-name=web01|admin-password=" + OldTaskTests.Password
                + "|public-ipaddresses=203.0.113.5|public-subnetmasks=255.255.255.0|public-defaultgateways=203.0.113.1"
                + "|private-ipaddresses=10.0.0.5|private-subnetmasks=255.0.0.0");

            RunJob();

            // Public settings go to the first listed NIC and private ones to the second. No DNS
            // and no private gateway are given, so no dns call and no gateway clause appear, and
            // no restart follows the rename.
            Assert.Equal(new[] {
                OldTaskTests.Rename, OldTaskTests.SetPassword, OldTaskTests.ListNics,
                "netsh interface ip set address name=Ethernet source=static addr=203.0.113.5 mask=255.255.255.0 gateway=203.0.113.1 gwmetric=1",
                "netsh interface ip set address name=Internal source=static addr=10.0.0.5 mask=255.0.0.0" }, Log());
        }

        /// <summary>
        /// The rows cover a public address on the first NIC, a private one on the second, and a
        /// private one on the only NIC.
        /// </summary>
        [Theory]
        [InlineData("true", "Ethernet,Internal", "Ethernet")]
        [InlineData("false", "Ethernet,Internal", "Internal")]
        [InlineData("false", "Ethernet", "Ethernet")]
        public void AddVMIPAddressGoesToThePublicOrPrivateNic(string isPublic, string nics, string nic)
        {
            Nics(nics.Split(','));
            External("HCCommand", "1.0|addvmipaddress|21|ipaddress=10.0.0.7,10.0.0.8|netmask=255.0.0.0,255.0.0.0|gateway=,10.0.0.1|ispublicipaddress=" + isPublic);

            RunJob();

            Assert.Equal(new[] {
                OldTaskTests.ListNics,
                "netsh interface ip add address name=" + nic + " addr=10.0.0.7 mask=255.0.0.0",
                "netsh interface ip add address name=" + nic + " addr=10.0.0.8 mask=255.0.0.0 gateway=10.0.0.1 gwmetric=1" }, Log());
        }

        [Fact]
        public void RemoveVMIPAddress()
        {
            Nics("Ethernet", "Internal");
            External("HCCommand", "1.0|removevmipaddress|22|ipaddress=10.0.0.7,10.0.0.8|ispublicipaddress=false");

            RunJob();

            // Each address is deleted in its own call, without a mask, on the private NIC.
            Assert.Equal(new[] {
                OldTaskTests.ListNics,
                "netsh interface ip delete address name=Internal addr=10.0.0.7",
                "netsh interface ip delete address name=Internal addr=10.0.0.8" }, Log());
        }

        [Fact]
        public void RestartsWhenRequired()
        {
            External("HCCommand", "1.0|changecomputername|23|computer-name=web01|restart-required=true");

            RunJob();

            // restart-required=true adds the restart after the command's own step.
            Assert.Equal(new[] { OldTaskTests.Rename, OldTaskTests.Restart }, Log());
        }

        [Fact]
        public void AToolErrorIsReportedAsAWarning()
        {
            External("HCCommand", "1.0|changecomputername|24|computer-name=web01");
            // the stand-ins fail without a machine to act on
            Environment.SetEnvironmentVariable("STANDIN_MACHINE", null);

            RunJob();

            // A tool exiting with a nonzero code makes runTool throw, and the failure leaves
            // HCStatus UnSuccessful and LastHCCommand unset.
            Assert.Equal("UnSuccessful", Guest("HCStatus"));
            Assert.Equal("", Guest("LastHCCommand"));
            // GuestTest points MONO_EVENTLOG_TYPE at the events folder of the machine, so the log
            // entries are read from the files there. The entry has instance id 234 and holds the
            // tool's output.
            string events = string.Concat(Directory.GetFiles(Path.Combine(machine, "events"), "*", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.Contains("InstanceID: 234", events);
            Assert.Contains("STANDIN_MACHINE is not set", events);
        }

        /// <summary>
        /// Each row fails before any tool runs.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("not a password")]
        [InlineData("9XrBwTqq7OI0VFBU/FHtjA==")] // encrypted under another key
        public void APasswordThatDoesNotDecryptIsUnsuccessful(string password)
        {
            External("HCCommand", "1.0|changeadminpassword|25|admin-password=" + password);

            RunJob();

            Assert.Empty(Log());
            Assert.Equal("UnSuccessful", Guest("HCStatus"));
        }

        [Fact]
        public void ACommandIdAlreadyDoneIsSkipped()
        {
            // The id matches LastHCCommand, so the command is taken as done and nothing runs.
            Guest("LastHCCommand", "26");
            External("HCCommand", "1.0|changecomputername|26|computer-name=web01");

            RunJob();

            Assert.Empty(Log());
        }

        /// <summary>
        /// The first row has fewer than the three fields ParseCommand needs, and the second has a
        /// parameter without '='. ParseCommand returns false for both.
        /// </summary>
        [Theory]
        [InlineData("1.0|changecomputername")]
        [InlineData("1.0|changecomputername|27|computer-name")]
        public void ACommandThatDoesNotParseIsSkipped(string command)
        {
            External("HCCommand", command);

            RunJob();

            Assert.Empty(Log());
            Assert.Equal("", Guest("LastHCCommand"));
        }
    }
}
