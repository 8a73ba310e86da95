/*
 * Tests of the service as installed and run. The first test finds the installer by reflection and
 * checks its settings. The second starts the assembly under mono-service and drives it with
 * signals, USR1 to pause, USR2 to continue and TERM to stop, checking which commands run in each
 * state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace EvdaZa.Tests
{
    /// <summary>
    /// Installing and running the service
    /// </summary>
    public class ServiceTests : GuestTest
    {
        [Fact]
        public void TheInstallerRegistersTheService()
        {
            // installutil runs the installers marked RunInstaller(true)
            Type installerType = typeof(EvdaZa).Assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(System.ComponentModel.RunInstallerAttribute), false)
                .Cast<System.ComponentModel.RunInstallerAttribute>().Any(a => a.RunInstaller));
            // Activator.CreateInstance needs a public parameterless constructor on the installer
            // type.
            System.Configuration.Install.Installer installer = (System.Configuration.Install.Installer)Activator.CreateInstance(installerType);
            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            ServiceProcessInstaller process = installer.Installers.OfType<ServiceProcessInstaller>().Single();

            Assert.Equal(new EvdaZa().ServiceName, service.ServiceName);
            Assert.Equal("EvriDor HyperV Management", service.DisplayName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
        }

        [Fact]
        public void TheStartedServiceRunsCommandsUntilPausedOrStopped()
        {
            string lockFile = Path.Combine(machine, "lock");
            Process.Start("mono-service", "-l:" + lockFile + " " + typeof(EvdaZa).Assembly.Location).WaitForExit();
            // The lock file appears once the service runs and holds its process id, which the
            // signals below use.
            Assert.True(WaitFor(() => File.Exists(lockFile)));
            string pid = File.ReadAllText(lockFile).Trim();
            try
            {
                // a first round finds nothing to do, then the host leaves a command
                Thread.Sleep(6000);
                External("HCCommand", "1.0|changecomputername|1|computer-name=web01");
                Assert.True(WaitFor(() => Guest("LastHCCommand") == "1"));
                // The running service also sets the Guest value on to "on".
                Assert.Equal("on", Guest("on"));
                Assert.Equal(new[] { OldTaskTests.Rename }, Log());

                Signal("USR1", pid);
                Thread.Sleep(1000);
                External("HCCommand", "1.0|changecomputername|2|computer-name=web01");
                // Seven seconds after the pause, the second command has still not run.
                Thread.Sleep(7000);
                Assert.Equal("1", Guest("LastHCCommand"));

                Signal("USR2", pid);
                Assert.True(WaitFor(() => Guest("LastHCCommand") == "2"));
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the service running.
                Signal("TERM", pid);
            }
            Assert.True(WaitFor(() => !File.Exists(lockFile)));
        }

        private static void Signal(string signal, string pid)
        {
            Process.Start("kill", "-" + signal + " " + pid).WaitForExit();
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // The loop polls up to 150 times at 100 ms, about 15 seconds, then checks once more so
            // the result reflects the last state.
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
            return condition();
        }
    }
}
