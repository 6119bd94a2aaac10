/*
 * Adds Windows Firewall rules for the installed program when installation is committed, and
 * removes them on uninstall, by running netsh from the installer hooks. Commit first asks netsh
 * whether a rule with the shared name exists. Only if none does, it adds one outbound and one
 * inbound allow rule for the program in the install directory. Uninstall deletes by that same
 * name, so one command covers both directional rules. Each netsh call goes through ExecuteCommand,
 * which runs it in a hidden window and waits for its exit code.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Security.Permissions;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

using System.Collections.Generic;

namespace Installer
{
    [RunInstaller(true)]
    public class EvmeRenInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// File name joined to the install directory to form the program path that each rule
        /// allows.
        /// </summary>
        public static string PROGNAME = "EvmeRen.exe";
        /// <summary>
        /// Rule name shared by the show, add and delete commands; they must agree for the existence
        /// check and the removal to match the rules that were added.
        /// </summary>
        private static string FIREWALL_RULE = "Evvonia Gateway Setup Firewall Rule";

        public EvmeRenInstaller()
               : base()
        {
        }

        /// <summary>
        /// インストール
        /// </summary>
        /// <param name="savedState"></param>
        [SecurityPermission(SecurityAction.Demand)]
        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);

            // A zero exit code from netsh's show command is taken to mean that a rule with this
            // name already exists.
            var existFirewallRule = (ExecuteCommand($"netsh advfirewall firewall show rule name=\"{FIREWALL_RULE}\"") == 0);
            if (existFirewallRule)
            {
                // Returning here leaves existing rules as they are, so a repeated commit does not
                // add a duplicate pair.
                return;
            }

            // Trailing backslashes are trimmed, so "C:\App\" becomes "C:\App" and Path.Combine
            // yields "C:\App\EvmeRen.exe".
            string targetDir = Context.Parameters["targetdir"].TrimEnd(new char[] { '\\' });
            string addFirewallRuleCommand = "";

            addFirewallRuleCommand = string.Join(" ", new string[] { "netsh advfirewall firewall add rule",
                                                                                     "action=allow",
                                                                                     "enable=yes",
                                                                                     "service=any",
                                                                                     "profile=any",
                                                                                     "direction=out",
                                                                                     "program=\"" + Path.Combine(targetDir, PROGNAME) + "\"",
                                                                                     "name=\"" + FIREWALL_RULE + "\""
                                                                                 });
            ExecuteCommand(addFirewallRuleCommand);

            // The inbound rule reuses the outbound rule's name and program and differs only in
            // direction.
            addFirewallRuleCommand = string.Join(" ", new string[] { "netsh advfirewall firewall add rule",
                                                                                     "action=allow",
                                                                                     "enable=yes",
                                                                                     "service=any",
                                                                                     "profile=any",
                                                                                     "direction=in",
                                                                                     "program=\"" + Path.Combine(targetDir, PROGNAME) + "\"",
                                                                                     "name=\"" + FIREWALL_RULE + "\""
                                                                                 });
            ExecuteCommand(addFirewallRuleCommand);
        }

        /// <summary>
        /// アンインストール
        /// </summary>
        /// <param name="savedState"></param>
        [SecurityPermission(SecurityAction.Demand)]
        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);

            // ファイアウォールの通信制限ルールを削除。
            string deleteFirewallRuleCommand = string.Join(" ", new string[] { "netsh advfirewall firewall delete rule",
                                                                                "profile=any",
                                                                                "name=\"" + FIREWALL_RULE + "\"" });
            // The exit code is ignored, so uninstall goes on even when no rule matched.
            ExecuteCommand(deleteFirewallRuleCommand);
        }

        /// <summary>
        /// 引数commandで渡されたコマンドを実行する。
        /// </summary>
        /// <param name="command">実行するコマンド</param>
        /// <returns>実行結果(exitCode)</returns>
        private int ExecuteCommand(string command)
        {
            // The command is split at its first space, so "netsh advfirewall firewall delete rule
            // ..." runs netsh with the rest as its arguments; the program name itself therefore
            // cannot contain a space.
            var separator = command.IndexOf(' ');

            var psInfo = new ProcessStartInfo();
            psInfo.WindowStyle = ProcessWindowStyle.Hidden;
            psInfo.FileName = separator < 0 ? command : command.Substring(0, separator);
            psInfo.Arguments = separator < 0 ? "" : command.Substring(separator + 1);

            using (var process = new Process { StartInfo = psInfo })
            {
                process.Start();
                // The process must have exited before ExitCode can be read.
                process.WaitForExit();

                return process.ExitCode;
            }
        }
    }
}
