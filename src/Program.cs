/*
 * Installs or uninstalls an Exchange transport agent, depending on whether any command-line
 * argument is given. It first ensures a data folder and a marker file exist, then adds or removes
 * a Run registry entry for a notifier, then runs a fixed list of PowerShell commands under two
 * snap-in console files in turn. Finally it starts the notifier on install or kills its processes
 * on uninstall. Any exception reaching the outer catch is shown in a message box tagged with
 * DebugID.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
namespace RenvaBex
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // DebugID marks how far execution got. On install, a failure in the third command of
            // the first loop shows 1006: 1001, then 1002 and 1003 from the two steps before the
            // loops, then one increment per command.
            int DebugID = 1001;

            try
            {
                string OptionsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RenvaBex\\MailValve EX");

                string InfoKeyPath = Path.Combine(OptionsFolder, "tx31");

                Directory.CreateDirectory(OptionsFolder);

                // Written only when absent, so it keeps the Base64 of the UTC date of the first
                // run, in invariant yyyy-MM-dd form.
                if (!File.Exists(InfoKeyPath))
                    File.WriteAllLines(InfoKeyPath, new string[] { Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(DateTime.UtcNow.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture))) });


                // Note: (currently,) this should run on Desktop, Local Admin session
                string InstPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

                string notifierPath = Path.Combine(InstPath, "MVTrialNotifier.exe");

                // Opens HKLM for writing, which fails without administrator rights and sends
                // control to the outer catch.
                Microsoft.Win32.RegistryKey RunKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run");

                try
                {
                    if (RunKey != null)
                    {
                        // No arguments means install; any argument, whatever its value, means
                        // uninstall.
                        if (args.Length == 0)
                            RunKey.SetValue("MailValve EX", notifierPath);
                        else
                            RunKey.DeleteValue("MailValve EX", false);
                    }
                }
                finally
                {
                    if (RunKey != null)
                        RunKey.Dispose();
                }

                string ConsoleFile = Path.Combine(InstPath, "exshell.psc1");
                string agentPath = Path.Combine(InstPath, "MailValveEX.dll");
                string RunArgs1 = "-PSConsoleFile \"" + ConsoleFile + "\" -command ";

                string ConsoleFile2 = Path.Combine(InstPath, "exshell2010.psc1");
                string RunArgs2 = "-PSConsoleFile \"" + ConsoleFile2 + "\" -command ";

                DebugID++;

                Process PowerShell = new Process();
                PowerShell.StartInfo.CreateNoWindow = true;
                PowerShell.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                PowerShell.StartInfo.FileName = "powershell";

                DebugID++;

                string[] Scripts;

                if (args.Length == 0)
                    Scripts = new string[]{"Net Stop MSExchangeTransport",
                        "Install-TransportAgent -Name 'MailValve EX' -AssemblyPath '" + agentPath.Replace("'", "''") + "' -TransportAgentFactory RenvaBex.MailValveEXAgentFactory",
                        "Enable-Transportagent -Identity 'MailValve EX'", "Get-TransportAgent -Identity 'MailValve EX'", "Net Start MSExchangeTransport"};
                else Scripts = new string[]{"Net Stop MSExchangeTransport",
                        "Uninstall-TransportAgent -Identity 'MailValve EX' -Confirm:$False", "Net Start MSExchangeTransport"};

                // The transport service is stopped first and restarted last, so the agent change
                // happens while it is down.
                foreach (string Script in Scripts)
                {
                    DebugID++;

                    PowerShell.StartInfo.Arguments = RunArgs1 + Script;
                    PowerShell.Start();
                    // The Process object is reused, and waiting ensures each command finishes
                    // before the next starts. A command that fails inside PowerShell raises no
                    // exception here, so only launch failures reach the catch.
                    PowerShell.WaitForExit();
                }

                // The same commands run again with the second console file, so both console files
                // get the full sequence.
                foreach (string Script in Scripts)
                {
                    DebugID++;

                    PowerShell.StartInfo.Arguments = RunArgs2 + Script;
                    PowerShell.Start();
                    PowerShell.WaitForExit();
                }

                // Launch System tray notifier

                {
                    if (args.Length == 0)
                    {
                        var processRun = new Process();
                        processRun.StartInfo.FileName = notifierPath;
                        processRun.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        processRun.Start();
                    }
                    else
                    {
                        try
                        {
                            Process[] processes = Process.GetProcessesByName("MVTrialNotifier");

                            foreach (Process process in processes)
                            {
                                // An exception from any Kill ends the loop and is ignored, leaving
                                // the rest of the processes running.
                                process.Kill();
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
            catch (Exception x)
            {
                MessageBox.Show("Error occurred while attempting to install TransportAgent: " + x.Message + "\r\nContact support@renvabex.com for help.", "Installation Error " + DebugID.ToString(), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
