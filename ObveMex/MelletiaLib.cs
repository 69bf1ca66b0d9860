/*
 * Builds the file listings the update window compares. GeturlFiles downloads a directory listing
 * page and parses it in one of two ways. An HTML table yields the name, date and size cells of
 * each row. Any other page is matched with regular expressions, and each file's date and size are
 * then fetched with a HEAD request through GetLastModifiedURLFile. GetLocalFiles reads a local
 * folder. Each method runs on a thread-pool task and reports failures as a Message entry in the
 * returned list instead of throwing.
 */
namespace ObveMex
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using ObveMex.Models;

    public class MelletiaLib
    {
        /// <summary>
        /// Caption used by every message box in the window.
        /// </summary>
        public static string AuxCia = "Melletia Perú";

        /// <summary>
        /// The result holds one message-only entry per failed HEAD request, plus at most one entry
        /// with Details. Any exception thrown while reading or parsing adds a message entry instead
        /// of escaping.
        /// </summary>
        public static async Task<List<urlFiles>> GeturlFiles(string url)
        {
            return await Task.Run(async () =>
            {
                var Lista = new List<urlFiles>();
                try
                {
                    // This is a process-wide setting, so it also applies to the later HEAD
                    // requests.
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                    var ListaDetalles = new List<urlFilesData>();
                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        string htmlData = reader.ReadToEnd();
                        if (htmlData.IndexOf("<table>") > -1)
                        {
                            int indexInitial = htmlData.IndexOf("<table>");
                            int indexLast = htmlData.IndexOf("</table>");
                            // Adding 8, the length of the closing table tag, keeps that tag inside
                            // the substring.
                            htmlData = htmlData.Substring(indexInitial, (indexLast + 8) - indexInitial);
                            htmlData = htmlData.Replace(" valign=\"top\"", "");
                            htmlData = htmlData.Replace(" align=\"right\"", "");
                            // This step and the three after it strip the anchor tags and the
                            // image-tag prefix and alt fragment, so most cells keep only their
                            // text.
                            htmlData = Regex.Replace(htmlData, @"<a.*?>(.*?)", "");
                            htmlData = Regex.Replace(htmlData, @"\</a>", "");
                            htmlData = Regex.Replace(htmlData, @"<img.+?src=[\""']", "");
                            htmlData = htmlData.Replace("\" alt=\"[   ]\">", "");
                            // Gives one less than the number of rows found; the loop then removes
                            // one row per pass.
                            int numFilas = Regex.Matches(htmlData, "<tr>").Count - 1;
                            var rowAux = "";
                            var CountCol = 0;
                            var colAux = "";
                            // Each pass cuts the first remaining row out of htmlData. Replace
                            // removes every identical copy of that row.
                            for (int i = 1; i <= numFilas; i++)
                            {
                                //procesamos cada fila
                                indexInitial = htmlData.IndexOf("<tr>");
                                indexLast = htmlData.IndexOf("</tr>");
                                rowAux = htmlData.Substring(indexInitial, (indexLast + 5) - indexInitial);
                                htmlData = htmlData.Replace(rowAux, "");
                                // The first three rows are skipped; every later row is read as a
                                // file entry.
                                if (i > 3)
                                {
                                    CountCol = Regex.Matches(rowAux, "<td").Count;
                                    var colstrAux = "";
                                    // Each pass takes the first remaining cell, strips its tags,
                                    // appends the text with a ';' separator and removes that cell
                                    // from the row.
                                    for (int a = 1; a <= CountCol; a++)
                                    {
                                        indexInitial = rowAux.IndexOf("<td>");
                                        indexLast = rowAux.IndexOf("</td>");
                                        colAux = rowAux.Substring(indexInitial, (indexLast + 5) - indexInitial);
                                        var CeldaAux = colAux.Replace("<td>", "").Replace("</td>", "");
                                        if (a == 0 && CeldaAux.IndexOf("folder") == -1)
                                        {
                                            break;
                                        }
                                        colstrAux += CeldaAux + ";";
                                        rowAux = rowAux.Replace(colAux, "");
                                    }
                                    Console.WriteLine("Rusia " + colstrAux);
                                    // Field 1 is the name, field 2 the date and field 3 the size.
                                    // For example, "icon;a.dll;<date>;12K;" yields a.dll and 12K.
                                    // A row with fewer cells throws and turns the whole result
                                    // into a message entry.
                                    var DatosSplit = colstrAux.Split(';');
                                    Console.WriteLine(DatosSplit[3]);
                                    // DateTime.Parse uses the current culture; a date it cannot
                                    // read also ends in the catch block.
                                    ListaDetalles.Add(new urlFilesData { Type = "File", NameFile = DatosSplit[1], LastModified = DateTime.Parse(DatosSplit[2]), Size = DatosSplit[3] });
                                }
                                rowAux = "";
                            }
                        }
                        else
                        {
                            // Directory entries are marked by an encoded dir marker. File entries
                            // must follow a number and end in one of the listed extensions.
                            Regex regexDir = new Regex("&lt;dir&gt;\\s*\\<A\\s+HREF=\"(?<url>.+?)\"\\>(?<name>.+?)\\</A\\>",
                            RegexOptions.IgnoreCase);
                            Regex regexFile = new Regex("\\d+\\s*\\<A\\s+HREF=\"(?<url>.+?)\"\\>(?<name>.+?\\.(png|config|pdb|dll|exe|xml|jpg|jpeg))\\</A\\>",
                            RegexOptions.IgnoreCase);
                            MatchCollection matchesDir = regexDir.Matches(htmlData);
                            if (matchesDir.Count > 0)
                            {
                                foreach (Match match in matchesDir)
                                {
                                    ListaDetalles.Add(new urlFilesData { Type = "dir", NameFile = match.Groups["name"].ToString() });
                                }
                            }
                            MatchCollection matchesFile = regexFile.Matches(htmlData);
                            if (matchesFile.Count > 0)
                            {
                                foreach (Match match in matchesFile)
                                {
                                    // The HEAD requests run one after another, one per matched
                                    // file.
                                    var Atributos = await GetLastModifiedURLFile(url, match.Groups["name"].ToString().Trim());

                                    if (Atributos.Count != 0)
                                    {
                                        // A failed HEAD request adds a message entry, and that
                                        // file is left out of Details.
                                        if (Atributos[0].Message.Trim().Length != 0)
                                        {
                                            Lista.Add(new urlFiles { Message = Atributos[0].Message.Trim() });
                                        }
                                        else
                                        {
                                            ListaDetalles.Add(new urlFilesData { Type = "", NameFile = match.Groups["name"].ToString(), LastModified = Atributos[0].LastModified, Size = Atributos[0].Size.ToString() });
                                        }
                                    }
                                }
                            }
                        }

                        // With no rows or matches, no detail entry is added, and the caller finds
                        // nothing to download.
                        if (ListaDetalles.Count != 0)
                        {
                            Lista.Add(new urlFiles { Message = "", Details = ListaDetalles });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Lista.Add(new urlFiles { Message = "GeturlFiles Exception: " + ex.Message });
                }
                return Lista;
            });
        }

        /// <summary>
        /// Sends a HEAD request to url + file and reads the Last-Modified and Content-Length
        /// headers. A missing header converts to DateTime.MinValue or 0, and a failure is returned
        /// as a message entry.
        /// </summary>
        public static async Task<List<FilesAttributes>> GetLastModifiedURLFile(string url, string file)
        {
            var Lista = new List<FilesAttributes>();
            return await Task.Run(() =>
            {
                try
                {
                    WebRequest Req = WebRequest.Create(url + file);
                    Req.Method = "HEAD";
                    using (WebResponse resp = Req.GetResponse())
                    {
                        DateTime lastModified = Convert.ToDateTime(resp.Headers.Get("Last-Modified"));
                        int contentLength = Convert.ToInt32(resp.Headers.Get("Content-Length"));
                        Lista.Add(new FilesAttributes { Message = "", LastModified = lastModified, Size = contentLength });
                    }
                }
                catch (Exception ex)
                {
                    Lista.Add(new FilesAttributes { Message = ex.Message });
                }
                return Lista;
            });
        }

        /// <summary>
        /// Lists only the top-level files, ordered by creation time. Type holds the FileInfo type
        /// name, not a file kind. A file longer than int.MaxValue bytes makes Convert.ToInt32
        /// throw, which turns the result into a message entry.
        /// </summary>
        public static async Task<List<LocalFiles>> GetLocalFiles(string rutaArchivos)
        {
            var Lista = new List<LocalFiles>();
            return await Task.Run(() =>
            {
                try
                {
                    var ListaDetalles = new List<LocalFilesData>();
                    DirectoryInfo dir = new DirectoryInfo(rutaArchivos);
                    FileInfo[] listFiles = dir.GetFiles().OrderBy(p => p.CreationTime).ToArray();
                    foreach (var FilaAux in listFiles)
                    {
                        ListaDetalles.Add(new LocalFilesData { LastModified = FilaAux.LastWriteTime, NameFile = FilaAux.Name, Size = Convert.ToInt32(FilaAux.Length), Type = FilaAux.GetType().ToString() });
                    }
                    Lista.Add(new LocalFiles { Message = "", Details = ListaDetalles });
                }
                catch (Exception ex)
                {
                    Lista.Add(new LocalFiles { Message = ex.Message });
                }
                return Lista;
            });
        }
    }
}
