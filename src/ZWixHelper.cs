/*
 * Runs a command line handed to a Windows Installer custom action without showing a window, and
 * reports the program's output as installer messages. QuietExecAndMsgOut reads the command from
 * CustomActionData and logs it. It splits the command with ParseExecLine into program and
 * arguments, then starts the process with both output streams redirected. Standard error is
 * gathered by an event handler while standard output is read on the calling thread. After exit, a
 * nonzero code fails the action with the gathered text as an error, and zero reports it as info.
 */
using System;
using System.Diagnostics;
using Microsoft.Deployment.WindowsInstaller;

[assembly: Microsoft.Tools.WindowsInstallerXml.AssemblyDefaultWixExtension(typeof(ZWixHelper.ZWixHelper))]

namespace ZWixHelper
{
    /// <summary>
    /// The assembly attribute above names this class as the assembly's default WiX extension.
    /// </summary>
    public class ZWixHelper : Microsoft.Tools.WindowsInstallerXml.WixExtension
    {

        /// <summary>
        /// Splits at the closing quote when the line starts with a quote, else at the first space.
        /// A line that is only a program name, quoted or not, gives that name and empty arguments;
        /// where no name is found, as in an empty line, both outputs stay unchanged.
        /// Example: "\"C:\a b\x.exe\" /q" gives fileName C:\a b\x.exe and arguments /q.
        /// </summary>
        private static void ParseExecLine(string cmd, ref string fileName, ref string arguments)
        {
            if (cmd.StartsWith("\""))
            {
                int firstDQ = cmd.IndexOf("\"", 1);
                // With no closing quote the method returns without touching either output.
                if (firstDQ > 0)
                {
                    arguments = cmd.Substring(firstDQ + 1).Trim();
                    fileName = cmd.Substring(0, firstDQ + 1).Trim().Trim(new char[] { '"' });
                }
            }
            else
            {
                int firstSpace = cmd.IndexOf(" ");
                // A line that begins with a space gives firstSpace 0, so neither branch runs and
                // both outputs stay unchanged.
                if (firstSpace > 0)
                {
                    arguments = cmd.Substring(firstSpace + 1).Trim();
                    fileName = cmd.Substring(0, firstSpace + 1).Trim();
                }
                else if (firstSpace < 0)
                {
                    fileName = cmd;
                }
            }
        }


        [CustomAction]
        public static  ActionResult QuietExecAndMsgOut(Session session)
        {
            string cmd = session["CustomActionData"];

            // msgout
            session.Message(InstallMessage.Info, new Record() { FormatString = cmd } );

            // parse
            string fileName = "", arguments = "";
            // Both outputs start empty, so any command ParseExecLine cannot split leaves fileName
            // empty and takes the failure path below.
            ParseExecLine(cmd, ref fileName, ref arguments);

            // check
            if (string.IsNullOrEmpty(fileName))
            {
                session.Message(InstallMessage.Error, new Record() { FormatString = "Error : empty programm name" } );
                return ActionResult.Failure;
            }

            // quiet run
            string sout = string.Empty;
            string serr = string.Empty;
            using (Process p = new Process())
            {
                p.StartInfo = new ProcessStartInfo(fileName, arguments)
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                // Standard error is read asynchronously while standard output is read on this
                // thread, so a full error pipe cannot block the child while this loop waits for
                // standard output.
                p.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        serr += e.Data + Environment.NewLine;
                    }
                };
                p.Start();
                // Asynchronous reading can only begin after Start, because the redirected stream
                // exists only once the process is running.
                p.BeginErrorReadLine();
                while (!p.StandardOutput.EndOfStream)
                {
                    string stdout = p.StandardOutput.ReadLine();
                    if (!string.IsNullOrEmpty(stdout))
                    {
                        sout += stdout + Environment.NewLine;
                    }
                }
                // The parameterless WaitForExit also waits for the asynchronous error reads to
                // finish, so serr is complete before it is used.
                p.WaitForExit();
                if (p.ExitCode != 0)
                {
                    // Collected standard output comes first, then standard error, so the original
                    // interleaving of the two streams is lost.
                    session.Message(InstallMessage.Error, new Record() { FormatString = "Error :" + Environment.NewLine + sout + serr });
                    return ActionResult.Failure;
                }
                
                // all is fine
                session.Message(InstallMessage.Info, new Record() { FormatString = "Info :" + Environment.NewLine + sout + serr });
                return ActionResult.Success;
            }
        }

    }
}
