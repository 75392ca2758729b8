/*
 * Reads a list of XML paths from filelist.txt, checks that each file has a Pisemnost element whose
 * first child is DPHKH1, and counts that element's children to size the progress bar. Each listed
 * file is then reloaded with its Pisemnost start tag stripped of attributes. VetaD and VetaP
 * records become name=value lines, and A1–A4, B1 and B2 records become quoted CSV rows appended to
 * one text file per section. Numeric attributes of A1, A2, A4, A5, B1, B2 and B3 records are
 * summed across all files, and the totals are appended to VetaData.txt under the names in
 * fldNamesArrayList. When filelist.txt exists, the whole run happens in Shown and the process then
 * exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;

namespace ImportXmlKH
{
    public partial class Form1 : Form
    {
        // Seznam obecných atributů
        private const string cDXMLNames = "c_jed_vyzvy,ctvrt,d_poddp,d_zjist,khdph_forma,mesic,rok,vyzva_odp,zdobd_do,zdobd_od";
        /// <summary>
        /// Like the D list, this list is read only from the first file's VetaP element and written
        /// as one name=value line per entry, in this order.
        /// </summary>
        private const string cPXMLNames = "c_orient,c_pop,c_pracufo,c_telef,c_ufo,dic,email,id_dats,jmeno,naz_obce,opr_jmeno,opr_postaveni,opr_prijmeni,prijmeni,psc,sest_jmeno,sest_prijmeni,sest_telef,stat,titul,typ_ds,ulice,zast_dat_nar,zast_ev_cislo,zast_ic,zast_jmeno,zast_kod,zast_nazev,zast_prijmeni,zast_typ,zkrobchjm";
        // Seznam atributů podle tabulek
        private const string cA1XMLNames = "c_radku,dic_odb,c_evid_dd,duzp,zakl_dane1,kod_pred_pl";
        /// <summary>
        /// In the CSV lists, position 0 is c_radku, which is never read from XML but replaced by a
        /// running row counter. Position 1 is uppercased, and for A2 and A3 it is prefixed with
        /// k_stat.
        /// </summary>
        private const string cA2XMLNames = "c_radku,vatid_dod,c_evid_dd,dppd,zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3";
        private const string cA3XMLNames = "c_radku,vatid_odb,jm_prijm_obch,d_narozeni,m_pobytu_sidlo,c_evid_dd,dup,osv_plneni";
        private const string cA4XMLNames = "c_radku,dic_odb,c_evid_dd,dppd,zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3,kod_rezim_pl,zdph_44";
        /// <summary>
        /// A5 and B3 have no c_radku; they are only summed, never written as CSV rows.
        /// </summary>
        private const string cA5XMLNames = "zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3";
        private const string cB1XMLNames = "c_radku,dic_dod,c_evid_dd,duzp,zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3,kod_pred_pl";
        private const string cB2XMLNames = "c_radku,dic_dod,c_evid_dd,dppd,zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3,pomer,zdph_44";
        private const string cB3XMLNames = "zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3";
        // Seznam atributů pro výpočty A1-A5
        private const string cA1CalcXMLNames = "zakl_dane1";
        /// <summary>
        /// An attribute's index in a Calc list is the slot it adds into, so each list must line up
        /// with the matching row of fldNamesArrayList. For example, dan2 is index 3 here and lands
        /// in A2DanB. The A1 list has one entry, so A1 sums only zakl_dane1.
        /// </summary>
        private const string cA2CalcXMLNames = "zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3";
        private const string cA4CalcXMLNames = "zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3";
        private const string cA5CalcXMLNames = "zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3";
        private const string cB1CalcXMLNames = "zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3";
        private const string cB2CalcXMLNames = "zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3";
        private const string cB3CalcXMLNames = "zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3";

        /// <summary>
        /// All these file names are relative, so they resolve against the current directory, which
        /// SetCurrentDir sets to the executable's folder.
        /// </summary>
        private const string cFileListName = "filelist.txt";
        private const string cErrInvalidXML = "errInvalidXML.txt";
        private const string cIsLoading = "isLoading.txt";

        // List jmen atributů (data-properties) pro výpočty A1-A5
        private string[][] fldNamesArrayList = new string[][] { 
            new  String[] {"A1ZaklDan"},
            new  String[] {"A2ZaklDanA", "A2DanA", "A2ZaklDanB", "A2DanB", "A2ZaklDanC", "A2DanC"},
            new  String[] {"A4ZaklDanA", "A4DanA", "A4ZaklDanB", "A4DanB", "A4ZaklDanC", "A4DanC"},
            new  String[] {"A5ZaklDanA1", "A5DanA1", "A5ZaklDanB1", "A5DanB1", "A5ZaklDanC1", "A5DanC1"},
            new  String[] {"B1ZaklDanA", "B1DanA", "B1ZaklDanB", "B1DanB", "B1ZaklDanC", "B1DanC"},
            new  String[] {"B2ZaklDanA", "B2DanA", "B2ZaklDanB", "B2DanB", "B2ZaklDanC", "B2DanC"},
            new  String[] {"B3ZaklDanA1", "B3DanA1", "B3ZaklDanB1", "B3DanB1", "B3ZaklDanC1", "B3DanC1"}
        };

        /// <summary>
        /// When a file list is present, the form is shrunk to the progress strip and moved to the
        /// last position stored in size.txt.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            // This must run before any File.Exists call so that the relative names resolve against
            // the executable's folder.
            SetCurrentDir();
            // naskenuj předešlé umístění okna
            if (File.Exists(cFileListName))
            {
                // The memo panel holding the text box and buttons is hidden, which leaves only the
                // progress bar visible.
                paMemo.Visible = false;
                this.Width = 393;
                this.Height = 45;
                if (File.Exists("size.txt"))
                {
                    // size.txt holds Left on its first line and Top on its second; splitting on
                    // '\n' leaves any '\r' at the end of a line.
                    StreamReader s = new StreamReader("size.txt");
                    string[] fLines = s.ReadToEnd().Split('\n');
                    s.Close();
                    if (fLines.Length >= 1)
                    {
                        int number;
                        // Each coordinate is applied only if its line parses as an integer, and
                        // the trailing '\r' counts as whitespace for that parse. A missing or
                        // non-numeric line leaves that coordinate unchanged.
                        if (Int32.TryParse(fLines[0], out number))
                            this.Left = Convert.ToInt16(fLines[0]);
                        if (fLines.Length > 1 && Int32.TryParse(fLines[1], out number))
                            this.Top = Convert.ToInt16(fLines[1]);
                    }
                }
            }
            // The designer sets StartPosition to Manual. If no position was restored, both
            // coordinates are still 0, so Windows picks the location instead.
            if ((this.Left == 0) && (this.Top == 0))
                StartPosition = FormStartPosition.WindowsDefaultLocation;
        }

        /// <summary>
        /// Get attribute value by node and attribute names
        /// </summary>
        /// <param name="node"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        private string GetAttributeValue(XPathNavigator node, string name)
        {
            // GetAttribute returns an empty string, not null, for an absent attribute, so a
            // missing attribute yields "" here.
            return node.GetAttribute(name, "").Trim();
        }


        /// <summary>
        /// Get index position of item in CSV-list
        /// </summary>
        /// <param name="ACSVList"></param>
        /// <param name="AStringItem"></param>
        /// <returns></returns>
        private int GetItemIndex(string ACSVList, string AStringItem)
        {
            // This is an exact, case-sensitive search. For example, ("zakl_dane1,dan1", "dan1")
            // gives 1. Splitting an empty list gives a single empty item, so any non-empty name
            // returns -1.
            string[] fList = ACSVList.Split(',');
            for (int i = 0; i < fList.Length; i++)
            {
                if (fList[i].Equals(AStringItem))
                    return i;
            }
            return -1;
        }


        /// <summary>
        /// Convert attributes to CSV-text
        /// </summary>
        /// <param name="node"></param>
        /// <param name="AXMLNames"></param>
        /// <param name="ACalcXMLNames"></param>
        /// <param name="calcArray"></param>
        /// <param name="cisRadku"></param>
        /// <param name="AIsVATID"></param>
        /// <returns></returns>
        private string ParseAttributesToCsv(XPathNavigator node, string AXMLNames, string ACalcXMLNames, ref decimal[] calcArray, int cisRadku, bool AIsVATID = false)
        {
            // Builds one row in which every value is wrapped in double quotes and followed by a
            // comma; the trailing comma is removed after the loop. Any column named in
            // ACalcXMLNames is also added into calcArray at that name's index.
            StringBuilder sb = new StringBuilder();
            String[] fXMLNames = AXMLNames.Split(',');
            for (int i = 0; i < fXMLNames.Length; i++)
            {
                try
                {
                    // Because c_radku takes the shared counter, rows are numbered 1, 2, 3… across
                    // all files instead of keeping the file's own numbers.
                    string val = (fXMLNames[i] == "c_radku") ? Convert.ToString(cisRadku) : GetAttributeValue(node, fXMLNames[i]);
                    string atPrefix = string.Empty;
                    // Index 1 is the second column, such as dic_odb, vatid_dod or vatid_odb,
                    // depending on the section.
                    if (i == 1) // Prefix země sídla u DIC
                    {
                        // With AIsVATID set, the uppercased k_stat value is glued in front of the
                        // ID. For example, k_stat "de" and ID "123" become "DE123".
                        atPrefix = AIsVATID ? GetAttributeValue(node, "k_stat").ToUpper() : "";
                        val = val.ToUpper();
                    }
                    // The value is appended before the numeric parse below. A value that fails to
                    // parse is therefore still written to the row, and only its sum is skipped.
                    sb.Append("\"" + atPrefix + val + "\"");
                    sb.Append(',');
                    // Najdi atribut a sečti hodnotu
                    int index = GetItemIndex(ACalcXMLNames, fXMLNames[i]);
                    if (index > -1)
                        calcArray[index] += decimal.Parse(val.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // # pass #
                }
            }
            // One progress step is taken per record, matching one step per DPHKH1 child counted by
            // CheckXML.
            pBar1.PerformStep();
            if (sb.Length >= 1)
                sb.Length--;
            return sb.ToString();
        }


        /// <summary>
        /// Parse attribute values, sum and save to Calc-Array
        /// </summary>
        /// <param name="node"></param>
        /// <param name="AXMLNames"></param>
        /// <param name="ACalcXMLNames"></param>
        /// <param name="calcArray"></param>
        private void ParseAttributesToCalcArray(XPathNavigator node, string AXMLNames, string ACalcXMLNames, ref decimal[] calcArray)
        {
            // This does the same summing as ParseAttributesToCsv but produces no text; it is used
            // for A5 and B3, which have no row output.
            String[] fXMLNames = AXMLNames.Split(',');
            for (int i = 0; i < fXMLNames.Length; i++)
            {
                // Někdy dochází k chybě FormatException kvůli převodu textu na číslo pouze u některých záznamů
                try
                {
                    string val = GetAttributeValue(node, fXMLNames[i]);
                    // Najdi atribut a sečti hodnotu
                    int index = GetItemIndex(ACalcXMLNames, fXMLNames[i]);
                    if (index > -1)
                        calcArray[index] += decimal.Parse(val.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    // # pass #
                }
            }
            pBar1.PerformStep();
        }


        /// <summary>
        /// Convert attributes to text-value (key=value)
        /// </summary>
        /// <param name="node"></param>
        /// <param name="AXMLNames"></param>
        /// <returns></returns>
        private string ParseAttributesToValue(XPathNavigator node, string AXMLNames)
        {
            // Produces "name=value" lines ending in CRLF in list order. An absent attribute gives
            // "name=" with nothing after it.
            StringBuilder sb = new StringBuilder();
            String[] fXMLNames = AXMLNames.Split(',');
            for (int i = 0; i < fXMLNames.Length; i++)
            {
                sb.Append(fXMLNames[i] + "=" + GetAttributeValue(node, fXMLNames[i]) + "\r\n");
            }
            pBar1.PerformStep();
            return sb.ToString();
        }

        /// <summary>
        /// Reset encoding into UTF-8
        /// </summary>
        /// <param name="xmlDoc"></param>
        /// <param name="newEncoding"></param>
        /// <returns></returns>
        private XmlDocument ChangeXmlEncoding(XmlDocument xmlDoc, string newEncoding)
        {
            // The declaration is changed only when it is the document's first node; otherwise the
            // document is returned untouched.
            if (xmlDoc.FirstChild.NodeType == XmlNodeType.XmlDeclaration)
            {
                XmlDeclaration xmldecl = (XmlDeclaration)xmlDoc.FirstChild;
                xmldecl.Encoding = newEncoding;
            }
            return xmlDoc;
        }

        /// <summary>
        /// Struct in original file is like: <Pisemnost xmlns:pis="http://.../pisemnost_nf_v42.xsd">
        /// This struct search for for “<Pisemnost” and setting string between it and next “>” char.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public Stream RemoveNamespaces(string filename)
        {
            // The document is re-serialised so that its declaration says UTF-8, which matches the
            // UTF-8 bytes produced below, whatever the file's original encoding.
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(filename);
            xmlDoc = ChangeXmlEncoding(xmlDoc, "UTF-8");
            string content = xmlDoc.OuterXml;

            // Cuts from the first "<Pisemnost" (case-insensitive) up to the next ">" and puts a
            // bare "<Pisemnost>" in its place. This drops the tag's attributes and namespace
            // declarations, so the unprefixed XPath "/Pisemnost/DPHKH1/..." can match. CheckXML
            // has already required a Pisemnost element.
            int posOfPisemnost = content.IndexOf("<Pisemnost", StringComparison.OrdinalIgnoreCase);
            int k = content.IndexOf(">", posOfPisemnost + 1);
            string newXML = content.Substring(0, posOfPisemnost) + "<Pisemnost>" + content.Substring(k + 1);

            // The caller gets the reshaped XML as an in-memory stream.
            var byteArray = System.Text.Encoding.UTF8.GetBytes(newXML);
            return new MemoryStream(byteArray);
        }



        /// <summary>
        /// Processes one listed file. Rows are appended to the section files, and the shared row
        /// counters and sums arrays are updated in place, so later files continue from where
        /// earlier ones stopped.
        /// </summary>
        private void DoTransformXML(string filename, int fileindex, ref decimal[][] calcArrayList, ref int[] cisRadkuArray)
        {
            // A path that no longer exists is skipped silently; CheckXML has already reported
            // missing files.
            if (!File.Exists(filename))
                return;
            // One text buffer per section for this file only; each buffer is written out after all
            // sections are read.
            string sVATIDDataList = string.Empty;
            string sVATID_VetaPList = string.Empty;
            string sVATID_A1List = string.Empty;
            string sVATID_A2List = string.Empty;
            string sVATID_A3List = string.Empty;
            string sVATID_A4List = string.Empty;
            string sVATID_B1List = string.Empty;
            string sVATID_B2List = string.Empty;

            Stream rawStream = RemoveNamespaces(filename);
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            // DTDs are parsed, but with a null resolver no external subset is loaded.
            readerSettings.DtdProcessing = DtdProcessing.Parse;
            readerSettings.XmlResolver = null;
            XPathDocument document = new XPathDocument(XmlReader.Create(rawStream, readerSettings));

            XPathNavigator nav = document.CreateNavigator(); // root
            XPathExpression exp = null;

            // ====== Čtení dat z věty: VetaD ======
            exp = nav.Compile("/Pisemnost/DPHKH1/VetaD");
            // VetaD and VetaP are taken only from the first file in the list. If there are several
            // elements, each one overwrites the previous, so the last one wins.
            if ((nav.Select(exp).Count > 0) && (fileindex == 1))
            {
                foreach (XPathNavigator elem in nav.Select(exp))
                {
                    sVATIDDataList = ParseAttributesToValue(elem, cDXMLNames);
                }
            }

            // ====== Čtení dat z věty: VetaP ======
            exp = nav.Compile("/Pisemnost/DPHKH1/VetaP");
            if ((nav.Select(exp).Count > 0) && (fileindex == 1))
            {
                foreach (XPathNavigator elem in nav.Select(exp))
                {
                    sVATID_VetaPList = ParseAttributesToValue(elem, cPXMLNames);
                }
            }

            // ====== Čtení dat z věty: A1 ======
            exp = nav.Compile("/Pisemnost/DPHKH1/VetaA1");
            // A1–A4 records are sorted numerically by their own c_radku before renumbering, so the
            // output keeps the source line order. B1 and B2 keep document order.
            exp.AddSort("@c_radku", System.Xml.XPath.XmlSortOrder.Ascending, System.Xml.XPath.XmlCaseOrder.None, "", System.Xml.XPath.XmlDataType.Number);
            foreach (XPathNavigator elem in nav.Select(exp))
            {
                // The counter is incremented before use, so the first row is 1. Because the array
                // is shared across calls, the second file continues from the first file's last
                // number.
                ++cisRadkuArray[0];
                // The sums array is copied into a local, passed by ref and stored back; since
                // arrays are references, the additions reach the shared array.
                decimal[] fCalcA1Array = calcArrayList[0];
                string val = ParseAttributesToCsv(elem, cA1XMLNames, cA1CalcXMLNames, ref fCalcA1Array, cisRadkuArray[0], false);
                sVATID_A1List += val + Environment.NewLine;
                calcArrayList[0] = fCalcA1Array;
            }

            // ====== Čtení dat z věty: A2 ======
            exp = nav.Compile("/Pisemnost/DPHKH1/VetaA2");
            exp.AddSort("@c_radku", System.Xml.XPath.XmlSortOrder.Ascending, System.Xml.XPath.XmlCaseOrder.None, "", System.Xml.XPath.XmlDataType.Number);
            foreach (XPathNavigator elem in nav.Select(exp))
            {
                ++cisRadkuArray[1];
                decimal[] fCalcA2Array = calcArrayList[1];
                string val = ParseAttributesToCsv(elem, cA2XMLNames, cA2CalcXMLNames, ref fCalcA2Array, cisRadkuArray[1], true);
                sVATID_A2List += val + Environment.NewLine;
                calcArrayList[1] = fCalcA2Array;
            }

            // ====== Čtení dat z věty: A3 ======
            exp = nav.Compile("/Pisemnost/DPHKH1/VetaA3");
            exp.AddSort("@c_radku", System.Xml.XPath.XmlSortOrder.Ascending, System.Xml.XPath.XmlCaseOrder.None, "", System.Xml.XPath.XmlDataType.Number);
            foreach (XPathNavigator elem in nav.Select(exp))
            {
                ++cisRadkuArray[2];
                // A3 is output only: a null array and an empty calc list mean nothing is summed.
                decimal[] dummyArray = null; // Pro A3 neprovádíme výpočet hodnot
                string val = ParseAttributesToCsv(elem, cA3XMLNames, "", ref dummyArray, cisRadkuArray[2], true);
                sVATID_A3List += val + Environment.NewLine;
            }

            // ====== Čtení dat z věty: A4 ======
            exp = nav.Compile("/Pisemnost/DPHKH1/VetaA4");
            exp.AddSort("@c_radku", System.Xml.XPath.XmlSortOrder.Ascending, System.Xml.XPath.XmlCaseOrder.None, "", System.Xml.XPath.XmlDataType.Number);
            foreach (XPathNavigator elem in nav.Select(exp))
            {
                ++cisRadkuArray[3];
                // The sums slot for A4 is 2, following fldNamesArrayList, which has no A3 row,
                // while its row counter slot is 3.
                decimal[] fCalcA4Array = calcArrayList[2];
                string val = ParseAttributesToCsv(elem, cA4XMLNames, cA4CalcXMLNames, ref fCalcA4Array, cisRadkuArray[3], false);
                sVATID_A4List += val + Environment.NewLine;
                calcArrayList[2] = fCalcA4Array;
            }

            // ====== Čtení dat z věty: A5 ======
            exp = nav.Compile("/Pisemnost/DPHKH1/VetaA5");
            // A5 has no counter and no text output; it only adds to the sums in slot 3.
            foreach (XPathNavigator elem in nav.Select(exp))
            {
                decimal[] fCalcA5Array = calcArrayList[3];
                ParseAttributesToCalcArray(elem, cA5XMLNames, cA5CalcXMLNames, ref fCalcA5Array); // "zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3"
                calcArrayList[3] = fCalcA5Array;
            }

            // ====== Čtení dat z věty: B1 ======
            exp = nav.Compile("/Pisemnost/DPHKH1/VetaB1");
            foreach (XPathNavigator elem in nav.Select(exp))
            {
                ++cisRadkuArray[4];
                decimal[] fCalcB1Array = calcArrayList[4];
                string val = ParseAttributesToCsv(elem, cB1XMLNames, cB1CalcXMLNames, ref fCalcB1Array, cisRadkuArray[4], false);
                sVATID_B1List += val + Environment.NewLine;
                calcArrayList[4] = fCalcB1Array;
            }

            // ====== Čtení dat z věty: B2 ======
            exp = nav.Compile("/Pisemnost/DPHKH1/VetaB2");
            foreach (XPathNavigator elem in nav.Select(exp))
            {
                ++cisRadkuArray[5];
                decimal[] fCalcB2Array = calcArrayList[5];
                string val = ParseAttributesToCsv(elem, cB2XMLNames, cB2CalcXMLNames, ref fCalcB2Array, cisRadkuArray[5], false);
                sVATID_B2List += val + Environment.NewLine;
                calcArrayList[5] = fCalcB2Array;
            }

            // ====== Čtení dat z věty: B3 ======
            exp = nav.Compile("/Pisemnost/DPHKH1/VetaB3");
            foreach (XPathNavigator elem in nav.Select(exp))
            {
                decimal[] fCalcB3Array = calcArrayList[6];
                ParseAttributesToCalcArray(elem, cB3XMLNames, cB3CalcXMLNames, ref fCalcB3Array); // "zakl_dane1,dan1,zakl_dane2,dan2,zakl_dane3,dan3"
                calcArrayList[6] = fCalcB3Array;
            }

            // The text box receives the same content as the files. It is hidden when the form runs
            // from a file list.
            if (sVATIDDataList.Length > 0)
                textBox1.AppendText(sVATIDDataList + "\r\n");
            if (sVATID_VetaPList.Length > 0)
                textBox1.AppendText(sVATID_VetaPList + "\r\n");
            if (sVATID_A1List.Length > 0)
                textBox1.AppendText(sVATID_A1List + "\r\n");
            if (sVATID_A2List.Length > 0)
                textBox1.AppendText(sVATID_A2List + "\r\n");
            if (sVATID_A3List.Length > 0)
                textBox1.AppendText(sVATID_A3List + "\r\n");
            if (sVATID_A4List.Length > 0)
                textBox1.AppendText(sVATID_A4List + "\r\n");
            if (sVATID_B1List.Length > 0)
                textBox1.AppendText(sVATID_B1List + "\r\n");
            if (sVATID_B2List.Length > 0)
                textBox1.AppendText(sVATID_B2List + "\r\n");

            // For the first file, VetaData.txt is appended even when both strings are empty; this
            // creates the file before the totals are added.
            if (fileindex == 1)
            {
                File.AppendAllText("VetaData.txt", sVATIDDataList);
                File.AppendAllText("VetaData.txt", sVATID_VetaPList);
            }

            if (sVATID_A1List.Length > 0)
                File.AppendAllText("VetaA1.txt", sVATID_A1List);
            if (sVATID_A2List.Length > 0)
                File.AppendAllText("VetaA2.txt", sVATID_A2List);
            if (sVATID_A3List.Length > 0)
                File.AppendAllText("VetaA3.txt", sVATID_A3List);
            if (sVATID_A4List.Length > 0)
                File.AppendAllText("VetaA4.txt", sVATID_A4List);
            if (sVATID_B1List.Length > 0)
                File.AppendAllText("VetaB1.txt", sVATID_B1List);
            if (sVATID_B2List.Length > 0)
                File.AppendAllText("VetaB2.txt", sVATID_B2List);
        }

        /// <summary>
        /// Removes the previous run's outputs so that the appends below start from empty files.
        /// File.Delete does not throw for a file that is absent.
        /// </summary>
        private void DeleteFiles()
        {
            File.Delete("VetaData.txt");
            File.Delete("VetaA1.txt");
            File.Delete("VetaA2.txt");
            File.Delete("VetaA3.txt");
            File.Delete("VetaA4.txt");
            File.Delete("VetaB1.txt");
            File.Delete("VetaB2.txt");
            File.Delete(cErrInvalidXML);
        }

        /// <summary>
        /// Runs the transform over every listed file, then appends the grand totals to
        /// VetaData.txt. The cursor is restored even if an exception escapes.
        /// </summary>
        private void TransformXML(string filelistname, int xmlNodeCount)
        {
            try
            {
                UseWaitCursor = true;
                // DoEvents lets the wait cursor paint before the long loop blocks the UI thread.
                System.Windows.Forms.Application.DoEvents();
                // Ukazatele na atributy A1-A5
                decimal[][] calcArrayList = new decimal[][] {
                    new decimal[1],
                    new decimal[6],
                    new decimal[6],
                    new decimal[6],
                    new decimal[6],
                    new decimal[6],
                    new decimal[6]
                };
                // Ukazetele na poslední číslo odpovídajícího řádku
                int[] cisRadkuArray = new int[6];

                // [0] = A1, [1] = A2, [2] = A3, [3] = A4, [4] = B1, [5] = B2

                DeleteFiles();

                // The progress range is 1 to the child count from CheckXML, and each parsed record
                // advances it by one.
                pBar1.Minimum = 1;
                pBar1.Maximum = xmlNodeCount;
                pBar1.Value = 1;
                pBar1.Step = 1;

                string line;
                int fileindex = 0;
                // The list is read in the system's default ANSI code page, with one path per line;
                // the 1-based line number becomes fileindex.
                StreamReader file = new StreamReader(filelistname, Encoding.Default);
                while ((line = file.ReadLine()) != null)
                {
                    fileindex++;
                    DoTransformXML(line, fileindex, ref calcArrayList, ref cisRadkuArray);
                }
                file.Close();

                // ====== VŠE SEČTENO -> CELKOVE KONTROLNI HODNOTY ======
                string calcStr = string.Empty;
                // Each total is written as name=sum. For example, two A2 records with dan1 "100"
                // and "50,5" give an A2DanA line with 150.5.
                for (int i = 0; i < calcArrayList.Length; i++)
                {
                    for (int j = 0; j < calcArrayList[i].Length; j++)
                    {
                        calcStr += fldNamesArrayList[i][j] + "=" + calcArrayList[i][j] + Environment.NewLine;
                    }
                } // for
                // The totals go after the VetaD and VetaP blocks written for the first file.
                File.AppendAllText("VetaData.txt", calcStr);
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Returns the total number of DPHKH1 child nodes across all listed files, or -1 at the
        /// first file that is missing, unreadable or wrongly structured. Each error message is
        /// appended to a marker file.
        /// </summary>
        private int CheckXML(string filelistname)
        {
            string filename = string.Empty;
            StreamReader file = null;
            try
            {
                // Spočítej celkový počet elementů XML
                int xmlCount = 0;
                file = new StreamReader(filelistname, Encoding.Default);
                while ((filename = file.ReadLine()) != null)
                {
                    // Each file is fully loaded into a DOM here only to validate it; the transform
                    // loads it again later.
                    XmlDocument xml = new XmlDocument();
                    xml.XmlResolver = null;
                    xml.Load(filename);
                    XmlNodeList xnList = xml.GetElementsByTagName("Pisemnost");
                    // Není XML soubor DPHKH1?
                    if (xnList.Count == 0)
                    {
                        File.AppendAllText(cErrInvalidXML, "Chybná struktura souboru, chybí element Pisemnost.");
                        return -1;
                    }
                    // Je struktura podle DPHKH1
                    XmlNode xnDPH = xnList[0].FirstChild;
                    if ((xnDPH == null) || (!xnDPH.Name.Equals("DPHKH1")))
                    {
                        File.AppendAllText(cErrInvalidXML, "Chybná struktura souboru, chybí element DPHKH1.");
                        return -1;
                    }
                    // ChildNodes counts every child node, and the sum becomes the progress bar
                    // maximum.
                    xmlCount += xnDPH.ChildNodes.Count;
                }
                // An empty DPHKH1 across all files returns 0 after logging, and the caller then
                // skips the transform.
                if (xmlCount.Equals(0))
                    File.AppendAllText(cErrInvalidXML, "Chybná struktura souboru, element DPHKH1 je prázdný.");
                return xmlCount;
            }
            // A blank line or a path in a missing folder is reported as a missing file too.
            catch (Exception ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException || ex is ArgumentException)
            {
                // This message goes to the loading marker, not the invalid-XML file. The filename
                // is empty if the list file itself could not be opened.
                File.AppendAllText(cIsLoading, String.Format("Soubor \"{0}\" nebyl nalezen.", filename));
                return -1;
            }
            catch (System.Xml.XmlException)
            {
                File.AppendAllText(cErrInvalidXML, "Chyba při čtení XML souboru.");
                return -1;
            }
            finally
            {
                // Closes the list reader on every exit path, including the early returns.
                if (file != null)
                    file.Close();
            }
        }

        /// <summary>
        /// Any failure to change the directory is ignored, and the process keeps its current
        /// directory.
        /// </summary>
        private void SetCurrentDir()
        {
            string path = Path.GetDirectoryName(Application.ExecutablePath);
            try
            {
                Directory.SetCurrentDirectory(path);
            }
            catch (DirectoryNotFoundException)
            {
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// ==================== UDÁLOSTI FORMULÁŘE ====================
        /// </summary>

        /// <summary>
        /// Po načtení
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
        }



        /// <summary>
        /// Po zobrazení formuláře
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            // Old outputs are cleared, and an empty isLoading.txt is written as a marker. The
            // marker is deleted only after a transform completes, so it stays, with any appended
            // message, when validation fails.
            DeleteFiles();
            File.WriteAllText(cIsLoading, "");
            if (File.Exists(cFileListName))
            {
                int xmlCount = CheckXML(cFileListName);
                // Je list of files reflection of XML dataset
                if (xmlCount > 0)
                {
                    TransformXML(cFileListName, xmlCount);
                    File.Delete(cIsLoading);
                }
                // checkIO.txt is removed whether or not the import succeeded.
                File.Delete("checkIO.txt");
                // The process ends here without returning to the message loop, so the form never
                // stays open in file-list mode.
                Environment.Exit(0);
            } // if FileExists(cFileListName)
        }

        /// <summary>
        /// Klik na tlačítko ZAVŘÍT
        /// </summary>
        private void btClose_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// Klik na tlačítko NAČÍST
        /// </summary>
        private void btNacist_Click(object sender, EventArgs e)
        {
            // Reruns the Shown logic; if filelist.txt exists by now, the import runs and the
            // process exits.
            Form1_Shown(sender, e);
        }



    } // class Form1
} // ns ImportXmlKH
