/*
 * Tests of the older path, where the External value HCFlag holds a task number from 1 to 5 and the
 * task reads its inputs from the named External values listed in HCUtils. Each finished task n
 * writes "1" to the Guest value Config<n>. The constants hold the expected log lines and the
 * encrypted test password, and CommandTests reuses them.
 */
using System;
using Xunit;

namespace EvdaZa.Tests
{
    /// <summary>
    /// The tasks the hosting software asks for by number in HCFlag
    /// </summary>
    public class OldTaskTests : GuestTest
    {
        // 'S3cret!' encrypted as the README shows
        public const string Password = "QvQUEJ0rlAmqLvEQvq2ooB==";
        /// <summary>
        /// This is static readonly rather than const because the machine name is only known at run
        /// time, and the rename targets the current name.
        /// </summary>
        public static readonly string Rename = "wmic computersystem where name=" + Environment.MachineName + " call rename name=web01";
        public const string SetPassword = "net user administrator S3cret!";
        /// <summary>
        /// This line is logged each time the NIC names are listed, before any netsh call.
        /// </summary>
        public const string ListNics = "wmic nic where PhysicalAdapter=TRUE get NetConnectionID";
        public const string Restart = "shutdown /r /t 0 /f";

        [Fact]
        public void Task1RenamesAndRestarts()
        {
            External("HCFlag", "1");
            External("ComputerName", "web01");

            RunJob();

            // Task 1 restarts after the rename, and its Config1 value marks it done.
            Assert.Equal(new[] { Rename, Restart }, Log());
            Assert.Equal("Successful", Guest("HCStatus"));
            Assert.Equal("1", Guest("Config1"));
        }

        [Fact]
        public void Task2SetsTheDecryptedPassword()
        {
            External("HCFlag", "2");
            External("AdminPassword", Password);

            RunJob();

            Assert.Equal(new[] { SetPassword }, Log());
            Assert.Equal("1", Guest("Config2"));
        }

        /// <summary>
        /// No PrivatePrefferedDNS is set, so only the public NIC gets a dns call, and task 3 does
        /// not restart.
        /// </summary>
        [Fact]
        public void Task3SetsPublicOnTheFirstNicAndPrivateOnTheSecond()
        {
            Nics("Ethernet", "Internal");
            External("HCFlag", "3");
            External("PublicIPAddress", "203.0.113.5");
            External("PublicSubNetMask", "255.255.255.0");
            External("PublicDefaultGateWay", "203.0.113.1");
            External("PublicPrefferedDNS", "203.0.113.53");
            External("PrivateIPAddress", "10.0.0.5");
            External("PrivateSubNetMask", "255.0.0.0");
            External("PrivateDefaultGateWay", "10.0.0.1");

            RunJob();

            Assert.Equal(new[] {
                ListNics,
                "netsh interface ip set address name=Ethernet source=static addr=203.0.113.5 mask=255.255.255.0 gateway=203.0.113.1 gwmetric=1",
                "netsh interface ip set dns name=Ethernet source=static addr=203.0.113.53 register=primary",
                "netsh interface ip set address name=Internal source=static addr=10.0.0.5 mask=255.0.0.0 gateway=10.0.0.1 gwmetric=1" }, Log());
            Assert.Equal("1", Guest("Config3"));
        }

        [Fact]
        public void Task4RenamesSetsThePasswordAndRestarts()
        {
            External("HCFlag", "4");
            External("ComputerName", "web01");
            External("AdminPassword", Password);

            RunJob();

            // The order is rename, then password, then restart.
            Assert.Equal(new[] { Rename, SetPassword, Restart }, Log());
            Assert.Equal("1", Guest("Config4"));
        }

        /// <summary>
        /// With one NIC the private settings go on it, and the restart comes after the network
        /// step.
        /// </summary>
        [Fact]
        public void Task5AlsoSetsTheOnlyNic()
        {
            Nics("Ethernet");
            External("HCFlag", "5");
            External("ComputerName", "web01");
            External("AdminPassword", Password);
            External("PrivateIPAddress", "10.0.0.5");
            External("PrivateSubNetMask", "255.0.0.0");
            External("PrivateDefaultGateWay", "10.0.0.1");

            RunJob();

            Assert.Equal(new[] { Rename, SetPassword, ListNics,
                "netsh interface ip set address name=Ethernet source=static addr=10.0.0.5 mask=255.0.0.0 gateway=10.0.0.1 gwmetric=1",
                Restart }, Log());
            Assert.Equal("1", Guest("Config5"));
        }

        /// <summary>
        /// HCFlag still holds 2 on the second pass, yet net runs only once.
        /// </summary>
        [Fact]
        public void ATaskRunsOnce()
        {
            External("HCFlag", "2");
            External("AdminPassword", Password);

            RunJob();
            RunJob();

            Assert.Equal(new[] { SetPassword }, Log());
        }
    }
}
