using System;
using System.IO;

namespace ObnoRen {
    /// <summary>
    /// Pozadavek na sluzbu: modul a akce, jak je predava ServiceStarter (&lt;modul&gt; &lt;akce&gt;).
    /// </summary>
    internal sealed class UpdateRequest {
        /// <summary>
        /// CommonApplicationData\Velronix; each module is installed in a folder of its own here,
        /// named in lower case (fcomm, webbrowser).
        /// </summary>
        public static readonly string VelronixDataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Velronix");

        /// <summary>
        /// State files (state-&lt;module&gt;.json) and downloaded packages.
        /// </summary>
        public static readonly string DefaultStateDir = Path.Combine(VelronixDataDir, "ObnoRen");

        public UpdateModule Module;
        public UpdateAction Action;

        /// <summary>
        /// Exactly two words, a module and an action named as in the enums, in any case. Returns
        /// null with a Czech error line when they are not.
        /// </summary>
        public static UpdateRequest FromServiceArgs(string[] args, out string error) {
            UpdateModule module;
            UpdateAction action;
            if (args == null || args.Length != 2 || !TryParse(args[0], out module) || !TryParse(args[1], out action)) {
                error = "Neplatny pozadavek, ocekava se <modul> <akce>: modul " + Names(typeof(UpdateModule))
                    + ", akce " + Names(typeof(UpdateAction)) + ".";
                return null;
            }
            error = null;
            return new UpdateRequest { Module = module, Action = action };
        }

        // Enum.TryParse by prijal i cisla, proto se porovnavaji jen jmena.
        private static bool TryParse<T>(string word, out T value) where T : struct {
            foreach (string name in Enum.GetNames(typeof(T))) {
                if (string.Equals(name, word, StringComparison.OrdinalIgnoreCase)) {
                    value = (T)Enum.Parse(typeof(T), name);
                    return true;
                }
            }
            value = default(T);
            return false;
        }

        private static string Names(Type enumType) {
            return string.Join(", ", Enum.GetNames(enumType)).ToLowerInvariant();
        }
    }
}
