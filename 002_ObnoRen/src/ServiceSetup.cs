/*
 * Registers or removes the ObnoRen Windows service by running sc.exe with built command lines and
 * checking its exit codes. Install refuses to go on when the executable's folder is writable by
 * ordinary users. It then creates the service or reconfigures an existing one, sets its
 * description and access rights, and hardens the data folder. Only after that does it take over
 * the state folder. Every call to sc.exe goes through Sc, which can hide a failure's output when
 * the caller expects the call may fail.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;

namespace ObnoRen {
    /// <summary>
    /// Registrace a odregistrace windows sluzby ObnoRen pres sc.exe.
    /// </summary>
    internal static class ServiceSetup {
        /// <summary>
        /// Prava ke sluzbe: system ji ridi, administratori maji plny pristup,
        /// interaktivni a servisni uzivatele ji smi jen dotazovat, prihlaseni
        /// uzivatele ji smi i spustit.
        /// </summary>
        public const string ServiceSddl =
              "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)"
            + "(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)"
            + "(A;;CCLCSWLOCRRC;;;IU)"
            + "(A;;CCLCSWLOCRRC;;;SU)"
            + "(A;;CCLCSWRPLORC;;;AU)";

        public static int Install(TextWriter output) {
            string exe = Assembly.GetExecutingAssembly().Location;
            string dir = Path.GetDirectoryName(exe);
            // The service runs as LocalSystem from this path, so a folder that ordinary users can
            // write would let them swap the binary; installing stops here with code 1.
            if (SecureFs.AllowsUserWrite(dir)) {
                output.WriteLine("Slozka " + dir + " dovoluje zapis beznym uzivatelum. "
                    + "Sluzbu instalujte do Program Files.");
                return 1;
            }

            // The value is wrapped in escaped quotes, so the registered image path keeps its
            // quotes and a path with spaces stays one token.
            string binPath = "\"\\\"" + exe + "\\\"\"";
            // Exit code 0 means the service exists; the stop is quiet and its result ignored
            // because a stopped service makes it fail, and then the existing entry is reconfigured
            // instead of created.
            int rc = Sc("query ObnoRen", output, quiet: true);
            if (rc == 0) {
                Sc("stop ObnoRen", output, quiet: true);
                rc = Sc("config ObnoRen binPath= " + binPath
                    + " start= demand obj= LocalSystem DisplayName= \"ObnoRen\"",
                    output, quiet: false);
            } else {
                rc = Sc("create ObnoRen binPath= " + binPath
                    + " start= demand obj= LocalSystem DisplayName= \"ObnoRen\"",
                    output, quiet: false);
            }
            if (rc != 0) return 1;

            string description = "Aktualizace komunikacniho serveru fcomm a prohlizece FORM studia. "
                + "Spousti ji FORM studio, po aktualizaci skonci.";
            // Failure to set the description is neither reported nor fatal, unlike the sdset call
            // below.
            Sc("description ObnoRen \"" + description + "\"",
                output, quiet: true);
            if (Sc("sdset ObnoRen " + ServiceSddl, output, quiet: false) != 0) return 1;

            // Zabezpecit datovy adresar, do ktereho sluzba zapisuje.
            bool hardened;
            // A hardening failure is only a warning: installation still reports success, but the
            // state folder step below is skipped.
            try {
                List<string> results = SecureFs.HardenDataRoot(UpdateRequest.VelronixDataDir);
                output.WriteLine(UpdateRequest.VelronixDataDir + ": "
                    + (results.Count == 0 ? "zabezpecena"
                        : string.Join(", ", results.ToArray())));
                hardened = true;
            } catch (Exception ex) {
                output.WriteLine("Varovani: " + ex.Message
                    + " Sluzba moduly do teto slozky nenainstaluje.");
                hardened = false;
            }

            // Slozku se stavem aktualizaci, kterou zalozil bezny uzivatel, sluzba odsune
            // a zalozi si ji sama.
            if (hardened) {
                // A non-null result is the path the old folder was moved to.
                string moved = SecureFs.EnsureServiceDir(UpdateRequest.DefaultStateDir, true, null);
                if (moved != null)
                    output.WriteLine("Slozku " + UpdateRequest.DefaultStateDir
                        + " zalozil bezny uzivatel, odsunuta do " + moved + ".");
            }

            output.WriteLine("Sluzba ObnoRen je zaregistrovana (" + exe + ").");
            return 0;
        }

        public static int Uninstall(TextWriter output) {
            // A service that is not registered counts as successfully removed and returns 0.
            if (Sc("query ObnoRen", output, quiet: true) != 0) {
                output.WriteLine("Sluzba ObnoRen neni zaregistrovana.");
                return 0;
            }
            // The stop result is ignored; only the delete decides the exit code.
            Sc("stop ObnoRen", output, quiet: true);
            return Sc("delete ObnoRen", output, quiet: false) == 0 ? 0 : 1;
        }

        /// <summary>
        /// Runs sc.exe from the system directory by full path with no window, captures both
        /// streams, and returns its exit code. With quiet set, a non-zero code is returned without
        /// printing anything.
        /// </summary>
        private static int Sc(string args, TextWriter output, bool quiet) {
            ProcessStartInfo psi = new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "sc.exe"), args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi)) {
                string stdout = p.StandardOutput.ReadToEnd();
                string stderr = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0 && !quiet)
                    output.WriteLine("sc " + args + " -> " + p.ExitCode + Environment.NewLine
                        + stdout.Trim() + stderr.Trim());
                return p.ExitCode;
            }
        }
    }
}
