using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using Xunit;

namespace EvmeRen.Tests
{
    public class InstallerTests
    {
        // Plays the host's part: the repo's stubs/netsh stands in for Windows' netsh and keeps
        // its firewall rules in the file named by NETSH_RULES_FILE.
        [Fact]
        public void CommitAddsInAndOutRulesOnce_UninstallRemovesThem()
        {
            string stubsDir = FindStubsDir();
            string workDir = Path.Combine(Path.GetTempPath(), "evmeren-installer-" + Guid.NewGuid().ToString("N"));
            // A space in the folder checks that program="..." reaches netsh as one value.
            string targetDir = Path.Combine(workDir, "Program Files", "Evvonia");
            string program = Path.Combine(targetDir, "EvmeRen.exe");
            string rulesFile = Path.Combine(workDir, "rules.txt");
            Directory.CreateDirectory(targetDir);
            File.WriteAllText(rulesFile, "");

            string oldPath = Environment.GetEnvironmentVariable("PATH");
            string oldRules = Environment.GetEnvironmentVariable("NETSH_RULES_FILE");
            Environment.SetEnvironmentVariable("PATH", stubsDir + Path.PathSeparator + oldPath);
            Environment.SetEnvironmentVariable("NETSH_RULES_FILE", rulesFile);
            try
            {
                var installer = new Installer.EvmeRenInstaller
                {
                    Context = new InstallContext(null, new[] { "/targetdir=" + targetDir })
                };
                // Mono's InstallContext keeps the switch's leading '/' in the key ("/targetdir"),
                // where .NET Framework strips it; supply the key the installer reads.
                if (!installer.Context.Parameters.ContainsKey("targetdir"))
                {
                    installer.Context.Parameters["targetdir"] = targetDir;
                }
                var savedState = new Hashtable();

                installer.Install(savedState);
                installer.Commit(savedState);

                string[] rules = Rules(rulesFile);
                Assert.Equal(2, rules.Length);
                Assert.Single(rules, r => r.Contains("direction=in"));
                Assert.Single(rules, r => r.Contains("direction=out"));
                Assert.All(rules, r => Assert.Contains("program=" + program, r));

                // A second commit finds the rule by name and adds nothing.
                installer.Commit(savedState);
                Assert.Equal(2, Rules(rulesFile).Length);

                installer.Uninstall(savedState);
                Assert.Empty(Rules(rulesFile));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", oldPath);
                Environment.SetEnvironmentVariable("NETSH_RULES_FILE", oldRules);
                try { Directory.Delete(workDir, true); } catch (IOException) { }
            }
        }

        private static string[] Rules(string rulesFile) =>
            File.ReadAllLines(rulesFile).Where(l => l.Trim().Length > 0).ToArray();

        private static string FindStubsDir()
        {
            // AppContext.BaseDirectory rather than Assembly.Location: xunit shadow-copies test
            // assemblies on .NET Framework/Mono, so Location points into a cache folder.
            string dir = AppContext.BaseDirectory;
            for (; dir != null; dir = Path.GetDirectoryName(dir))
            {
                if (File.Exists(Path.Combine(dir, "stubs", "netsh")))
                {
                    return Path.Combine(dir, "stubs");
                }
            }
            throw new InvalidOperationException("No folder containing stubs/netsh above " + AppContext.BaseDirectory);
        }
    }
}
