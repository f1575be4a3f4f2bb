/*
 * Writes the program's log, saves the HTML digest and sends it by mail. SendEmail is the main
 * path: it builds a MailMessage, fills its body either from a short inline error template or from
 * EmailTemplate.html plus one block per item grouped by Type, saves that page through
 * WriteToHTMLFile, and sends only when a body was produced. WriteToFile is the shared sink for
 * diagnostics, used here and by callers. Every path is built under the application's base
 * directory. ValidateFilePath screens attachment paths and stores the invalid characters in a
 * shared static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Configuration;
using System.Net.Mail;
using System.Collections;

namespace CyberDefenseCenter
{
    public class LogWriter
    {

        /// <summary>
        /// Appends one timestamped line to a per-day log in the Logs folder, creating the folder
        /// and the day's file on first use; the timestamp uses the current culture's default
        /// DateTime format.
        /// </summary>
        public static void WriteToFile(string Message)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            // The short date follows the current culture: each slash becomes an underscore so the
            // date can sit in a file name, while other separators such as dots or dashes are kept,
            // so the file name changes with the machine's culture.
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\CyberDefenseCenter_" + DateTime.Now.Date.ToShortDateString().Replace("/", "_") + ".txt";
            // Both branches write the same line; the branch only decides whether the day's file is
            // started or extended.
            if (!File.Exists(filepath))
            {
                // Create a file to write to.   
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(DateTime.Now.ToString() + " : " + Message);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(DateTime.Now.ToString() + " : " + Message);
                }
            }
        }

        /// <summary>
        /// Keeps one page, Output\CyberDefenseCenter.html, holding only the latest Message, so each
        /// call replaces whatever the previous run wrote.
        /// </summary>
        public static void WriteToHTMLFile(string Message)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Output";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Output\\CyberDefenseCenter.html";
            if (File.Exists(filepath))
            {
                // Clearing the attributes first lets Delete succeed when the old page was marked
                // read-only, since File.Delete throws on read-only files.
                File.SetAttributes(filepath, FileAttributes.Normal);
                File.Delete(filepath);
            }
            if (!File.Exists(filepath))
            {
                // Create a file to write to.   
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
        }
        /// <summary>
        /// Overwritten with Path.GetInvalidPathChars on every ValidateFilePath call; it is null
        /// before the first call.
        /// </summary>
        public static char[] invalidPathChars;
        /// <summary>
        /// Builds the HTML body, saves the digest to disk and mails it to the recipients and CC,
        /// with the attachments, through the SMTP server of the mailSettings section, but only
        /// when the SendEmail setting is true.
        /// </summary>
        public static void SendEmail(string Content, string Subject, ArrayList AttachedFiles, string EmailReceipients, string EmailCC, bool isErrorFound, List<CyberDefenseCenterModel> lstCyberDefenseCenter, List<string> lstDistinctType)
        {
            try
            {
                // The slashes in this custom format stand for the culture's date separator, so the
                // day comes out year, month, day with that separator; it fills the
                // ####TodayDate#### placeholder.
                string today = DateTime.Now.ToString("yyyy/MM/dd");
                string body = string.Empty;
                // These are local file paths placed straight into the template text, not
                // attachments or linked resources of the message.
                var headerImageFile = AppDomain.CurrentDomain.BaseDirectory + "\\Images\\cdc_02.png";
                var footerImageFile = AppDomain.CurrentDomain.BaseDirectory + "\\Images\\cdc_03.png";
                // A missing SendEmail setting converts to false, so nothing at all happens; a
                // value that is not a boolean string throws FormatException, which the catch below
                // logs.
                if (Convert.ToBoolean(ConfigurationManager.AppSettings["SendEmail"]))
                {
                    var message = new MailMessage();
                    message.Subject = Subject;
                    message.From = new MailAddress(ConfigurationManager.AppSettings["EmailSender"]);
                    message.IsBodyHtml = true;
                    // MailAddressCollection.Add accepts a comma-separated list, so the recipient
                    // and CC settings can each hold several addresses.
                    message.To.Add(EmailReceipients);
                    if (!string.IsNullOrEmpty(EmailCC))
                    {
                        message.CC.Add(EmailCC);
                    }
                    if (AttachedFiles != null)
                    {
                        if (AttachedFiles.Count > 0)
                        {
                            for (int i = 0; i <= AttachedFiles.Count - 1; i++)
                            {
                                // Paths that fail the check are skipped without a log entry; paths
                                // that pass are opened by the Attachment constructor, and a
                                // missing file throws into the catch, cancelling the whole send.
                                if (ValidateFilePath(AttachedFiles[i].ToString()))
                                {
                                    Attachment att = new Attachment(AttachedFiles[i].ToString());
                                    message.Attachments.Add(att);
                                }
                            }
                        }
                    }
                    if (isErrorFound)
                    {
                        body = "<html>\r\n" +
                                       "                                       <body>\r\n" +
                                       "                                       <p>Hello All,</p> \r\n" +
                                       "                                       <p>xxxxcontentxxxx</p>\r\n" +
                                       "                                       <p><span style='font-weight:bold;'>Thanks,</span><br><span style='font-weight:bold;color:#0563C1;'> Cyber Defense Center</span></p>\r\n" +
                                       "                                       </body>\r\n" +
                                       "                                       </html>";
                        // Content goes in as raw HTML inside the single paragraph.
                        body = body.Replace("xxxxcontentxxxx", Content);
                        message.Body = body;
                    }
                    else
                    {
                        // With no items, or no template, the body stays empty: no page is
                        // written and no mail is sent.
                        if (lstCyberDefenseCenter != null && lstCyberDefenseCenter.Count > 0)
                        {
                            string templateFile = AppDomain.CurrentDomain.BaseDirectory + "\\EmailTemplate\\EmailTemplate.html";
                            if (File.Exists(templateFile))
                            {
                                string st = string.Empty;
                                using (StreamReader reader = new StreamReader(templateFile))
                                {
                                    st = reader.ReadToEnd();
                                }
                                var htmlDocument = new StringBuilder();
                                // One section per distinct Type, in the order of lstDistinctType:
                                // a bold heading, then for each item of that type a spacer, the
                                // linked title, the summary, an indented tool-and-tag line and
                                // another spacer, then a closing blank paragraph. For two types
                                // with three and zero items, the page gets two headings and three
                                // item blocks. Field values go in as raw HTML text.
                                foreach (string type in lstDistinctType)
                                {
                                    htmlDocument.Append("<p class=MsoNormal style='background:white'><b><span lang=EN-GB style='font-size:12.0pt;border:none windowtext 1.0pt;padding:0cm'>" + type + ":<o:p></o:p></span></b></p>");
                                    List<CyberDefenseCenterModel> lstTypeNew = lstCyberDefenseCenter.Where(w => w.Type == type).ToList();
                                    if (lstTypeNew.Count > 0)
                                    {
                                        foreach (CyberDefenseCenterModel cdc in lstTypeNew)
                                        {
                                            htmlDocument.Append("<p class=MsoNormal style='background:white'><b><span lang=EN-GB style='font-size:12.0pt;border:none windowtext 1.0pt;padding:0cm'><o:p>&nbsp;</o:p></span></b></p>");
                                            htmlDocument.Append("<p class=Watch-TITLE><span class=MsoHyperlink><span style = 'color:#C00000'><a href='" + cdc.URL + "'><span style = 'color:#C00000'> " + cdc.Title + "</span></a><o:p></o:p></span> </span></p>");
                                            htmlDocument.Append("<p class=Watch-Summary> " + cdc.Summary +" <o:p></o:p> </p>");
                                            htmlDocument.Append("<p class=MsoNormal style='margin-left:36.0pt;line-height:106%'><span class=Watch-tooltagChar>" + cdc.Tool + "</span> <span class=Watch-TopicTagChar>" + cdc.TAG + "</span><o:p></o:p></p>");
                                            htmlDocument.Append("<p class=MsoNormal style='background:white'><b><span lang=EN-GB style='font-size:12.0pt;border:none windowtext 1.0pt;padding:0cm'><o:p>&nbsp;</o:p></span></b></p>");
                                        }
                                    }
                                    htmlDocument.Append("<p class=MsoNormal style='line-height:106%'><o:p>&nbsp;</o:p></p>");
                                }
                                string data = htmlDocument.ToString();
                                // Each placeholder is replaced at every occurrence; a placeholder
                                // absent from the template is simply not filled.
                                st = st.Replace("####Content####", data)
                                       .Replace("####TodayDate####", today)
                                       .Replace("####HeaderImage####", headerImageFile)
                                       .Replace("####FooterImage####", footerImageFile);
                                message.Body = st;
                                // The page is saved before sending, so it stays on disk even when
                                // the SMTP send later fails.
                                WriteToHTMLFile(st);
                            }
                            else
                            {
                                WriteToFile("Email Template file not present in the relevant folder");
                            }
                        }
                    }
                    // An empty body means there were no items or no template, so no message goes
                    // out.
                    if (!string.IsNullOrEmpty(message.Body))
                    {
                        // Disposing the client closes its connection once Send returns.
                        using (SmtpClient smtp = new SmtpClient())
                        {
                            smtp.Send(message);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                // Failures are only logged, never rethrown, so the caller cannot tell that no page
                // was produced or no mail was sent.
                WriteToFile(ex.Message == null ? string.Empty : ex.Message);
                WriteToFile(ex.StackTrace == null ? string.Empty : ex.StackTrace);
            }
        }

        /// <summary>
        /// Only the directory part of the path is checked, so invalid characters in the file name
        /// itself still pass; any path whose directory part contains none of them is accepted.
        /// </summary>
        public static bool ValidateFilePath(string filePath)
        {
            // Assign array of invalid char
            invalidPathChars = System.IO.Path.GetInvalidPathChars();

            // Check if input path contains invalid path character
            if (Path.GetDirectoryName(filePath).IndexOfAny(invalidPathChars) >= 0)
                return false;

            return true;
        }
    }
}
