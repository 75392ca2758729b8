/*
 * Runs one update request for one module, either as a Windows service or through the "--"
 * administration commands. In service mode the request words come from the OnStart arguments, or
 * else from the command line. They are parsed into an UpdateRequest and handed to Updater on a
 * background thread, and the service then stops itself. Rollback swaps the module folder with its
 * ".bak" copy. Check, Apply and Install compare version.txt with a remote manifest, then download
 * the package, verify its SHA-256 and swap it in through a ".new" folder. Run records the outcome
 * in a per-module state JSON file.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObnoRen
{
    internal enum UpdateAction { Check, Apply, Rollback, Install }
    /// <summary>
    /// Each module's lowercased name is both its folder name and its URL segment, e.g. WebBrowser
    /// becomes "webbrowser".
    /// </summary>
    internal enum UpdateModule { Fcomm, WebBrowser }

    internal static class ExitCodes
    {
        public const int Ok = 0, Error = 1, NothingToDo = 2, Locked = 4, FullInstallRequired = 5, InvalidRequest = 87;
    }

    internal static class Program
    {
        // Prikazy pro spravce a pro FORM studio; bez nich se proces spousti jako sluzba.
        private static int Main(string[] args)
        {
            // Only a first argument starting with "--" is a command; no arguments or other words
            // fall through to service mode.
            if (args.Length > 0 && args[0].StartsWith("--"))
            {
                switch (args[0])
                {
                    case "--install": return ServiceSetup.Install(Console.Out);
                    case "--uninstall": return ServiceSetup.Uninstall(Console.Out);
                    case "--start": return ServiceStarter.Run(args, 1, Console.Out);
                }
                // Reached only for an unrecognised "--" command.
                Console.WriteLine("Pouziti: ObnoRen --install | --uninstall | --start <modul> <akce>"
                    + " [--min-version <verze>] [--timeout <s>] [--result-file <soubor>]");
                return ExitCodes.InvalidRequest;
            }
            // ServiceBase.Run blocks until the service stops, so Ok is returned whatever the
            // update's own exit code was.
            ServiceBase.Run(new UpdateService(args));
            return ExitCodes.Ok;
        }
    }

    /// <summary>
    /// Sluzba ObnoRen: provede jeden pozadavek (modul, akce), zapise stav a sama se zastavi.
    /// </summary>
    internal sealed class UpdateService : ServiceBase
    {
        private readonly string[] commandLineArgs;

        // The service control manager hands the request to OnStart; mono-service hands it to Main.
        public UpdateService(string[] commandLineArgs)
        {
            ServiceName = "ObnoRen";
            this.commandLineArgs = commandLineArgs;
        }

        protected override void OnStart(string[] args)
        {
            // Start parameters from the service control manager win; when they are empty, the
            // process command line is used.
            string[] words = args != null && args.Length > 0 ? args : commandLineArgs;
            // The work runs on its own thread so OnStart returns at once.
            new Thread(() => Work(words)).Start();
        }

        private void Work(string[] words)
        {
            try
            {
                string error;
                UpdateRequest request = UpdateRequest.FromServiceArgs(words, out error);
                if (request == null)
                    EventLog.WriteEntry(error, EventLogEntryType.Error);
                else
                    new Updater(UpdateRequest.VelronixDataDir, UpdateRequest.DefaultStateDir,
                        ConfigurationManager.AppSettings["UpdateUrl"], text => EventLog.WriteEntry(text)).Run(request);
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
            }
            finally
            {
                // Stop runs in every case, including an invalid request, so each service start
                // handles exactly one request.
                Stop();
            }
        }
    }

    /// <summary>
    /// Aktualizace jednoho modulu ve slozce dataDir z balicku na updateUrl; vysledek zapise do
    /// stateDir\state-&lt;modul&gt;.json.
    /// </summary>
    internal sealed class Updater
    {
        private readonly string dataDir, stateDir;
        private readonly Uri updateUrl;
        private readonly Action<string> log;

        public Updater(string dataDir, string stateDir, string updateUrl, Action<string> log)
        {
            this.dataDir = dataDir;
            this.stateDir = stateDir;
            // A null or relative UpdateUrl throws here, inside Work's try, and ends up in the
            // event log.
            this.updateUrl = new Uri(updateUrl);
            this.log = log;
        }

        public int Run(UpdateRequest request)
        {
            string startedAt = DateTime.UtcNow.ToString("o");
            string name = request.Module.ToString().ToLowerInvariant();
            string moduleDir = Path.Combine(dataDir, name);
            int code;
            string error = null;
            // The state folder must exist before the action, because the downloaded package is
            // also stored there.
            Directory.CreateDirectory(stateDir);
            try
            {
                // Failures such as a network error, a hash mismatch or an extraction error become
                // Error with their message, so the state file is still written.
                code = RunAction(request.Action, name, moduleDir, out error);
            }
            catch (Exception ex)
            {
                code = ExitCodes.Error;
                error = ex.Message;
            }

            var state = new Dictionary<string, object>();
            state["startedAt"] = startedAt;
            state["exitCode"] = code;
            // Read after the action, so it shows the version now in place, or null if version.txt
            // is missing.
            state["currentVersion"] = ReadVersion(moduleDir);
            state["error"] = error;
            // The file is written as UTF-8 without a byte order mark, e.g. state-fcomm.json.
            File.WriteAllText(Path.Combine(stateDir, "state-" + name + ".json"),
                new JavaScriptSerializer().Serialize(state), new System.Text.UTF8Encoding(false));
            return code;
        }

        private int RunAction(UpdateAction action, string name, string moduleDir, out string error)
        {
            error = null;
            if (action == UpdateAction.Rollback)
            {
                string backup = moduleDir + ".bak", old = moduleDir + ".old";
                if (!Directory.Exists(backup))
                    return ExitCodes.NothingToDo;
                // Soucasna verze se odsune, aby se zamcene soubory poznaly driv, nez se neco zmeni.
                if (Directory.Exists(moduleDir) && !MoveModuleDir(moduleDir, old, out error))
                    return ExitCodes.Locked;
                Directory.Move(backup, moduleDir);
                // The replaced version is deleted, and the .bak folder has been consumed, so a
                // second Rollback returns NothingToDo.
                if (Directory.Exists(old))
                    Directory.Delete(old, true);
                return ExitCodes.Ok;
            }

            // With no installed version, only Install may continue.
            Version installed = Manifest.ParseVersion(ReadVersion(moduleDir));
            if (action != UpdateAction.Install && installed == null)
                return ExitCodes.FullInstallRequired;

            string proxy = WinHttpProxy.Apply();
            if (proxy != null)
                log("Proxy: " + proxy);
            Manifest manifest = Manifest.Load(new Uri(updateUrl, name + "/manifest.json"));
            // Install skips this comparison and reinstalls even the same or an older version;
            // Check returns Ok only when the manifest is newer.
            if (action != UpdateAction.Install && manifest.Version <= installed)
                return ExitCodes.NothingToDo;
            if (action == UpdateAction.Check)
                return ExitCodes.Ok;

            // Named after the last segment of the package URL; an earlier download with that name
            // is overwritten.
            string package = Path.Combine(stateDir, Path.GetFileName(manifest.Package.LocalPath));
            using (WebClient web = new WebClient())
                web.DownloadFile(manifest.Package, package);
            string sha256;
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(package))
                sha256 = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (!string.Equals(sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Balicek " + manifest.Package + " ma jiny kontrolni soucet SHA-256 nez manifest.");

            string newDir = moduleDir + ".new";
            // Removes a leftover from an interrupted run, since extraction fails on files that
            // already exist.
            if (Directory.Exists(newDir))
                Directory.Delete(newDir, true);
            ZipFile.ExtractToDirectory(package, newDir);
            // The current folder moves aside first, so locked files are found before anything is
            // replaced; on failure the extracted copy is discarded and the module stays as it was.
            if (Directory.Exists(moduleDir) && !MoveModuleDir(moduleDir, moduleDir + ".bak", out error))
            {
                Directory.Delete(newDir, true);
                return ExitCodes.Locked;
            }
            Directory.Move(newDir, moduleDir);
            // The manifest version overwrites any version.txt shipped in the package.
            File.WriteAllText(Path.Combine(moduleDir, "version.txt"), manifest.Version.ToString());
            return ExitCodes.Ok;
        }

        // Presune slozku modulu na target (starsi target nahradi); false, kdyz jsou jeji soubory pouzivane.
        private static bool MoveModuleDir(string moduleDir, string target, out string error)
        {
            // Directory.Move fails when the destination exists, so an older copy is deleted first.
            if (Directory.Exists(target))
                Directory.Delete(target, true);
            try
            {
                Directory.Move(moduleDir, target);
                error = null;
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                error = "Soubory modulu jsou pouzivane: " + ex.Message;
                return false;
            }
        }

        // Nainstalovana verze z version.txt; null, kdyz modul neni nainstalovany.
        private static string ReadVersion(string moduleDir)
        {
            string file = Path.Combine(moduleDir, "version.txt");
            // Trim drops a trailing newline or spaces around the version text.
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }
    }
}
