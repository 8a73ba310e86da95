using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// All tests share the guest's registry
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvdaZa.Tests
{
    /// <summary>
    /// Each test starts on a fresh guest: the KVP keys empty and a new stand-in machine
    /// </summary>
    public abstract class GuestTest
    {
        // the key paths RegistryEntry uses, so that Mono's registry shares its cached keys
        private const string subKeyExternal = "SOFTWARE\\Microsoft\\Virtual Machine\\External\\";
        private const string subKeyGuest = "SOFTWARE\\Microsoft\\Virtual Machine\\Guest\\";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own directory.
        /// </summary>
        protected readonly string machine = Path.Combine(Path.GetTempPath(), "evdaza-" + Guid.NewGuid().ToString("N"));

        protected GuestTest()
        {
            // false keeps the first run from throwing when the tree is missing. The registry
            // outlives tests, so values from the last one must go.
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\Microsoft\\Virtual Machine", false);
            Registry.LocalMachine.CreateSubKey(subKeyExternal).Close();
            Registry.LocalMachine.CreateSubKey(subKeyGuest).Close();
            Directory.CreateDirectory(machine);
            // Environment variables are process-wide, another reason tests must not run in
            // parallel.
            Environment.SetEnvironmentVariable("STANDIN_MACHINE", machine);
            // Event log entries are written as files under this test's "events" directory.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(machine, "events"));
        }

        protected void Nics(params string[] names)
        {
            // One card name per line, in the order the card list returns them.
            File.WriteAllLines(Path.Combine(machine, "nics"), names);
        }

        protected static void External(string name, object value)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(subKeyExternal, true);
            key.SetValue(name, value);
            key.Close();
        }

        protected static void Guest(string name, object value)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(subKeyGuest, true);
            key.SetValue(name, value);
            key.Close();
        }

        protected static string Guest(string name)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(subKeyGuest);
            // A missing value reads as "", which is what the asserts compare against.
            string value = key.GetValue(name, "").ToString();
            key.Close();
            return value;
        }

        /// <summary>
        /// The command lines the Windows tools' stand-ins were given
        /// </summary>
        protected string[] Log()
        {
            string log = Path.Combine(machine, "log");
            // No log file means no tool was run.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        protected static void RunJob()
        {
            using (EvdaZa service = new EvdaZa())
            {
                // Runs one round directly, without starting the service. The using disposes it.
                service.DoJob(null, null);
            }
        }
    }
}
