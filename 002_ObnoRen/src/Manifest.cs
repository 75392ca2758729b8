/*
 * Downloads a JSON document with WebClient and checks that it has a readable version, a package
 * name and a SHA-256 text. It then builds a Manifest whose package address is resolved relative to
 * the manifest URL. A missing or malformed field ends in InvalidDataException, so no half-filled
 * object is returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web.Script.Serialization;

namespace ObnoRen {
    /// <summary>
    /// Popis nejnovejsiho balicku modulu na aktualizacnim serveru:
    /// {"version":"1.1.0","package":"fcomm-1.1.0.zip","sha256":"&lt;hex&gt;"}.
    /// </summary>
    internal sealed class Manifest {
        public Version Version;
        /// <summary>
        /// The package's address, resolved against the manifest's own.
        /// </summary>
        public Uri Package;
        public string Sha256;

        public static Manifest Load(Uri url) {
            string json;
            using (WebClient web = new WebClient()) {
                web.Encoding = System.Text.Encoding.UTF8;
                json = web.DownloadString(url);
            }
            // A JSON object comes back as Dictionary<string, object>. An array or scalar at the
            // top level becomes null through the as cast and is refused below.
            var d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            object version, package, sha256;
            Manifest manifest = new Manifest();
            // Version is assigned inside the condition so it is parsed only once. A field of
            // another JSON type, such as a number, fails its as-string cast and counts as missing.
            if (d == null || !d.TryGetValue("version", out version) || !d.TryGetValue("package", out package)
                || !d.TryGetValue("sha256", out sha256) || (manifest.Version = ParseVersion(version as string)) == null
                || string.IsNullOrEmpty(package as string) || string.IsNullOrEmpty(sha256 as string))
                throw new InvalidDataException("Manifest " + url + " je neplatny.");
            // A relative name like fcomm-1.1.0.zip against .../fcomm/manifest.json gives
            // .../fcomm/fcomm-1.1.0.zip. An absolute URI in the field replaces the base.
            manifest.Package = new Uri(url, (string)package);
            manifest.Sha256 = (string)sha256;
            return manifest;
        }

        /// <summary>
        /// Null for null, empty or unreadable text.
        /// </summary>
        public static Version ParseVersion(string text) {
            Version version;
            return Version.TryParse(text, out version) ? version : null;
        }
    }
}
