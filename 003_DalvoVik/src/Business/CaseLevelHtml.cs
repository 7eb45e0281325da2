/*
 * Turns case-level XML into HTML by running an XSLT file chosen by data type. The classic variant
 * returns the transform output almost untouched. The default variant reparses the input XML for
 * linkText and td3 values and wraps each linkText term in the part of the HTML after the
 * indicatorSubsetsContainer marker in an anchor tagged with a code type and a true/false class.
 * td3 terms that contain a link term are kept as plain text.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace DalvoVik.Business
{
    public class CaseLevelHtml
    {
        /// <summary>
        /// dataType selects the stylesheet by name, so "X" loads "CLR-X.xslt".
        /// </summary>
        public static string GenerateCaseLevelHtml(string XmlIn, string dataType)
        {
            return TransformXmlToHtml(XmlIn, $"CLR-{dataType}.xslt");
        }

        /// <summary>
        /// Names ending in "-Classic.xslt" make TransformXmlToHtml skip link injection.
        /// </summary>
        public static string GenerateCaseLevelHtmlClassic(string XmlIn, string dataType)
        {
            return TransformXmlToHtml(XmlIn, $"CLR-{dataType}-Classic.xslt");
        }

        /// <summary>
        /// Returns HTML, or a string starting with "Error:" when a file is not found; other
        /// exceptions reach the caller.
        /// </summary>
        private static string TransformXmlToHtml(string XmlIn, string XsltFile)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, loading xmlDoc does not fetch external DTDs or entities.
            xmlDoc.XmlResolver = null;
            try
            {
                // Input counts as literal XML only if it begins exactly with "<?xml"; anything
                // else, even with leading whitespace, is treated as a path or URI.
                if (XmlIn.StartsWith("<?xml"))
                    xmlDoc.LoadXml(XmlIn);
                else
                {
                    xmlDoc.Load(XmlIn);
                    StringWriter sw = new StringWriter();
                    XmlTextWriter xtw = new XmlTextWriter(sw);
                    xmlDoc.WriteTo(xtw);
                }
            }
            catch(System.IO.FileNotFoundException e)
            {
                return $"Error: Attempt to load { e.FileName} failed with { e.Message}";
            }
            
            // The true argument enables debugging of the compiled stylesheet.
            XslCompiledTransform xslTran = new XslCompiledTransform(true);
            try
            {
                xslTran.Load(XsltFile);
            }
            catch(System.IO.FileNotFoundException e)
            {
                return $"Error: Attempt to load XSLT file {XsltFile} failed with {e.Message}" ;
            }
            
            StringBuilder msXSLTResult = new StringBuilder();
            
            StringWriter swXSLTResult = new StringWriter(msXSLTResult);
            try
            {
                // The input is read a second time for the transform, while xmlDoc is kept for the
                // linkText and td3 queries below.
                using (XmlReader xmlData = XmlIn.StartsWith("<?xml") ? XmlReader.Create(new StringReader(XmlIn)) : XmlReader.Create(XmlIn))
                {
                    xslTran.Transform(xmlData, null, swXSLTResult);
                    xmlData.Close();
                }
            }
            catch(System.IO.FileNotFoundException e)
            {
                return $"Error: Attempt to read XML failed with error {e.Message}";
            }
            
            string sHTMLPlusDictionay = msXSLTResult.ToString();

            //For classic dictionaries only return injected HTML
            if (XsltFile.EndsWith("-Classic.xslt", StringComparison.InvariantCultureIgnoreCase))
            {
                // The transform output carries escaped line breaks, which are turned back into
                // real br tags.
                return sHTMLPlusDictionay.Replace("&lt;br/&gt;", "<br/>");
            }

            // Drops everything up to and including the first '>' in the output.
            sHTMLPlusDictionay = sHTMLPlusDictionay.Substring(sHTMLPlusDictionay.IndexOf(">") + 1);
            XmlNodeList LinkNodes = xmlDoc.GetElementsByTagName("linkText");

            //split by indicator subsets container and se where links must be to keep logic display hierarchy
            string part2 = sHTMLPlusDictionay.Substring(sHTMLPlusDictionay.IndexOf("indicatorSubsetsContainer"));
            // Everything before the first marker occurrence is left alone; links are injected only
            // from the marker onward.
            string part1 = sHTMLPlusDictionay.Substring(0, sHTMLPlusDictionay.IndexOf("indicatorSubsetsContainer"));
            //build a list of terms present in the display
            List<string> links = LinkNodes.Cast<XmlNode>().Where(wh => wh.FirstChild != null).Select(sl => sl.FirstChild.Value).Distinct().ToList();
            List<string> specialoccur = xmlDoc.GetElementsByTagName("td3").Cast<XmlNode>().Where(wh => wh.FirstChild != null).Select(sl => sl.FirstChild.Value).Distinct().ToList();
            if (specialoccur.Count > 0)
            {
                // Keeps the trimmed text after the first hyphen, so "A1 - Chest pain" becomes
                // "Chest pain"; values without a hyphen are just trimmed.
                specialoccur = specialoccur.Select(c => c.IndexOf("-") >= 0 ? c.Substring(c.IndexOf("-") + 1, c.Length - (c.IndexOf("-") + 1)).Trim() : c.Trim()).ToList();

            }

            //add <a href> around terms in the displayed logic, we have split bet the text and the hierarchy display
            foreach (var curlink in links)
            {
                // These two values are reset for each term but carry over between its pieces, so a
                // piece with no logicText marker inherits the previous piece's classification.
                string codetype = "Diagnosis";
                string inqueltype = "ifFalseText";
                // Before the HTML-encoded term is used, a term such as "a<b" appears as "a&lt;b"
                // in both the attribute and the anchor text.
                string curlinkHtml = WebUtility.HtmlEncode(curlink);

                // The lookbehind splits just after each case-sensitive match followed by a
                // non-letter and keeps all text. For example, "Fever" over "a Fever, b Fever"
                // gives "a Fever," and " b Fever", and the loop leaves the last piece unchanged.
                List<string> Splitted = Regex.Split(part2, "(?<=" + Regex.Escape(curlink) + "[^a-zA-Z])").ToList();

                for (int i = 0; i < Splitted.Count - 1; i++)
                {
                    if (Splitted[i].IndexOf(curlink) == -1)
                    {
                        continue;
                    }
                    // Looks only from the last 'class="logicText' in the piece to its end, i.e.
                    // the span around the term. Because the diagnosis check runs later, a tail
                    // containing both words yields Diagnosis.
                    if (Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1) > 1 && Splitted[i].Substring(Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1), Splitted[i].Length - Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1)).ToLower().IndexOf("procedure", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        codetype = "Procedure";
                     
                    }

                    // Likewise the later ifFalse check wins when the tail contains both ifTrue and
                    // ifFalse.
                    if (Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1) > -1 && Splitted[i].Substring(Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1), Splitted[i].Length - Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1)).ToLower().IndexOf("ifTrue", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        inqueltype = "ifTrueText";
                    }
                    if (Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1) > 1 && Splitted[i].Substring(Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1), Splitted[i].Length - Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1)).ToLower().IndexOf("diagnosis", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        codetype = "Diagnosis";
                    }
                    if (Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1) > -1 && Splitted[i].Substring(Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1), Splitted[i].Length - Splitted[i].LastIndexOf("class=\"logicText", Splitted[i].Length - 1)).ToLower().IndexOf("ifFalse", StringComparison.OrdinalIgnoreCase) > -1)
                    {
                        inqueltype = "ifFalseText";
                    }
                    // When a td3 term containing the link appears in the piece, the piece is cut
                    // on that term so matches inside it stay plain text. For example, link "pain"
                    // inside "Chest pain" is not wrapped.
                    if (specialoccur.Any(c => Splitted[i].ToLower().Contains(c.ToLower()) && Splitted[i].ToLower().Contains(curlink.ToLower()) && c.ToLower().Contains(curlink.ToLower())))
                    {
                        string secoccurr = specialoccur.FirstOrDefault(c => Splitted[i].ToLower().Contains(c.ToLower()) && Splitted[i].ToLower().Contains(curlink.ToLower()) && c.ToLower().Contains(curlink.ToLower()));
                        if (!String.IsNullOrEmpty(secoccurr))
                        {
                            // This split is case-sensitive while the match above was lowercased;
                            // if the casing differs there is one segment, and every occurrence is
                            // linked.
                            string[] temparr = Splitted[i].Split(new string[] { secoccurr }, StringSplitOptions.None);
                            string temptemp = string.Empty;
                            for (int tempp = 0; tempp < temparr.Length; tempp++)
                            {
                                if (tempp == 0)
                                {
                                    // The anchor closes the open span and reopens a logicText span
                                    // with the chosen class, so it sits between spans. Replace
                                    // ignores case, so the anchor shows the term's casing from the
                                    // XML.
                                    temptemp = temparr[tempp].Replace(curlink, $"</span><a href='#' codetype=\"{codetype}\" codeset=\"{curlinkHtml}\">{curlinkHtml}</a><span class=\"logicText {inqueltype}\">", StringComparison.OrdinalIgnoreCase);
                                }
                                else
                                {
                                    temptemp =temptemp+secoccurr + temparr[tempp].Replace(curlink, $"</span><a href='#' codetype=\"{codetype}\" codeset=\"{curlinkHtml}\">{curlinkHtml}</a><span class=\"logicText {inqueltype}\">", StringComparison.OrdinalIgnoreCase);
                                }
                            }
                            Splitted[i] = temptemp;

                        }
                        else
                        {
                            Splitted[i] = Splitted[i].Replace(curlink, $"</span><a href='#' codetype=\"{codetype}\" codeset=\"{curlinkHtml}\">{curlinkHtml}</a><span class=\"logicText {inqueltype}\">", StringComparison.OrdinalIgnoreCase);
                        }

                    }
                    else
                    {
                        Splitted[i] = Splitted[i].Replace(curlink, $"</span><a href='#' codetype=\"{codetype}\" codeset=\"{curlinkHtml}\">{curlinkHtml}</a><span class=\"logicText {inqueltype}\">", StringComparison.OrdinalIgnoreCase);
                    }
                }

                // The joined text becomes the input for the next term, so later terms are matched
                // against markup already inserted.
                part2 = string.Join("", Splitted);

            }

            sHTMLPlusDictionay = part1 + part2;
            
            return sHTMLPlusDictionay.Replace("&lt;br/&gt;", "<br/>");
        }
    }
}
