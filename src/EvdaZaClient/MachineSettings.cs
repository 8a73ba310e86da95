using System;
using System.Collections;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace EvdaZa
{
    /// <summary>
    /// MachineSettings is the class used to change the settings of this machine
    /// The changes are made with the tools that come with Windows
    /// </summary>
    class MachineSettings
    {
        #region Computer

        public void changeComputerName(string name)
        {
            // The machine is picked by its current name. The new name is quoted so that spaces or
            // quotes reach wmic as one argument.
            runTool("wmic", "computersystem where name=\"" + Environment.MachineName + "\" call rename name=" + quote(name));
        }

        public void changeAdminPassword(string user, string password)
        {
            // The password is quoted so that the argument net reads is the password unchanged;
            // pa"ss arrives as pa"ss.
            runTool("net", "user " + user + " " + quote(password));
        }

        public void restartComputer()
        {
            // /r restarts, /t 0 skips the delay and /f closes running programs without asking.
            runTool("shutdown", "/r /t 0 /f");
        }

        #endregion

        #region Network cards

        /// <summary>
        /// Used to list the physical network cards
        /// </summary>
        /// <returns>The connection names, the external card first and then the internal one</returns>
        public ArrayList getPysicalNICNames()
        {
            ArrayList names = new ArrayList();
            // The output keeps wmic's order, with nothing sorted. Callers rely on that order for
            // the external card and the internal one.
            string[] lines = runTool("wmic", "nic where PhysicalAdapter=TRUE get NetConnectionID").Split('\n');
            // The first line is the header
            for (int i = 1; i < lines.Length; i++)
            {
                // Trim drops the '\r' left by splitting on '\n'. Cards with no connection name
                // print blank lines, which are skipped.
                if (!string.IsNullOrEmpty(lines[i].Trim()))
                {
                    names.Add(lines[i].Trim());
                }
            }
            return names;
        }

        /// <summary>
        /// Sets the addresses, gateway and DNS servers of a network card
        /// </summary>
        public void ChangePhysicalNICTCPIPSettings(string nic, string[] ips, string[] masks, string[] gateways, string[] dns)
        {
            // All four arrays must have at least one entry, and masks at least as many as ips.
            // Only gateways[0] is ever used.
            if (!string.IsNullOrEmpty(ips[0]))
            {
                // "set address" replaces every address on the card, so it must run before the adds
                // below or it would wipe them.
                string arguments = "interface ip set address name=\"" + nic + "\" source=static addr=" + ips[0] + " mask=" + masks[0];
                if (!string.IsNullOrEmpty(gateways[0]))
                {
                    arguments += " gateway=" + gateways[0] + " gwmetric=1";
                }
                runTool("netsh", arguments);
            }

            // If ips[0] is empty the card keeps its old addresses and these are added to them.
            for (int i = 1; i < ips.Length; i++)
            {
                if (!string.IsNullOrEmpty(ips[i]))
                {
                    runTool("netsh", "interface ip add address name=\"" + nic + "\" addr=" + ips[i] + " mask=" + masks[i]);
                }
            }

            if (!string.IsNullOrEmpty(dns[0]))
            {
                // "set dns" replaces the DNS list. The adds that follow append to it.
                runTool("netsh", "interface ip set dns name=\"" + nic + "\" source=static addr=" + dns[0] + " register=primary");
            }
            for (int i = 1; i < dns.Length; i++)
            {
                if (!string.IsNullOrEmpty(dns[i]))
                {
                    // index is the server's place in the list: dns[1] goes to index 2, dns[2] to
                    // index 3.
                    runTool("netsh", "interface ip add dns name=\"" + nic + "\" addr=" + dns[i] + " index=" + (i + 1));
                }
            }
        }

        /// <summary>
        /// Adds addresses to a network card
        /// </summary>
        public void AddIPAddress(string nic, string[] ips, string[] masks, string[] gateways)
        {
            for (int i = 0; i < ips.Length; i++)
            {
                if (!string.IsNullOrEmpty(ips[i]))
                {
                    string arguments = "interface ip add address name=\"" + nic + "\" addr=" + ips[i] + " mask=" + masks[i];
                    // gateways may be shorter than ips, and an empty entry adds the address with
                    // no gateway.
                    if (i < gateways.Length && !string.IsNullOrEmpty(gateways[i]))
                    {
                        arguments += " gateway=" + gateways[i] + " gwmetric=1";
                    }
                    runTool("netsh", arguments);
                }
            }
        }

        /// <summary>
        /// Removes addresses from a network card
        /// </summary>
        public void DeleteIPAddress(string nic, string[] ips)
        {
            foreach (string ip in ips)
            {
                if (!string.IsNullOrEmpty(ip))
                {
                    runTool("netsh", "interface ip delete address name=\"" + nic + "\" addr=" + ip);
                }
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Quotes an argument so that the tool reads it whole, quotes and backslashes included
        /// </summary>
        private static string quote(string argument)
        {
            // A quote is escaped and the backslashes before it are doubled. x\" becomes x\\\", so
            // the tool still reads one backslash and one quote.
            argument = Regex.Replace(argument, "(\\\\*)\"", "$1$1\\\"");
            // Trailing backslashes are doubled because the closing quote follows them. dir\
            // becomes "dir\\". Other backslashes are left alone.
            return "\"" + Regex.Replace(argument, "(\\\\+)$", "$1$1") + "\"";
        }

        /// <summary>
        /// Runs a Windows tool and waits for it to end
        /// </summary>
        /// <returns>What the tool printed; throws if it fails</returns>
        private string runTool(string tool, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(tool, arguments);
            // Redirecting output requires UseShellExecute to be false.
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;

            using (Process process = Process.Start(startInfo))
            {
                // Standard error is appended after standard output. Both go into the exception
                // text or the return value.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Any non-zero exit code counts as a failure, whatever the tool printed.
                if (process.ExitCode != 0)
                {
                    throw new Exception(tool + " failed: " + output);
                }
                return output;
            }
        }

        #endregion
    }
}
