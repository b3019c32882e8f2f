/*
 * Prepares a Windows machine for an application by reading flags from the command line and then
 * opening the firewall, reserving an HTTP URL for a port and granting folder rights. With -Path, a
 * single inbound rule for that program is added through netsh; otherwise inbound and outbound port
 * rules are added through the firewall COM API. The URL reservation runs in both modes, and the
 * folder rights step runs only in port mode. Each step reports failure through an out error string
 * instead of throwing, and Main logs the outcome of each. TryCreateLogFile must run first because
 * it sets the static logFile path that every LogWrite call appends to.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Runtime.CompilerServices;
using Microsoft.CSharp.RuntimeBinder;

namespace SetUpdateEnvironment
{
    class Program
    {
        private static StreamWriter logWriter = null;
        /// <summary>
        /// Full path of the log file, set by TryCreateLogFile; it stays null if that setup fails,
        /// and LogWrite then discards every message.
        /// </summary>
        private static String logFile = null;

        static void Main(string[] args)
        {
            // Runs before anything else so that each later step can append its result to the log.
            TryCreateLogFile();

            // Defaults used when a flag is absent or its value is rejected; protocol 6 is the TCP
            // value that the switch below also uses.
            int port = 8033;
            int protocol = 6;
            string path = "";
            string name = "MagicPointer";

            //
            // Does the argument contain an update / restart flag
            //
            string[] cliArgs = System.Environment.GetCommandLineArgs();
            // At least one argument besides element 0, the executable path, is needed before any
            // flag/value pair can exist.
            if (cliArgs != null && cliArgs.Length > 1)
            {
                // The bound of Length - 2 guarantees cliArgs[i + 1] exists. A flag given as the
                // last argument has no value and is ignored. For ["app.exe","-Port","9000"], i
                // runs 0..1, and at i = 1 index 2 is read. Repeated flags are all applied, so the
                // last one wins. A value is also tested as a flag on the next pass, so "-AppName
                // -Port 9000" sets the name to "-Port" and the port to 9000.
                for (int i = 0; i <= (cliArgs.Length - 2); i++)
                {
                    if (String.Equals(cliArgs[i], "-AppName", StringComparison.OrdinalIgnoreCase))
                    {
                        // A null element becomes empty, and a value that is blank after trimming
                        // keeps the current name.
                        string appName = (cliArgs[i + 1] ?? "").Trim();
                        if (!String.IsNullOrWhiteSpace(appName))
                        {
                            name = appName;
                        }
                    }
                    else if (String.Equals(cliArgs[i], "-Port", StringComparison.OrdinalIgnoreCase))
                    {
                        string portValue = (cliArgs[i + 1] ?? "").Trim();
                        int portNumber;
                        // A value that does not parse keeps the previous port, and a parsed value
                        // is taken as is.
                        if (!String.IsNullOrWhiteSpace(portValue) && Int32.TryParse(portValue, out portNumber))
                        {
                            port = portNumber;
                        }
                    }
                    else if (String.Equals(cliArgs[i], "-Path", StringComparison.OrdinalIgnoreCase))
                    {
                        string pathValue = (cliArgs[i + 1] ?? "").Trim();
                        if (!String.IsNullOrWhiteSpace(pathValue))
                        {
                            path = pathValue;
                        }
                    }
                    else if (String.Equals(cliArgs[i], "-Protocol", StringComparison.OrdinalIgnoreCase))
                    {
                        string protocolValue = (cliArgs[i + 1] ?? "").Trim();
                        if (!String.IsNullOrWhiteSpace(protocolValue))
                        {
                            // Matching is case-insensitive through ToUpperInvariant; "UDP" gives
                            // 17, and any other text falls back to 6 (TCP).
                            switch (protocolValue.ToUpperInvariant())
                            {
                                case "TCP":
                                    {
                                        protocol = 6;
                                        break;
                                    }
                                case "UDP":
                                    {
                                        protocol = 17;
                                        break;
                                    }
                                default:
                                    {
                                        protocol = 6;
                                        break;
                                    }
                            }
                        }
                    }
                }
            }

            // Each Try method assigns this through its out parameter, String.Empty on success or a
            // message on failure.
            string error;

            // A non-empty path selects the program-rule mode; otherwise port rules named after the
            // application plus " Server" are created.
            if (!String.IsNullOrEmpty(path))
            {
                LogWrite("Opening Firewall for <" + path + "> named <" + name + ">", logFile);
                TrySetFirewallApp(name, path, out error);
            }
            else
            {
                // At this point protocol can only be 6 or 17, so this two-way choice covers every
                // case.
                string protocolText = (protocol == 6 ? "TCP" : "UDP");
                LogWrite("Opening Firewall In/Out Port <" + port.ToString() + "> for <" + name + "> on protocol <" + protocolText + ">", logFile);
                TrySetFirewallPort(name + " Server", port, protocol, out error);
            }
            if (!String.IsNullOrEmpty(error))
            {
                LogWrite("--> Error SetFirewall: " + error, logFile);
            }
            else
            {
                LogWrite("--> Success SetFirewall", logFile);
            }

            // The reservation uses the default port when -Port was not given, including in
            // program-rule mode.
            LogWrite("Reserving url for port <" + port.ToString() + ">", logFile);
            TryReserveURL(port, out error);
            if (!String.IsNullOrEmpty(error))
            {
                LogWrite("--> Error ReserveURL: " + error, logFile);
            }
            else
            {
                LogWrite("--> Success ReserveURL", logFile);
            }

            // Folder rights are updated only in port mode; the return on error ends Main, which
            // has no further steps anyway.
            if (String.IsNullOrEmpty(path))
            {
                //
                // File Authorizations
                //
                string commonAppProductPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\" + name;
                LogWrite("Updating Files Authorizations in  <" + commonAppProductPath + "> folder", logFile);
                TryUpdateFilesAuthorizations(commonAppProductPath, out error);
                if (!String.IsNullOrEmpty(error))
                {
                    LogWrite("--> Error UpdateFilesAuthorizations: " + error, logFile);
                    return;
                }
                else
                {
                    LogWrite("--> Success UpdateFilesAuthorizations", logFile);
                }
            }
        }

        /// <summary>
        /// Uses two FwPolicy2 instances: one supplies the currently active profile types, and the
        /// other's Rules collection receives an inbound and an outbound allow rule. Both rules have
        /// the same name, protocol and local port. If the inbound Add succeeds and the outbound one
        /// throws, the inbound rule remains and error holds the exception message. Nothing here
        /// checks for an existing rule of the same name.
        /// </summary>
        private static void TrySetFirewallPort(string ruleName, int port, int protocol, out string error)
        {
            // INetFwPolicy2
            dynamic firewallPolicy = null;
            dynamic currentFirewallPolicy = null;
            dynamic outgoingFirewallRule = null;
            dynamic firewallRule = null;

            try
            {
                error = String.Empty;
                firewallPolicy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                currentFirewallPolicy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

                // Bitmask of the profiles active at run time; the new rules apply only to those
                // profiles, not to the others.
                dynamic currentProfiles = firewallPolicy.CurrentProfileTypes;

                //--------------- Incoming rule ---------------
                firewallRule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                firewallRule.Enabled = true;
                firewallRule.Action = 1; // NET_FW_ACTION_ALLOW
                firewallRule.Protocol = protocol;
                firewallRule.LocalPorts = port;
                firewallRule.Name = ruleName;
                firewallRule.InterfaceTypes = "All";
                firewallRule.Direction = 1; // NET_FW_RULE_DIR_IN
                firewallRule.Profiles = currentProfiles;
                currentFirewallPolicy.Rules.Add(firewallRule);

                //--------------- Outgoing rule ---------------
                outgoingFirewallRule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));
                outgoingFirewallRule.Enabled = true;
                outgoingFirewallRule.Action = 1; // NET_FW_ACTION_ALLOW
                outgoingFirewallRule.Protocol = protocol;
                outgoingFirewallRule.LocalPorts = port;
                outgoingFirewallRule.Name = ruleName;
                outgoingFirewallRule.InterfaceTypes = "All";
                outgoingFirewallRule.Direction = 2; // NET_FW_RULE_DIR_OUT
                outgoingFirewallRule.Profiles = currentProfiles;
                currentFirewallPolicy.Rules.Add(outgoingFirewallRule);
            }
            catch (Exception excp)
            {
                error = excp.Message;
            }
            finally
            {
                if (firewallRule != null)
                {
                    Marshal.ReleaseComObject(firewallRule);
                }

                if (outgoingFirewallRule != null)
                {
                    Marshal.ReleaseComObject(outgoingFirewallRule);
                }

                if (firewallPolicy != null)
                {
                    Marshal.ReleaseComObject(firewallPolicy);
                }

                if (currentFirewallPolicy != null)
                {
                    Marshal.ReleaseComObject(currentFirewallPolicy);
                }
            }
        }

        /// <summary>
        /// Reads the current profiles through FwPolicy2, but adds the rule by running "netsh
        /// advfirewall firewall add rule" as an inbound allow rule for the program path. Errors
        /// come either from an exception or from netsh's exit code.
        /// </summary>
        private static void TrySetFirewallApp(string ruleName, string path, out string error)
        {
            // INetFwPolicy2
            dynamic firewallPolicy = null;
            dynamic currentFirewallPolicy = null;
            dynamic firewallRule = null;

            try
            {
                error = String.Empty;
                firewallPolicy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));
                currentFirewallPolicy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));

                dynamic currentProfiles = firewallPolicy.CurrentProfileTypes;

                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "netsh.exe",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        Arguments = " advfirewall firewall add rule name=\"" + (ruleName ?? "").Replace("\"", "") + "\" dir=in action=allow enable=yes program=\"" + (path ?? "").Replace("\"", "") + "\"",
                        RedirectStandardOutput = false
                    };
                    process.Start();
                    // Blocks until netsh exits, with no timeout.
                    process.WaitForExit();

                    // Exit code 1 is treated as failure; any other code leaves error empty. The
                    // message repeats the exact arguments so they can be run by hand.
                    if (process.ExitCode == 1)
                    {
                        error = "Something went wrong - please run \"netsh" + process.StartInfo.Arguments + "\" in a console (as Admin) to read the error";
                    }
                }
            }
            catch (Exception excp)
            {
                error = excp.Message;
            }
            finally
            {
                if (firewallRule != null)
                {
                    Marshal.ReleaseComObject(firewallRule);
                }

                if (firewallPolicy != null)
                {
                    Marshal.ReleaseComObject(firewallPolicy);
                }

                if (currentFirewallPolicy != null)
                {
                    Marshal.ReleaseComObject(currentFirewallPolicy);
                }
            }
        }

        private static void TryReserveURL(int port, out string error)
        {
            error = String.Empty;

            try
            {
                SecurityIdentifier worldSID = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                // Translating the SID gives the account name as the local system spells it, and
                // that name is what netsh receives in user=.
                NTAccount account = worldSID.Translate(typeof(NTAccount)) as NTAccount;

                string strCmdText;
                // The URL ends in a slash, which is the form netsh http urlacl expects.
                strCmdText = " http delete urlacl url=http://*:" + port.ToString() + "/ ";
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "netsh.exe",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        Arguments = strCmdText
                    };
                    process.Start();
                    process.WaitForExit();
                }

                // Add 
                strCmdText = " http add urlacl url=http://*:" + port.ToString() + "/ user=\"" + account.ToString() +"\"";
                // These log lines record the SID, the resolved name and the exact command, which
                // the error message below refers to as "the above command".
                LogWrite("--> WellKnownSidType.WorldSid  <" + worldSID.ToString() + ">", logFile);
                LogWrite("--> WorldSid to NTAccount      <" + account + ">", logFile);
                LogWrite("netsh " + strCmdText + Environment.NewLine, logFile);
                using (Process process = new Process())
                {
                    process.StartInfo = new ProcessStartInfo()
                    {
                        FileName = "netsh.exe",
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        Arguments = strCmdText
                    };
                    process.Start();
                    process.WaitForExit();

                    if (process.ExitCode == 1)
                    {
                        error = "Something went wrong - please run the above command in a console (as Admin) to read the error";
                    }
                }
            }
            catch (Exception excp)
            {
                error = excp.Message;
            }
        }

        /// <summary>
        /// Ensures the directory exists and gives BuiltinUsers full control, inherited by files and
        /// subfolders. Each existing explicit or inherited rule naming Users causes the
        /// full-control rule to be added and the ACL to be written back. If no rule names Users,
        /// the same rule is added once after the loop.
        /// </summary>
        private static void TryUpdateFilesAuthorizations(string directoryPath, out string error)
        {
            try
            {
                error = String.Empty;

                //
                // create the product log file path
                //
                if (!Directory.Exists(directoryPath))
                {
                    //
                    // this is a weird case : because the installer is supposed to create it
                    // anyway, just create it here, do not write to log, not be able yet
                    //
                    Directory.CreateDirectory(directoryPath);
                }

                SecurityIdentifier usersSID = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
                // Translated to NTAccount so that it can be compared with rules fetched as
                // NTAccount below; the == operator on IdentityReference compares values, not
                // references.
                IdentityReference usersAccount = usersSID.Translate(typeof(System.Security.Principal.NTAccount));
                bool bUsersAccountFound = false;

                DirectorySecurity dSecurity = System.IO.Directory.GetAccessControl(directoryPath);

                // The two true arguments include both explicit and inherited rules, so a Users
                // rule inherited from a parent folder also counts as found.
                foreach (FileSystemAccessRule rule in dSecurity.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    // If users are already in the ACLs, grant them full control
                    if (rule.IdentityReference == usersAccount)
                    {
                        FileSystemAccessRule accessRule = new FileSystemAccessRule(usersAccount,
                            FileSystemRights.FullControl,
                            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
                            PropagationFlags.None, AccessControlType.Allow);
                        
                        dSecurity.AddAccessRule(accessRule);
                        // Writes the changed ACL to the directory right away; a second matching
                        // rule writes it again.
                        System.IO.Directory.SetAccessControl(directoryPath, dSecurity);

                        bUsersAccountFound = true;
                    }
                }

                // If the builtin users account is not found, add it with full control.
                if (!bUsersAccountFound)
                {
                    dSecurity.AddAccessRule(new FileSystemAccessRule(usersAccount, FileSystemRights.FullControl,
                        InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                    System.IO.Directory.SetAccessControl(directoryPath, dSecurity);
                }
                error = String.Empty;
            }
            catch (Exception excp)
            {
                error = excp.Message;
            }
        }

        /// <summary>
        /// Creates a SetUpdateEnvironment folder under CommonApplicationData, points logFile at
        /// SetUpdateEnvironment.log inside it, and appends a timestamped header. Any exception is
        /// swallowed; if it occurs before logFile is assigned, logging stays off for the whole run.
        /// </summary>
        private static void TryCreateLogFile()
        {
            try
            {
                //
                // create the public local app log file path
                //
                string commonAppProductPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SetUpdateEnvironment"); 
                if (!Directory.Exists(commonAppProductPath))
                {
                    Directory.CreateDirectory(commonAppProductPath);
                }
                logFile = Path.Combine(commonAppProductPath, "SetUpdateEnvironment.log");

                //
                // One time write
                //
                String logMessage;
                logMessage = "------------------------------------------------------" + Environment.NewLine;
                logMessage = logMessage + "SET_UPDATE_ENVIRONMENT_LOGS (" + DateTime.Now.ToString() + ")" + Environment.NewLine;
                logMessage = logMessage + "------------------------------------------------------" + Environment.NewLine;
                LogWrite(logMessage, logFile);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the file in append mode for each message, creating it if it is missing, and closes
        /// it straight away, so earlier lines are already on disk if the process ends. Every
        /// failure, including a null path, is silently dropped. The logFile parameter hides the
        /// static field, and callers pass that field.
        /// </summary>
        private static void LogWrite(String logMessage, String logFile)
        {
            try
            {
                using (StreamWriter LogWriter = new StreamWriter(logFile, true))
                {
                    LogWriter.WriteLine(logMessage);
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
