/*
 * Runs as a Windows service that polls registry values in the virtual machine's External and Guest
 * subkeys, and applies the machine settings they ask for: computer name, administrator password,
 * and TCP/IP addresses on physical network adapters. CronInstaller registers the service for
 * installutil under LocalSystem with automatic start. Each timer tick calls DoJob, which runs two
 * passes in fixed order. The first pass handles a numeric HCFlag that is marked done through a
 * per-flag Config value. The second pass handles a parsed command that is skipped when its ID
 * matches the last one stored. Both passes report through an HCStatus value and may restart the
 * machine, and the one-shot timer is rearmed only after both passes return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.ServiceProcess;
using System.Collections;
using System.Management;
using System.Management.Instrumentation;
using System.Security.Principal;
using System.Security.Permissions;
using System.Timers;
using System.Diagnostics.Eventing.Reader;
using System.Configuration.Install;

namespace EvdaZa
{
    /// <summary>
    /// Contains instructions for how to respond when a component is installed using 
    /// a Windows Installer. To install your service using installutil, you must have 
    /// RunInstallerAttribute defined as true for your service's installer. 
    /// </summary> 
    [System.ComponentModel.RunInstaller(true)]
    public class CronInstaller : Installer
    {
        /// <summary>
        /// Decides which account the installed service process runs under; it is configured for
        /// LocalSystem in the constructor.
        /// </summary>
        private System.ServiceProcess.ServiceProcessInstaller processInstaller;
        /// <summary>
        /// Carries the service name, start mode and the texts shown to administrators; its
        /// ServiceName is the key the service control manager uses to find EvdaZa.
        /// </summary>
        private System.ServiceProcess.ServiceInstaller serviceInstaller;

        /// <summary>
        /// Public Constructor for CronInstaller.
        /// - Put all of your Initialization code here.
        /// </summary>
        public CronInstaller()
        {
            // Both installers are created before any property is set, because the constructor
            // configures each one and then adds both to Installers.
            this.processInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller = new System.ServiceProcess.ServiceInstaller();

            // Service will run under system account 
            this.processInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;

            // Service will have Start Type of Automatic
            // Manual, the person must start it manually. Automatic, it starts automatically when the computer is restarted
            this.serviceInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;

            // ServiceName must equal those on ServiceBase derived classes.
            this.serviceInstaller.ServiceName = "EvdaZa";
            // Description and DisplayName are only what administrators see in the Services
            // console; renaming them does not affect how the service is located, which goes by
            // ServiceName.
            this.serviceInstaller.Description = "This service is used to perform virtual machine management tasks.";
            this.serviceInstaller.DisplayName = "EvriDor HyperV Management";

            // Add installer to collection. Order does not matter here. 
            this.Installers.Add(this.serviceInstaller);
            // Registering both child installers lets installutil create the service entry and its
            // account settings together on install, and remove them together on uninstall.
            this.Installers.Add(this.processInstaller);
        }
    }

    /// <summary>
    /// Windows service whose only working state is one timer and one event log, both created in
    /// InitializeComponent. InitializeComponent also sets CanPauseAndContinue, so the control
    /// manager will deliver Pause and Continue requests to OnPause and OnContinue.
    /// </summary>
    public class EvdaZa : System.ServiceProcess.ServiceBase
    {
        #region Fields and Constructors

        /// <summary>
        /// One-shot timer shared by OnStart, OnStop, OnPause, OnContinue and DoJob; it is created
        /// in InitializeComponent and configured in OnStart, so it is non-null in every handler.
        /// </summary>
        private System.Timers.Timer _generalTimer = null;
        /// <summary>
        /// Must equal the ServiceName given to the installer ("EvdaZa"), or the control manager
        /// will not match the installed entry to this class; it also serves as the event source of
        /// eventLog.
        /// </summary>
        public static string m_szServiceName = "EvdaZa";
        /// <summary>
        /// Instance log bound to the Application log with the service name as source; the catch
        /// blocks of both job passes write through the static EventLog.WriteEntry instead and never
        /// use this instance.
        /// </summary>
        private System.Diagnostics.EventLog eventLog;
        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Name of the Windows event log, used both as eventLog.Log and as the first argument of
        /// the static WriteEntry calls in the job passes.
        /// </summary>
        private string m_szEventLog = "Application";

        /// <summary>
        /// InitializeComponent has to run first, because it creates eventLog and _generalTimer; the
        /// three assignments that follow repeat values it has already set.
        /// </summary>
        public EvdaZa()
        {
            InitializeComponent();
            ServiceName = m_szServiceName;
            eventLog.Source = m_szServiceName;
            eventLog.Log = m_szEventLog;
        }

        #endregion

        #region Service Control Methods

        /// <summary>
        /// Called once by the control manager at service start. It records a marker in the Guest
        /// subkey, arms the timer for its first tick 5000 ms later, and drops the process to idle
        /// priority.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            RegistryEntry entry = new RegistryEntry();
            // With external false, Write targets the Guest subkey and stores the string "on" under
            // the value name "on". Write returns false on failure, and that result is ignored
            // here.
            entry.Write("on", "on", false);

            // With AutoReset false the timer raises Elapsed once per Start or Enabled. Repetition
            // comes only from DoJob calling Start again, so each gap runs five seconds from the
            // end of one job to the next tick, not on a fixed clock.
            _generalTimer.AutoReset = false;// re-trigger in every 5 seconds
            _generalTimer.Interval = 5000;
            // The handler is attached here, not in InitializeComponent, so ticks can only begin
            // after OnStart has configured AutoReset and Interval.
            _generalTimer.Elapsed += new System.Timers.ElapsedEventHandler(DoJob);
            _generalTimer.Enabled = true;

            Process proc;
            proc = Process.GetCurrentProcess();
            // The idle priority class lets the process run only when nothing of higher priority
            // needs the CPU; that covers the polling and the configuration work started from
            // DoJob.
            proc.PriorityClass = ProcessPriorityClass.Idle;
        }

        /// <summary>
        /// Stop only disables the timer; it does not wait for a DoJob that is already running on a
        /// thread-pool thread.
        /// </summary>
        protected override void OnStop()
        {
            _generalTimer.Stop();
        }

        /// <summary>
        /// Available because CanPauseAndContinue is true. Start resumes the one-shot cycle, and the
        /// next tick comes one Interval (5000 ms) later.
        /// </summary>
        protected override void OnContinue()
        {
            _generalTimer.Start();
        }

        /// <summary>
        /// Pausing only stops the timer; any registry request written while paused is picked up by
        /// the first tick after Continue.
        /// </summary>
        protected override void OnPause()
        {
            _generalTimer.Stop();
        }

        #endregion

        #region Job Methods

        /// <summary>
        /// Elapsed handler, run on a thread-pool thread since the timer has no synchronizing
        /// object. The flag pass always runs before the command pass on a tick. Each pass catches
        /// exceptions from its own work, so a failure in one still lets the other run and the timer
        /// be rearmed.
        /// </summary>
        public void DoJob(object sender, ElapsedEventArgs e) //Work Method
        {
            // Keeps the timer disabled while the two passes run, so a new tick cannot start a
            // second DoJob in parallel with this one.
            _generalTimer.Stop();

            PerformBuild9_4Tasks();
            PerformPostBuild9_4Tasks();

            // The interval is set again before Start, so the next tick is always 5000 ms after
            // this job ends.
            _generalTimer.Interval = 5000;
            _generalTimer.Start();
        }

        /// <summary>
        /// Flag-driven pass. HCFlag is read from the External subkey, and "Config" plus the flag
        /// number is read from the Guest subkey as a done-marker. The switch runs only when that
        /// marker parses to 0 or is empty. Example: HCFlag "3" with no Config3 value runs case 3
        /// and then writes Config3 = 1. On the next tick Config3 reads "1", hcConfigFlg becomes 1,
        /// and nothing runs again until HCFlag changes.
        /// </summary>
        private void PerformBuild9_4Tasks()
        {
            RegistryEntry entry = new RegistryEntry();
            try
            {
                // Set by the switch below and acted on only after the done-marker has been
                // written.
                bool willBeRestarted = false;
                // Starts at 0, which means pending. It stays 0 when the Config value is missing or
                // empty, so an unmarked flag is treated as work still to do.
                int hcConfigFlg = 0;
                int hcFlag = 0;

                try
                {
                    // The one-argument Read uses the External subkey and returns "" on any error.
                    // A missing, empty or non-numeric HCFlag therefore fails TryParse and takes
                    // the hcFlag = 0 path.
                    if (!int.TryParse(entry.Read(HCUtils.HCFlag), out hcFlag))
                    {
                        hcFlag = 0;
                    }
                    if (hcFlag > 0)
                    {
                        // The second argument false selects the Guest subkey, where this method
                        // records completion at the end of the switch block.
                        string strValue = entry.Read(("Config" + hcFlag.ToString()), false);
                        if (!string.IsNullOrEmpty(strValue))
                        {
                            // Any nonzero number marks the flag as done, so "2" skips the work
                            // just as "1" does. A non-numeric value throws here; the inner catch
                            // swallows it and leaves hcConfigFlg at 0, so the task runs as if not
                            // yet done.
                            hcConfigFlg = int.Parse(strValue);
                        }
                    }
                    else
                    {
                        // A flag of 0 or below gets hcConfigFlg 1, which skips the whole switch
                        // block, so no "Config0" marker is ever written.
                        hcConfigFlg = 1;
                    }
                }
                catch
                {
                    //Config1 and HCFlag registry values have to be added to the registry by the hosting software
                }

                willBeRestarted = false;

                // Only this block writes a Config marker or restarts. An exception anywhere inside
                // it jumps to the outer catch before the marker is written, so the same flag is
                // tried again on the next tick.
                if (hcConfigFlg == 0)
                {
                    willBeRestarted = false;

                    // Flag values: 1 renames the machine, 2 sets the administrator password, 3
                    // configures adapters, 4 does 1 then 2, and 5 does 1, 2 and 3. Every other
                    // positive value only gets its marker written.
                    switch (hcFlag)
                    {
                        case 1:
                            {
                                // change the machine name
                                string machineName = entry.Read(HCUtils.ComputerName);
                                MachineSettings machineSettings = new MachineSettings();

                                machineSettings.changeComputerName(machineName);
                                // Written as soon as the rename call returns without an exception;
                                // the restart happens later, after the Config marker is stored.
                                entry.Write("HCStatus", "Successful", false);

                                // The restart is deferred to the end of the block, so the
                                // done-marker is already in the registry when the machine comes
                                // back and the rename is not repeated.
                                willBeRestarted = true;  // machine will be restarted to effecte the name change
                                break;
                            }
                        case 2:
                            {
                                //change the administrator password
                                string strPwd = entry.Read(HCUtils.AdminPassword);
                                // The stored password is passed through HCUtils.Decrypt before
                                // use; the value in the registry is never handed on directly.
                                strPwd = HCUtils.Decrypt(strPwd);

                                MachineSettings mSettings = new MachineSettings();
                                // The account name is the literal "administrator", whatever the
                                // local account is actually called.
                                mSettings.changeAdminPassword("administrator", strPwd);

                                entry.Write("HCStatus", "Successful", false);
                                willBeRestarted = false;  // No restart required
                                break;
                            }
                        case 3:
                            {
                                //set the ip adress for external and/or internal nics
                                // first get the values
                                MachineSettings mSettings = new MachineSettings();

                                // for both nics
                                string[] publicIPAddress = entry.Read(HCUtils.PublicIPAddress).Split(',');
                                string[] publicSubnetMask = entry.Read(HCUtils.PublicSubNetMask).Split(',');
                                string[] publicDefaultGateway = entry.Read(HCUtils.PublicDefaultGateWay).Split(',');
                                string[] publicPreferredDNS = entry.Read(HCUtils.PublicPrefferedDNS).Split(',');

                                // for internal nic
                                string[] privateIPAddress = entry.Read(HCUtils.PrivateIPAddress).Split(',');
                                string[] privateSubnetMask = entry.Read(HCUtils.PrivateSubNetMask).Split(',');
                                string[] privateDefaultGateway = entry.Read(HCUtils.PrivateDefaultGateWay).Split(',');
                                string[] privatePreferredDNS = entry.Read(HCUtils.PrivatePrefferedDNS).Split(',');

                                // Adapters are used by position: index 0 is treated as the
                                // external card and index 1 as the internal card.
                                ArrayList physicalNICS = mSettings.getPysicalNICNames();
                                string pNicName = string.Empty;

                                // make the changes as required
                                //First do external and then internal
                                if ((publicIPAddress != null && publicIPAddress.Length > 0 && !string.IsNullOrEmpty(publicIPAddress[0]))
                                   && (privateIPAddress != null && privateIPAddress.Length > 0 && !string.IsNullOrEmpty(privateIPAddress[0])))
                                {
                                    // When both public and private addresses are given, public
                                    // goes to adapter 0 and private goes to adapter 1. With a
                                    // single adapter, the private settings are not applied
                                    // anywhere.
                                    if (physicalNICS != null)
                                    {
                                        if (physicalNICS.Count > 0)
                                        {
                                            // Process External Card
                                            pNicName = physicalNICS[0].ToString();
                                            if (!string.IsNullOrEmpty(pNicName))
                                            {
                                                mSettings.ChangePhysicalNICTCPIPSettings(pNicName, publicIPAddress, publicSubnetMask, publicDefaultGateway, publicPreferredDNS);
                                            }
                                        }

                                        // Now for internal card
                                        if (physicalNICS.Count > 1)
                                        {
                                            pNicName = string.Empty;
                                            pNicName = physicalNICS[1].ToString();
                                            if (!string.IsNullOrEmpty(pNicName))
                                            {
                                                mSettings.ChangePhysicalNICTCPIPSettings(pNicName, privateIPAddress, privateSubnetMask, privateDefaultGateway, privatePreferredDNS);

                                            }
                                        }
                                    }
                                }
                                else if ((privateIPAddress != null && privateIPAddress.Length > 0 && !string.IsNullOrEmpty(privateIPAddress[0])))
                                {
                                    // When only private addresses are given, they go to adapter 0,
                                    // because no external settings need that card.
                                    if (physicalNICS != null && physicalNICS.Count > 0)
                                    {
                                        pNicName = string.Empty;
                                        pNicName = physicalNICS[0].ToString();
                                        if (!string.IsNullOrEmpty(pNicName))
                                        {
                                            mSettings.ChangePhysicalNICTCPIPSettings(pNicName, privateIPAddress, privateSubnetMask, privateDefaultGateway, privatePreferredDNS);
                                        }
                                    }
                                }
                                else if ((publicIPAddress != null && publicIPAddress.Length > 0 && !string.IsNullOrEmpty(publicIPAddress[0])))
                                {
                                    // When only public addresses are given, they also go to
                                    // adapter 0.
                                    if (physicalNICS != null && physicalNICS.Count > 0)
                                    {
                                        pNicName = string.Empty;
                                        pNicName = physicalNICS[0].ToString();
                                        if (!string.IsNullOrEmpty(pNicName))
                                        {
                                            mSettings.ChangePhysicalNICTCPIPSettings(pNicName, publicIPAddress, publicSubnetMask, publicDefaultGateway, publicPreferredDNS);
                                        }
                                    }
                                }

                                // Success is reported even when no adapter matched and nothing was
                                // changed, provided no call threw.
                                entry.Write("HCStatus", "Successful", false);
                                willBeRestarted = false;  // No restart required
                                break;
                            }
                        // Same as running case 1 and then case 2 in that order. The restart waits
                        // until the end of the block, as in case 1.
                        case 4:
                            {
                                // change machine name and then password
                                string machineName = entry.Read(HCUtils.ComputerName);
                                MachineSettings machineSettings = new MachineSettings();
                                machineSettings.changeComputerName(machineName);

                                //change the administrator password
                                string strPwd = entry.Read(HCUtils.AdminPassword);
                                strPwd = HCUtils.Decrypt(strPwd);
                                machineSettings.changeAdminPassword("administrator", strPwd);

                                // then perform machine restart under while writing status to registry 
                                entry.Write("HCStatus", "Successful", false);
                                willBeRestarted = true;  // Restart required
                                break;
                            }
                        // Combines cases 1, 2 and 3 in that order, using the same adapter rules as
                        // case 3, and then restarts.
                        case 5:
                            {
                                // change names and password
                                // and setup NICs
                                //First name and password
                                MachineSettings mSettings = new MachineSettings();
                                string machineName = entry.Read(HCUtils.ComputerName);
                                mSettings.changeComputerName(machineName);

                                //change the administrator password
                                string strPwd = entry.Read(HCUtils.AdminPassword);
                                strPwd = HCUtils.Decrypt(strPwd);
                                mSettings.changeAdminPassword("administrator", strPwd);

                                //Second set the ip adress for external and internal nics
                                // first get the values
                                // for both nics
                                string[] publicIPAddress = entry.Read(HCUtils.PublicIPAddress).Split(',');
                                string[] publicSubnetMask = entry.Read(HCUtils.PublicSubNetMask).Split(',');
                                string[] publicDefaultGateway = entry.Read(HCUtils.PublicDefaultGateWay).Split(',');
                                string[] publicPreferredDNS = entry.Read(HCUtils.PublicPrefferedDNS).Split(',');

                                // for internal nic
                                string[] privateIPAddress = entry.Read(HCUtils.PrivateIPAddress).Split(',');
                                string[] privateSubnetMask = entry.Read(HCUtils.PrivateSubNetMask).Split(',');
                                string[] privateDefaultGateway = entry.Read(HCUtils.PrivateDefaultGateWay).Split(',');
                                string[] privatePreferredDNS = entry.Read(HCUtils.PrivatePrefferedDNS).Split(',');

                                ArrayList physicalNICS = mSettings.getPysicalNICNames();
                                string pNicName = string.Empty;

                                // make the changes as required

                                //First do external and then internal

                                if ((publicIPAddress != null && publicIPAddress.Length > 0 && !string.IsNullOrEmpty(publicIPAddress[0]))
                                   && (privateIPAddress != null && privateIPAddress.Length > 0 && !string.IsNullOrEmpty(privateIPAddress[0])))
                                {
                                    // Same adapter assignment as case 3: public to index 0, and
                                    // private to index 1 only when a second adapter exists.
                                    if (physicalNICS != null)
                                    {
                                        if (physicalNICS.Count > 0)
                                        {
                                            // Process External Card
                                            pNicName = physicalNICS[0].ToString();
                                            if (!string.IsNullOrEmpty(pNicName))
                                            {
                                                mSettings.ChangePhysicalNICTCPIPSettings(pNicName, publicIPAddress, publicSubnetMask, publicDefaultGateway, publicPreferredDNS);
                                            }
                                        }

                                        // Now for internal card
                                        if (physicalNICS.Count > 1)
                                        {
                                            pNicName = string.Empty;
                                            pNicName = physicalNICS[1].ToString();
                                            if (!string.IsNullOrEmpty(pNicName))
                                            {
                                                mSettings.ChangePhysicalNICTCPIPSettings(pNicName, privateIPAddress, privateSubnetMask, privateDefaultGateway, privatePreferredDNS);

                                            }
                                        }
                                    }
                                }
                                else if ((privateIPAddress != null && privateIPAddress.Length > 0 && !string.IsNullOrEmpty(privateIPAddress[0])))
                                {
                                    // Only private addresses given: they go to adapter 0, as in
                                    // case 3.
                                    if (physicalNICS != null && physicalNICS.Count > 0)
                                    {
                                        pNicName = string.Empty;
                                        pNicName = physicalNICS[0].ToString();
                                        if (!string.IsNullOrEmpty(pNicName))
                                        {
                                            mSettings.ChangePhysicalNICTCPIPSettings(pNicName, privateIPAddress, privateSubnetMask, privateDefaultGateway, privatePreferredDNS);
                                        }
                                    }
                                }
                                else if ((publicIPAddress != null && publicIPAddress.Length > 0 && !string.IsNullOrEmpty(publicIPAddress[0])))
                                {
                                    // Only public addresses given: they go to adapter 0, as in
                                    // case 3.
                                    if (physicalNICS != null && physicalNICS.Count > 0)
                                    {
                                        pNicName = string.Empty;
                                        pNicName = physicalNICS[0].ToString();
                                        if (!string.IsNullOrEmpty(pNicName))
                                        {
                                            mSettings.ChangePhysicalNICTCPIPSettings(pNicName, publicIPAddress, publicSubnetMask, publicDefaultGateway, publicPreferredDNS);
                                        }
                                    }
                                }

                                // then perform machine restart under while writing status to registry 
                                entry.Write("HCStatus", "Successful", false);
                                willBeRestarted = true;  // Restart required
                                break;
                            }
                        // Unrecognized positive flags change nothing but still get their marker.
                        // For example, HCFlag 7 leads to Config7 = 1, so it is not looked at
                        // again.
                        default:
                            {
                                willBeRestarted = false;  //No changes are required
                                break;
                            }
                    }

                    // Stores the integer 1 in the Guest subkey. It reads back as "1", which is
                    // what the check at the top of this method parses. A failed Write returns
                    // false and is not checked, in which case the task runs again on the next
                    // tick.
                    entry.Write(("Config" + hcFlag.ToString()), 1, false);

                    // The restart comes after the marker and the status have been written, so the
                    // new boot skips this flag.
                    if (willBeRestarted)
                    {
                        MachineSettings mSettings = new MachineSettings();
                        mSettings.restartComputer();
                    }
                }
            }
            catch (Exception ex)
            {
                // Writes to the Application event log through the static overload, passing
                // m_szEventLog as the source argument, with Warning level and event ID 234. It
                // then records UnSuccessful in the Guest subkey; no Config marker is written, so
                // the flag is retried.
                System.Diagnostics.EventLog.WriteEntry(m_szEventLog, ex.Message, System.Diagnostics.EventLogEntryType.Warning, 234);
                entry.Write("HCStatus", "UnSuccessful", false);
            }
        }

        /// <summary>
        /// Command-driven pass. HCCommand comes from the External subkey and LastHCCommand from the
        /// Guest subkey. HCUtils.ParseCommand splits the command into version, name, ID and
        /// parameters, and the parsed name selects one action. After the action returns, the ID is
        /// stored as LastHCCommand, so a command with the same ID is ignored on later ticks.
        /// </summary>
        private void PerformPostBuild9_4Tasks()
        {
            RegistryEntry entry = new RegistryEntry();
            try
            {
                string hCCommand = entry.Read(HCUtils.HCCommand);
                // Holds the ID of the last command handled, since that is the value written at the
                // end of this method, not the full command text.
                string lastHCCommand = entry.Read(HCUtils.LastHCCommand, false);

                // Process the command only when it differs from the last one handled
                if (!string.IsNullOrEmpty(hCCommand) && !hCCommand.Equals(lastHCCommand))
                {
                    string commandVersion = "";
                    string commandName = "";
                    string commandID = "";
                    Dictionary<string, string> commandParams = new Dictionary<string, string>();
                    // Nothing is done and no status is written when parsing fails, the ID is
                    // empty, or the ID equals the stored one. This ID test is what suppresses a
                    // repeat, since the earlier test compares the full command text against a
                    // stored ID.
                    if (HCUtils.ParseCommand(hCCommand, ref commandVersion, ref commandName, ref commandID, ref commandParams)
                        && !string.IsNullOrEmpty(commandID)
                        && !commandID.Equals(lastHCCommand))
                    {
                        // required objects
                        MachineSettings mSettings = new MachineSettings();

                        // Kept as text and compared to "true" case-insensitively after the action,
                        // so "True" and "TRUE" also trigger a restart.
                        string willBeRestarted = HCUtils.GetParamValue(commandParams, "restart-required");

                        // Command names are compared with ordinal, case-sensitive Equals. An
                        // unknown name performs no action, but its ID is still stored and
                        // Successful is written, so it is not looked at again.
                        if (commandName.Equals("changecomputername"))
                        {
                            // change the machine name
                            string machineName = HCUtils.GetParamValue(commandParams, "computer-name");
                            // The new name comes from the parsed "computer-name" parameter, not
                            // from the registry value that the flag pass uses.
                            mSettings.changeComputerName(machineName);
                        }
                        else if (commandName.Equals("changeadminpassword"))
                        {
                            //change the administrator password
                            string strPwd = HCUtils.GetParamValue(commandParams, "admin-password");
                            // Decrypted the same way as the registry password in the flag pass
                            // before it is applied to "administrator".
                            strPwd = HCUtils.Decrypt(strPwd);

                            mSettings.changeAdminPassword("administrator", strPwd);
                        }
                        else if (commandName.Equals("setipaddresses"))
                        {
                            //set the ip adress for external and/or internal nics
                            // first get the values
                            // for both nics
                            string[] publicIPAddress = HCUtils.GetParamValue(commandParams, "public-ipaddresses").Split(',');
                            // Values come from the command's parameters; the adapter selection
                            // below follows the same three cases as flag value 3.
                            string[] publicSubnetMask = HCUtils.GetParamValue(commandParams, "public-subnetmasks").Split(',');
                            string[] publicDefaultGateway = HCUtils.GetParamValue(commandParams, "public-defaultgateways").Split(',');
                            string[] publicPreferredDNS = HCUtils.GetParamValue(commandParams, "public-preferreddns").Split(',');

                            // for internal nic
                            string[] privateIPAddress = HCUtils.GetParamValue(commandParams, "private-ipaddresses").Split(',');
                            string[] privateSubnetMask = HCUtils.GetParamValue(commandParams, "private-subnetmasks").Split(',');
                            string[] privateDefaultGateway = HCUtils.GetParamValue(commandParams, "private-defaultgateways").Split(',');
                            string[] privatePreferredDNS = HCUtils.GetParamValue(commandParams, "private-preferreddns").Split(',');

                            ArrayList physicalNICS = mSettings.getPysicalNICNames();
                            string pNicName = string.Empty;

                            // make the changes as required

                            //First do external and then internal

                            if ((publicIPAddress != null && publicIPAddress.Length > 0 && !string.IsNullOrEmpty(publicIPAddress[0]))
                               && (privateIPAddress != null && privateIPAddress.Length > 0 && !string.IsNullOrEmpty(privateIPAddress[0])))
                            {
                                // Both lists given: public to adapter 0, and private to adapter 1
                                // only when a second adapter exists.
                                if (physicalNICS != null)
                                {
                                    if (physicalNICS.Count > 0)
                                    {
                                        // Process External Card
                                        pNicName = physicalNICS[0].ToString();
                                        if (!string.IsNullOrEmpty(pNicName))
                                        {
                                            mSettings.ChangePhysicalNICTCPIPSettings(pNicName, publicIPAddress, publicSubnetMask, publicDefaultGateway, publicPreferredDNS);
                                        }
                                    }

                                    // Now for internal card
                                    if (physicalNICS.Count > 1)
                                    {
                                        pNicName = string.Empty;
                                        pNicName = physicalNICS[1].ToString();
                                        if (!string.IsNullOrEmpty(pNicName))
                                        {
                                            mSettings.ChangePhysicalNICTCPIPSettings(pNicName, privateIPAddress, privateSubnetMask, privateDefaultGateway, privatePreferredDNS);

                                        }
                                    }
                                }
                            }
                            else if ((privateIPAddress != null && privateIPAddress.Length > 0 && !string.IsNullOrEmpty(privateIPAddress[0])))
                            {
                                // Only private given: adapter 0.
                                if (physicalNICS != null && physicalNICS.Count > 0)
                                {
                                    pNicName = string.Empty;
                                    pNicName = physicalNICS[0].ToString();
                                    if (!string.IsNullOrEmpty(pNicName))
                                    {
                                        mSettings.ChangePhysicalNICTCPIPSettings(pNicName, privateIPAddress, privateSubnetMask, privateDefaultGateway, privatePreferredDNS);
                                    }
                                }
                            }
                            else if ((publicIPAddress != null && publicIPAddress.Length > 0 && !string.IsNullOrEmpty(publicIPAddress[0])))
                            {
                                // Only public given: adapter 0.
                                if (physicalNICS != null && physicalNICS.Count > 0)
                                {
                                    pNicName = string.Empty;
                                    pNicName = physicalNICS[0].ToString();
                                    if (!string.IsNullOrEmpty(pNicName))
                                    {
                                        mSettings.ChangePhysicalNICTCPIPSettings(pNicName, publicIPAddress, publicSubnetMask, publicDefaultGateway, publicPreferredDNS);
                                    }
                                }
                            }
                        }
                        else if (commandName.Equals("setupvmconfig"))
                        {
                            // change names and password
                            // and setup NICs
                            //First name and password
                            string machineName = HCUtils.GetParamValue(commandParams, "computer-name");
                            // Rename, then password, then adapters, the same order as flag value
                            // 5. Unlike that case, the restart here depends only on
                            // restart-required.
                            mSettings.changeComputerName(machineName);

                            //change the administrator password
                            string strPwd = HCUtils.GetParamValue(commandParams, "admin-password");
                            strPwd = HCUtils.Decrypt(strPwd);
                            mSettings.changeAdminPassword("administrator", strPwd);

                            //Second set the ip adress for external and internal nics
                            // first get the values
                            // for both nics
                            string[] publicIPAddress = HCUtils.GetParamValue(commandParams, "public-ipaddresses").Split(',');
                            string[] publicSubnetMask = HCUtils.GetParamValue(commandParams, "public-subnetmasks").Split(',');
                            string[] publicDefaultGateway = HCUtils.GetParamValue(commandParams, "public-defaultgateways").Split(',');
                            string[] publicPreferredDNS = HCUtils.GetParamValue(commandParams, "public-preferreddns").Split(',');

                            // for internal nic
                            string[] privateIPAddress = HCUtils.GetParamValue(commandParams, "private-ipaddresses").Split(',');
                            string[] privateSubnetMask = HCUtils.GetParamValue(commandParams, "private-subnetmasks").Split(',');
                            string[] privateDefaultGateway = HCUtils.GetParamValue(commandParams, "private-defaultgateways").Split(',');
                            string[] privatePreferredDNS = HCUtils.GetParamValue(commandParams, "private-preferreddns").Split(',');

                            ArrayList physicalNICS = mSettings.getPysicalNICNames();
                            string pNicName = string.Empty;

                            // make the changes as required

                            //First do external and then internal

                            if ((publicIPAddress != null && publicIPAddress.Length > 0 && !string.IsNullOrEmpty(publicIPAddress[0]))
                               && (privateIPAddress != null && privateIPAddress.Length > 0 && !string.IsNullOrEmpty(privateIPAddress[0])))
                            {
                                // Same adapter rules as setipaddresses.
                                if (physicalNICS != null)
                                {
                                    if (physicalNICS.Count > 0)
                                    {
                                        // Process External Card
                                        pNicName = physicalNICS[0].ToString();
                                        if (!string.IsNullOrEmpty(pNicName))
                                        {
                                            mSettings.ChangePhysicalNICTCPIPSettings(pNicName, publicIPAddress, publicSubnetMask, publicDefaultGateway, publicPreferredDNS);
                                        }
                                    }

                                    // Now for internal card
                                    if (physicalNICS.Count > 1)
                                    {
                                        pNicName = string.Empty;
                                        pNicName = physicalNICS[1].ToString();
                                        if (!string.IsNullOrEmpty(pNicName))
                                        {
                                            mSettings.ChangePhysicalNICTCPIPSettings(pNicName, privateIPAddress, privateSubnetMask, privateDefaultGateway, privatePreferredDNS);

                                        }
                                    }
                                }
                            }
                            else if ((privateIPAddress != null && privateIPAddress.Length > 0 && !string.IsNullOrEmpty(privateIPAddress[0])))
                            {
                                // Only private given: adapter 0.
                                if (physicalNICS != null && physicalNICS.Count > 0)
                                {
                                    pNicName = string.Empty;
                                    pNicName = physicalNICS[0].ToString();
                                    if (!string.IsNullOrEmpty(pNicName))
                                    {
                                        mSettings.ChangePhysicalNICTCPIPSettings(pNicName, privateIPAddress, privateSubnetMask, privateDefaultGateway, privatePreferredDNS);
                                    }
                                }
                            }
                            else if ((publicIPAddress != null && publicIPAddress.Length > 0 && !string.IsNullOrEmpty(publicIPAddress[0])))
                            {
                                // Only public given: adapter 0.
                                if (physicalNICS != null && physicalNICS.Count > 0)
                                {
                                    pNicName = string.Empty;
                                    pNicName = physicalNICS[0].ToString();
                                    if (!string.IsNullOrEmpty(pNicName))
                                    {
                                        mSettings.ChangePhysicalNICTCPIPSettings(pNicName, publicIPAddress, publicSubnetMask, publicDefaultGateway, publicPreferredDNS);
                                    }
                                }
                            }
                        }
                        else if (commandName.Equals("addvmipaddress"))
                        {
                            //Add Ip address
                            string nicName = "";
                            // Lists of addresses, masks and gateways, each split on commas and
                            // passed whole to AddIPAddress.
                            string[] ipaddress = HCUtils.GetParamValue(commandParams, "ipaddress").Split(',');
                            string[] netmask = HCUtils.GetParamValue(commandParams, "netmask").Split(',');
                            string[] gateway = HCUtils.GetParamValue(commandParams, "gateway").Split(',');
                            bool isPublicIpaddress = false;
                            // bool.TryParse accepts "true" or "false" in any letter case. Any
                            // other text, or a missing value, leaves the flag false and sends the
                            // address down the private path.
                            bool.TryParse(HCUtils.GetParamValue(commandParams, "ispublicipaddress"), out isPublicIpaddress);

                            ArrayList physicalNICS = mSettings.getPysicalNICNames();

                            // make the changes as required
                            if (isPublicIpaddress)
                            {
                                // first check the count of NICS
                                // allot it to the card with index 0 
                                if (physicalNICS != null && physicalNICS.Count > 0)
                                {
                                    // Public addresses always go to adapter 0.
                                    nicName = physicalNICS[0].ToString();
                                    mSettings.AddIPAddress(nicName, ipaddress, netmask, gateway);
                                }
                            }
                            else
                            {
                                // if only 1 nic is installed add to NIC with count 0 if 2 nics are installed then allot to 
                                // NIC with count 1
                                if (physicalNICS != null)
                                {
                                    // Private addresses go to adapter 1 when two or more adapters
                                    // exist, and to adapter 0 otherwise. An empty, non-null
                                    // adapter list makes index 0 throw, so the outer catch records
                                    // UnSuccessful and the command is retried.
                                    if (physicalNICS.Count > 1)
                                    {
                                        nicName = physicalNICS[1].ToString(); // assuming 2 NICs are installed, 1 external and 1 internal
                                    }
                                    else
                                    {
                                        nicName = physicalNICS[0].ToString();  // if only 1 nic is there allot the ip address to the only card.
                                    }

                                    mSettings.AddIPAddress(nicName, ipaddress, netmask, gateway);
                                }
                            }
                        }
                        else if (commandName.Equals("removevmipaddress"))
                        {
                            // remove the ip addres
                            string nicName = "";
                            // Removal uses only the address list; no masks or gateways are read.
                            string[] ipaddress = HCUtils.GetParamValue(commandParams, "ipaddress").Split(',');
                            bool isPublicIpaddress = false;
                            // Parsed the same way as for addvmipaddress: anything other than
                            // "true" or "false" counts as false.
                            bool.TryParse(HCUtils.GetParamValue(commandParams, "ispublicipaddress"), out isPublicIpaddress);

                            ArrayList physicalNICS = mSettings.getPysicalNICNames();

                            // make the changes as required
                            if (isPublicIpaddress)
                            {
                                // first check the count of NICS
                                // allot it to the card with index 0 
                                if (physicalNICS != null && physicalNICS.Count > 0)
                                {
                                    // Public removals go to adapter 0.
                                    nicName = physicalNICS[0].ToString();
                                    mSettings.DeleteIPAddress(nicName, ipaddress);
                                }
                            }
                            else
                            {
                                // if only 1 nic is installed add to NIC with count 0 if 2 nics are installed then allot to 
                                // NIC with count 1
                                if (physicalNICS != null)
                                {
                                    // Private removals use the same choice as adding: adapter 1 if
                                    // present, else adapter 0. An empty list throws and is handled
                                    // by the outer catch.
                                    if (physicalNICS.Count > 1)
                                    {
                                        nicName = physicalNICS[1].ToString(); // assuming 2 NICs are installed, 1 external and 1 internal
                                    }
                                    else
                                    {
                                        nicName = physicalNICS[0].ToString();  // if only 1 nic is there allot the ip address to the only card.
                                    }

                                    mSettings.DeleteIPAddress(nicName, ipaddress);
                                }
                            }
                        }

                        // The ID is recorded only after the action returns. A command that throws
                        // is therefore attempted again on every tick until it succeeds or
                        // HCCommand changes.
                        entry.Write(HCUtils.LastHCCommand, commandID, false);
                        entry.Write("HCStatus", "Successful", false);

                        // Example: restart-required "True" is lowercased to "true" and restarts
                        // the machine. The ID and status are already stored, so after the reboot
                        // the same command is skipped.
                        if (willBeRestarted.ToLower() == "true")
                        {
                            // machine will be restarted to effecte the name change
                            mSettings.restartComputer();
                        }
                    }

                    // Runs whether or not the command was acted on, once a command differing from
                    // the stored value was seen.
                    commandParams.Clear();
                    commandParams = null;
                }
            }
            catch (Exception ex)
            {
                // Same reporting as the flag pass: a Warning with event ID 234 in the Application
                // log, then UnSuccessful in the Guest subkey. LastHCCommand is left unchanged.
                System.Diagnostics.EventLog.WriteEntry(m_szEventLog, ex.Message, System.Diagnostics.EventLogEntryType.Warning, 234);
                entry.Write("HCStatus", "UnSuccessful", false);
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Writes through the given instance, so its own Source and Log are used. Any exception is
        /// discarded, so a logging failure never reaches the caller.
        /// </summary>
        private void LogEvent(System.Diagnostics.EventLog EventLog, string szMessage)
        {
            try
            {
                EventLog.WriteEntry(szMessage);
            }
            catch (System.Exception)
            { }
        }

        #endregion

        #region Service Installation methods

        /// <summary>
        /// Disposes the designer container only when disposing explicitly and the container exists,
        /// then lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.eventLog = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).BeginInit();
            this.eventLog.Log = this.m_szEventLog;
            this.eventLog.Source = m_szServiceName;
            this._generalTimer = new System.Timers.Timer();
            this.ServiceName = m_szServiceName;
            this.CanPauseAndContinue = true;
            ((System.ComponentModel.ISupportInitialize)(this.eventLog)).EndInit();
        }

        #endregion
    }
}
