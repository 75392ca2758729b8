/*
 * Tests the updater in process on a throwaway root folder. Publish runs publish.py with python3 to
 * place an fcomm package and its manifest.json under root/served. Run passes a request through
 * UpdateRequest.FromServiceArgs into Updater, using root/data for modules, root/state for state
 * and the served folder as a file URL, then reads state-fcomm.json back and requires its exitCode
 * to equal the returned code. The tests cover install, check, apply and rollback, refusal before
 * install and on a changed hash, argument errors of the compiled exe, and proxy settings from
 * WINHTTP_PROXY variables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using ObnoRen;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The update work on temporary folders, with packages that stubs/update-server/publish.py
    /// publishes into a folder read through a file:// UpdateUrl.
    /// </summary>
    public class ObnoRenTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own random root and
        /// starts with no installed module.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private static string RepoRoot([CallerFilePath] string path = "")
        {
            // CallerFilePath is filled in at compile time with this source file's path, so two
            // steps up from tests/ObnoRenTests.cs reach the repository folder.
            return Path.GetDirectoryName(Path.GetDirectoryName(path));
        }

        private void Publish(string version)
        {
            // Each version gets its own source folder whose fcomm.txt reads "fcomm <version>". The
            // Module assertions use that text to tell which version is installed.
            string source = Path.Combine(root, "src-" + version);
            Directory.CreateDirectory(source);
            File.WriteAllText(Path.Combine(source, "fcomm.txt"), "fcomm " + version);
            var psi = new ProcessStartInfo("python3", "\"" + Path.Combine(RepoRoot(), "stubs", "update-server", "publish.py")
                + "\" \"" + Path.Combine(root, "served") + "\" fcomm " + version + " \"" + source + "\"");
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        private Dictionary<string, object> Run(UpdateAction action)
        {
            string error;
            // The module is passed as FCOMM in upper case to exercise the case-insensitive name
            // match. The error is not checked because both words are valid enum names.
            UpdateRequest request = UpdateRequest.FromServiceArgs(new[] { "FCOMM", action.ToString().ToLowerInvariant() }, out error);
            string stateDir = Path.Combine(root, "state");
            int code = new Updater(Path.Combine(root, "data"), stateDir,
                new Uri(Path.Combine(root, "served") + "/").AbsoluteUri, text => { }).Run(request);
            var state = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(
                File.ReadAllText(Path.Combine(stateDir, "state-fcomm.json")));
            // JavaScriptSerializer turns a small JSON integer into a boxed int, which is why it
            // can equal code.
            Assert.Equal(code, state["exitCode"]);
            return state;
        }

        private string Module(string file)
        {
            return File.ReadAllText(Path.Combine(root, "data", file));
        }

        [Fact]
        public void InstallCheckApplyAndRollback()
        {
            Publish("1.0");
            // One second earlier allows for a startedAt written with coarser precision than
            // UtcNow.
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            var state = Run(UpdateAction.Install);
            Assert.Equal(ExitCodes.Ok, state["exitCode"]);
            Assert.Equal("1.0", state["currentVersion"]);
            Assert.Null(state["error"]);
            // RoundtripKind keeps the UTC kind of the ISO text, so it compares correctly with a
            // UtcNow value.
            Assert.True(DateTime.Parse((string)state["startedAt"], null, System.Globalization.DateTimeStyles.RoundtripKind) >= before);
            Assert.Equal("fcomm 1.0", Module("fcomm/fcomm.txt"));

            Publish("1.1");
            Assert.Equal(ExitCodes.Ok, Run(UpdateAction.Check)["exitCode"]);
            // Check with 1.1 published leaves the installed 1.0 untouched, as version.txt in the
            // module folder shows.
            Assert.Equal("1.0", Module("fcomm/version.txt"));

            state = Run(UpdateAction.Apply);
            Assert.Equal(ExitCodes.Ok, state["exitCode"]);
            Assert.Equal("1.1", state["currentVersion"]);
            Assert.Equal("fcomm 1.1", Module("fcomm/fcomm.txt"));
            // Apply keeps the replaced version beside the module as fcomm.bak; rollback later
            // restores from it.
            Assert.Equal("fcomm 1.0", Module("fcomm.bak/fcomm.txt"));

            // Once the installed version equals the published one, repeating apply or check
            // reports NothingToDo.
            Assert.Equal(ExitCodes.NothingToDo, Run(UpdateAction.Apply)["exitCode"]);
            Assert.Equal(ExitCodes.NothingToDo, Run(UpdateAction.Check)["exitCode"]);

            state = Run(UpdateAction.Rollback);
            Assert.Equal(ExitCodes.Ok, state["exitCode"]);
            Assert.Equal("1.0", state["currentVersion"]);
            Assert.Equal("fcomm 1.0", Module("fcomm/fcomm.txt"));
            // After rolling back, a second rollback has nothing left to restore.
            Assert.Equal(ExitCodes.NothingToDo, Run(UpdateAction.Rollback)["exitCode"]);
        }

        [Fact]
        public void NotInstalledAndTamperedPackageAreRefused()
        {
            Publish("1.0");
            // Apply on a module never installed is refused with FullInstallRequired and no current
            // version, and check reports the same.
            var state = Run(UpdateAction.Apply);
            Assert.Equal(ExitCodes.FullInstallRequired, state["exitCode"]);
            Assert.Null(state["currentVersion"]);
            Assert.Equal(ExitCodes.FullInstallRequired, Run(UpdateAction.Check)["exitCode"]);

            Run(UpdateAction.Install);
            Publish("1.1");
            string manifest = Path.Combine(root, "served", "fcomm", "manifest.json");
            // Prefixing the hash with 00 makes it disagree with the package. The Replace relies on
            // publish.py writing "sha256": " with a space.
            File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("\"sha256\": \"", "\"sha256\": \"00"));
            state = Run(UpdateAction.Apply);
            Assert.Equal(ExitCodes.Error, state["exitCode"]);
            Assert.Contains("SHA-256", (string)state["error"]);
            Assert.Equal("1.0", state["currentVersion"]);
            Assert.Equal("fcomm 1.0", Module("fcomm/fcomm.txt"));
            // After the refused apply, 1.0 stays in place and no fcomm.bak is left behind.
            Assert.False(Directory.Exists(Path.Combine(root, "data", "fcomm.bak")));
        }

        [Fact]
        public void StartRefusesBadRequestsWith87()
        {
            string resultFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The unknown action frob is rejected. The result file holds the Czech error and the
            // list of valid actions.
            Assert.Equal(87, RunExe("--start fcomm frob --result-file \"" + resultFile + "\""));
            Assert.StartsWith("Neplatny pozadavek", File.ReadAllText(resultFile));
            Assert.Contains("check, apply, rollback, install", File.ReadAllText(resultFile));
            // A valid request is still rejected when --timeout is 0, and an unknown option alone
            // is rejected too.
            Assert.Equal(87, RunExe("--start fcomm check --timeout 0"));
            Assert.Equal(87, RunExe("--jinak"));
        }

        private static int RunExe(string arguments)
        {
            var psi = new ProcessStartInfo("mono", "\"" + typeof(UpdateRequest).Assembly.Location + "\" " + arguments);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            using (Process p = Process.Start(psi))
            {
                // Standard output is read to the end before WaitForExit so a full pipe buffer
                // cannot stall the child.
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void ProxyIsTakenFromWinHttp()
        {
            Environment.SetEnvironmentVariable("WINHTTP_PROXY", "http=127.0.0.1:3128;https=127.0.0.1:3129");
            Environment.SetEnvironmentVariable("WINHTTP_PROXY_BYPASS", "<local>;*.intra;server;10.1.*");
            IWebProxy previous = WebRequest.DefaultWebProxy;
            try
            {
                // Of the per-scheme entries, the https one (port 3129) is chosen. The returned
                // text names it and the bypass list.
                Assert.Equal("127.0.0.1:3129 (bez proxy: <local>;*.intra;server;10.1.*)", WinHttpProxy.Apply());
                var proxy = Assert.IsType<WebProxy>(WebRequest.DefaultWebProxy);
                Assert.Equal(new Uri("http://127.0.0.1:3129"), proxy.Address);
                // <local> turns on BypassProxyOnLocal, while *.intra, server and 10.1.* become
                // bypass patterns. example.org still goes through the proxy.
                Assert.True(proxy.BypassProxyOnLocal);
                Assert.True(proxy.IsBypassed(new Uri("http://server.intra/")));
                Assert.True(proxy.IsBypassed(new Uri("http://server:8080/")));
                Assert.True(proxy.IsBypassed(new Uri("http://10.1.2.3/")));
                Assert.False(proxy.IsBypassed(new Uri("http://example.org/")));
            }
            finally
            {
                // The variables and DefaultWebProxy are process-wide, so they are reset here to
                // keep them out of other tests.
                Environment.SetEnvironmentVariable("WINHTTP_PROXY", null);
                Environment.SetEnvironmentVariable("WINHTTP_PROXY_BYPASS", null);
                WebRequest.DefaultWebProxy = previous;
            }
        }
    }
}
