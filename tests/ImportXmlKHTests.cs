/*
 * Runs the ImportXmlKH program end to end. Run builds a fresh temporary folder holding a copy of
 * the exe, XML inputs written in code page 1250, a filelist.txt naming them and a stale
 * VetaB2.txt. It starts the exe under mono from another working directory and requires exit code
 * 0. Each test then reads the text files left in that folder. One test checks numbered
 * VetaA1/VetaA2 rows and a VetaData summary built from two files; the other checks the error files
 * for a missing DPHKH1 element and for missing inputs.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs ImportXmlKH.exe under Mono in a temporary folder, as a user starts it beside its
    /// filelist.txt, and reads the files it leaves. Needs DISPLAY (test.sh starts Xvfb).
    /// </summary>
    public class ImportXmlKHTests
    {
        /// <summary>
        /// Shared prologue: the declared windows-1250 encoding matches the encoding Run writes
        /// with, so characters such as ř survive the round trip.
        /// </summary>
        private const string Head = "<?xml version=\"1.0\" encoding=\"windows-1250\"?>\r\n"
            + "<Pisemnost xmlns:pis=\"http://example.org/pisemnost.xsd\" nazevSW=\"test\">";

        /// <summary>
        /// Arguments come in pairs of file name and content. A null content lists the name without
        /// creating the file, which is how the missing-file cases are built. An odd count throws
        /// IndexOutOfRangeException at xmlFiles[i + 1].
        /// </summary>
        private static string Run(params string[] xmlFiles)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            File.Copy(typeof(ImportXmlKH.Form1).Assembly.Location, Path.Combine(dir, "ImportXmlKH.exe"));
            var list = new StringBuilder();
            for (int i = 0; i < xmlFiles.Length; i += 2)
            {
                if (xmlFiles[i + 1] != null)
                    File.WriteAllText(Path.Combine(dir, xmlFiles[i]), xmlFiles[i + 1], Encoding.GetEncoding(1250));
                // Each name ends with CRLF. An empty name therefore becomes an empty line in
                // filelist.txt.
                list.Append(xmlFiles[i] + "\r\n");
            }
            File.WriteAllText(Path.Combine(dir, "filelist.txt"), list.ToString());
            // Output left from an earlier run. Both tests check that it no longer exists
            // afterwards, whether the import succeeds or fails.
            File.WriteAllText(Path.Combine(dir, "VetaB2.txt"), "z minuleho behu");

            // Started from another folder: the program finds its files beside the exe.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "ImportXmlKH.exe") + "\"");
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Path.GetTempPath();
            using (Process p = Process.Start(psi))
            {
                // Two minutes at most, so a hang fails the test instead of blocking it. Exit code
                // 0 is expected even for faulty input, because errors are reported through files.
                Assert.True(p.WaitForExit(120000), "ImportXmlKH did not exit");
                Assert.Equal(0, p.ExitCode);
            }
            return dir;
        }

        [Fact]
        public void ImportsListedFilesWithRunningNumbersAndTotals()
        {
            // prvni.xml has two VetaA1 rows out of input order (c_radku 10, then 9), one VetaA2
            // and header data. druhy.xml adds a third VetaA1 and a VetaD with rok 2099.
            string dir = Run(
                "prvni.xml", Head + "<DPHKH1 verzePis=\"01.02\">"
                    + "<VetaD rok=\"2026\" mesic=\"5\" khdph_forma=\"B\"/>"
                    + "<VetaP dic=\"12345678\" naz_obce=\"Plzeň\"/>"
                    + "<VetaA1 c_radku=\"10\" dic_odb=\"cz111\" c_evid_dd=\"E10\" zakl_dane1=\"100,50\"/>"
                    + "<VetaA1 c_radku=\"9\" dic_odb=\"cz222\" c_evid_dd=\"E9\" zakl_dane1=\"10\"/>"
                    + "<VetaA2 c_radku=\"1\" k_stat=\"de\" vatid_dod=\"123\" c_evid_dd=\"X1\" zakl_dane1=\"5\"/>"
                    + "</DPHKH1></Pisemnost>",
                "druhy.xml", Head + "<DPHKH1>"
                    + "<VetaD rok=\"2099\"/>"
                    + "<VetaA1 c_radku=\"1\" dic_odb=\"cz333\" c_evid_dd=\"E1\" zakl_dane1=\"0.25\"/>"
                    + "</DPHKH1></Pisemnost>");

            // E9 comes out before E10 although it follows it in the input. Running numbers
            // continue across files (1 to 3), DIČ values are upper-cased, and amounts are copied
            // as written, keeping 100,50 and 0.25 with their own separators.
            Assert.Equal(new[] {
                "\"1\",\"CZ222\",\"E9\",\"\",\"10\",\"\"",
                "\"2\",\"CZ111\",\"E10\",\"\",\"100,50\",\"\"",
                "\"3\",\"CZ333\",\"E1\",\"\",\"0.25\",\"\"" },
                File.ReadAllLines(Path.Combine(dir, "VetaA1.txt")));
            // k_stat and vatid_dod are joined and upper-cased: "de" plus "123" gives DE123.
            Assert.StartsWith("\"1\",\"DE123\",\"X1\",", File.ReadAllText(Path.Combine(dir, "VetaA2.txt")));

            string data = File.ReadAllText(Path.Combine(dir, "VetaData.txt"));
            Assert.Contains("rok=2026\r\n", data);
            Assert.Contains("naz_obce=Plzeň\r\n", data);
            // Header data comes from the first file only, so druhy's rok 2099 must not appear.
            Assert.DoesNotContain("2099", data);
            // 100,50 + 10 + 0.25 = 110.75, so both decimal separators are read as numbers. The
            // total may be written with either separator. A2ZaklDanA is the single VetaA2 base of
            // 5.
            Assert.Matches(@"\nA1ZaklDan=110[.,]75\r?\nA2ZaklDanA=5\r?\n", data);
            Assert.True(data.IndexOf("zkrobchjm=") < data.IndexOf("A1ZaklDan="));
            Assert.False(File.Exists(Path.Combine(dir, "VetaB2.txt")));
            // isLoading.txt is absent after a clean run; the faulty-input test shows it carries
            // the error otherwise.
            Assert.False(File.Exists(Path.Combine(dir, "isLoading.txt")));
        }

        [Fact]
        public void FaultyInputIsReportedAndOldOutputsAreGone()
        {
            // A Pisemnost without DPHKH1 writes the message to errInvalidXML.txt, yet
            // isLoading.txt is still created.
            string dir = Run("bez.xml", Head + "<JinaVeta/></Pisemnost>");
            Assert.Equal("Chybná struktura souboru, chybí element DPHKH1.",
                File.ReadAllText(Path.Combine(dir, "errInvalidXML.txt")));
            Assert.True(File.Exists(Path.Combine(dir, "isLoading.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "VetaB2.txt")));

            // The file is listed but never written, and the not-found message goes to
            // isLoading.txt with the name as listed.
            dir = Run("chybi.xml", null);
            Assert.Equal("Soubor \"chybi.xml\" nebyl nalezen.",
                File.ReadAllText(Path.Combine(dir, "isLoading.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "VetaB2.txt")));

            dir = Run("chybi/a.xml", null);
            Assert.Equal("Soubor \"chybi/a.xml\" nebyl nalezen.",
                File.ReadAllText(Path.Combine(dir, "isLoading.txt")));
            // An empty list line is treated as a file name and reported quoted as "".
            dir = Run("", null);
            Assert.Equal("Soubor \"\" nebyl nalezen.", File.ReadAllText(Path.Combine(dir, "isLoading.txt")));
        }
    }
}
