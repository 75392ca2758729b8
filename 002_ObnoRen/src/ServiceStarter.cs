/*
 * Starts the ObnoRen service for one module and action, waits for it to finish, and turns the
 * state file it wrote into an exit code and a one-line summary. The arguments are checked before
 * the service is touched. One deadline covers waiting for a busy service, starting it, and waiting
 * for it to stop. A state file counts only if its startedAt is no more than 5 s before the start
 * request. An optional minimum version can turn a success code into a failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;

namespace ObnoRen {
    /// <summary>
    /// Spusti sluzbu ObnoRen s modulem a akci (--start &lt;modul&gt; &lt;akce&gt;),
    /// pocka na jeji dokonceni a vrati kod z jejiho stavoveho souboru.
    /// </summary>
    internal static class ServiceStarter {
        private const int ErrorServiceAlreadyRunning = 1056;   // ERROR_SERVICE_ALREADY_RUNNING
        private const int ErrorServiceDoesNotExist = 1060;     // ERROR_SERVICE_DOES_NOT_EXIST

        private const int ExitOk = 0;
        private const int ExitGeneral = 1;
        private const int ExitUpdateAvailable = 2;
        private const int ExitBusy = 4;
        private const int ExitInvalidRequest = 87;
        /// <summary>
        /// 900 s is 15 minutes and is shared by every wait in one run.
        /// </summary>
        private const int DefaultTimeoutSeconds = 900;

        public static int Run(string[] args, int start, TextWriter output) {
            string resultFile = null;
            // resultFile is passed by ref so a path parsed before a later failure is still used; a
            // failure before --result-file is read writes no file.
            int code = RunCore(args, start, output, ref resultFile, out string summary);
            output.WriteLine(summary);
            if (!string.IsNullOrEmpty(resultFile)) {
                try {
                    // ASCII encoding writes any non-ASCII character in the summary as '?'.
                    File.WriteAllText(resultFile, summary + "\r\n", System.Text.Encoding.ASCII);
                } catch (Exception ex) {
                    output.WriteLine("Vysledek nejde zapsat do " + resultFile + ": " + ex.Message);
                }
            }
            return code;
        }

        private static int RunCore(string[] args, int start, TextWriter output,
                                   ref string resultFile, out string summary) {
            // Two arguments are needed from start onward; with start = 1, args of length 3 is the
            // minimum.
            if (args.Length < start + 2) {
                summary = "--start ceka <modul> <akce>.";
                return ExitInvalidRequest;
            }
            string module = args[start].Trim().ToLowerInvariant();
            string action = args[start + 1].Trim().ToLowerInvariant();

            Version minVersion = null;
            int timeout = DefaultTimeoutSeconds;
            // Options come in key/value pairs; an unknown key or a value that fails to parse ends
            // with 87.
            for (int i = start + 2; i < args.Length; i++) {
                string key = args[i].ToLowerInvariant();
                if (i + 1 >= args.Length) {
                    summary = "Volba " + args[i] + " potrebuje hodnotu.";
                    return ExitInvalidRequest;
                }
                string value = args[++i];
                // minVersion is assigned inside the condition; if parsing gives null, control
                // falls through to the error below.
                if (key == "--min-version" && (minVersion = Manifest.ParseVersion(value)) != null)
                    continue;
                if (key == "--timeout" && int.TryParse(value, out timeout) && timeout > 0)
                    continue;
                if (key == "--result-file") { resultFile = value; continue; }
                // i has already moved to the value, so args[i - 1] is the key as typed.
                summary = "Neplatna volba " + args[i - 1] + " " + value + ".";
                return ExitInvalidRequest;
            }

            // Only the validation and its error text are used; the parsed request is discarded.
            if (UpdateRequest.FromServiceArgs(new string[] { module, action }, out string error) == null) {
                summary = error;
                return ExitInvalidRequest;
            }

            // The module is lowercased above, so "FCOMM" and "fcomm" read the same
            // state-fcomm.json.
            string stateFile = Path.Combine(UpdateRequest.DefaultStateDir, "state-" + module + ".json");
            DateTime deadline = DateTime.UtcNow.AddSeconds(timeout);
            DateTime requested;

            try {
                using (ServiceController sc = new ServiceController("ObnoRen")) {
                    // If another caller starts the service between the wait and Start, error 1056
                    // is retried every second until the deadline; after that the exception
                    // propagates.
                    while (true) {
                        try {
                            if (!WaitStopped(sc, deadline)) {
                                summary = "Sluzba ObnoRen je obsazena jinou aktualizaci.";
                                return ExitBusy;
                            }
                            // Taken just before Start, so state left by an earlier run can be
                            // rejected below.
                            requested = DateTime.UtcNow;
                            sc.Start(new string[] { module, action });
                            break;
                        } catch (InvalidOperationException ex) when (Win32Code(ex) == ErrorServiceAlreadyRunning && DateTime.UtcNow < deadline) {
                            Thread.Sleep(1000);
                        }
                    }
                    output.WriteLine("Sluzba spustena: " + module + ' ' + action);
                    // A status read right after Start could still be Stopped, which would end the
                    // next wait at once.
                    Thread.Sleep(500);

                    // On timeout the service keeps running; the caller gets 1 and the path where
                    // the result will appear.
                    if (!WaitStopped(sc, deadline)) {
                        summary = "Sluzba nedobehla do " + timeout + " s (bezi dal, vysledek bude v " + stateFile + ").";
                        return ExitGeneral;
                    }
                }
            } catch (InvalidOperationException ex) when (Win32Code(ex) == ErrorServiceDoesNotExist) {
                summary = "Sluzba ObnoRen neni nainstalovana.";
                return ExitGeneral;
            }

            // The 5 s margin allows for clock skew: a request at t accepts startedAt from t − 5 s
            // onward.
            StateInfo state = ReadState(stateFile, requested.AddSeconds(-5));
            if (state == null) {
                summary = "Sluzba nezapsala vysledek do " + stateFile + ".";
                return ExitGeneral;
            }

            // A missing or non-integer exitCode is reported as general failure 1.
            int code = state.ExitCode ?? ExitGeneral;
            summary = module + ' ' + action + ": kod " + code + ", verze " + (state.CurrentVersion ?? "-")
                + (state.Error != null ? " (" + state.Error + ")" : "");

            // Only codes 0 and 2 are checked against the minimum version; any other code is
            // returned unchanged.
            if (code == ExitOk || code == ExitUpdateAvailable) {
                if (minVersion != null) {
                    Version installed = Manifest.ParseVersion(state.CurrentVersion);
                    if (installed == null || Normalize(installed) < Normalize(minVersion)) {
                        summary = module + ": nainstalovana verze " + (state.CurrentVersion ?? "zadna")
                            + " je nizsi nez pozadovana " + minVersion
                            + (state.Error != null ? " (" + state.Error + ")" : "") + '.';
                        return ExitGeneral;
                    }
                }
            }
            return code;
        }

        /// <summary>
        /// Gives 0 when there is no inner Win32Exception, so the exception filters above do not
        /// match.
        /// </summary>
        private static int Win32Code(Exception ex) {
            return (ex.InnerException as System.ComponentModel.Win32Exception)?.NativeErrorCode ?? 0;
        }

        /// <summary>
        /// Ceka, dokud sluzba neni ve stavu Stopped; po uplynuti terminu vrati false.
        /// </summary>
        private static bool WaitStopped(ServiceController sc, DateTime deadline) {
            // Status is checked before the deadline, so a service already stopped returns true
            // even when the deadline has passed.
            while (true) {
                sc.Refresh();
                if (sc.Status == ServiceControllerStatus.Stopped) return true;
                if (DateTime.UtcNow > deadline) return false;
                Thread.Sleep(500);
            }
        }

        private static Version Normalize(Version v) {
            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        /// <summary>
        /// Values taken from the state file; each one is null when its key is missing.
        /// </summary>
        private sealed class StateInfo {
            public int? ExitCode;
            public string CurrentVersion;
            public string Error;
        }

        /// <summary>
        /// Returns null when the file is missing, not valid JSON, not a JSON object, has no
        /// readable startedAt, or is older than notBeforeUtc. An IOException, such as the service
        /// still writing, is retried up to 10 times 200 ms apart, then null.
        /// </summary>
        private static StateInfo ReadState(string path, DateTime notBeforeUtc) {
            // Stav starsi nez nase spusteni se nepocita.
            for (int attempt = 0; attempt < 10; attempt++) {
                try {
                    if (!File.Exists(path)) return null;
                    var d = new JavaScriptSerializer().DeserializeObject(
                        File.ReadAllText(path, System.Text.Encoding.UTF8)) as Dictionary<string, object>;
                    if (d == null) return null;

                    DateTime startedAt;
                    // A timestamp without an offset is taken as UTC, and one with an offset is
                    // converted to UTC, so it compares directly with notBeforeUtc.
                    if (!DateTime.TryParse(Str(d, "startedAt"), CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out startedAt)
                        || startedAt < notBeforeUtc)
                        return null;

                    int code;
                    return new StateInfo {
                        ExitCode = int.TryParse(Str(d, "exitCode"), out code) ? code : (int?)null,
                        CurrentVersion = Str(d, "currentVersion"),
                        Error = Str(d, "error")
                    };
                } catch (IOException) { Thread.Sleep(200); } catch (ArgumentException) { return null; }
            }
            // Reached only after all 10 attempts threw IOException, about 2 s of retries.
            return null;
        }

        /// <summary>
        /// Missing keys and JSON nulls give null; other values are formatted with the invariant
        /// culture, so the number 3 becomes "3".
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key) {
            object v;
            return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : null;
        }
    }
}
