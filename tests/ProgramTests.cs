/*
 * Drives the program end to end through its entry point, using folders under the test output
 * directory. Before each test the constructor clears the Excel, Output and Logs folders. The test
 * then writes hand-built .xlsx packages into Excel, runs Main, and checks three things: the HTML
 * page in Output, the dated log file in Logs, and any mail caught by a local SMTP server. Because
 * every test shares these folders, each one depends on that reset running first.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Security;
using System.Text;
using netDumbster.smtp;
using Xunit;

namespace CyberDefenseCenter.Tests
{
    /// <summary>
    /// Runs the program's own Main in the test output folder, on spreadsheets written here with
    /// today's date.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// Every folder the tests create, fill or inspect is resolved against this directory.
        /// </summary>
        static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Page = Path.Combine(Base, "Output", "CyberDefenseCenter.html");
        /// <summary>
        /// Ten columns in the order Row fills them; dropping the last one, Noteworth, is one of the
        /// bad-input cases.
        /// </summary>
        static readonly string[] Header = { "WeekNumber", "Date", "Type", "Source", "Title", "URL", "Summary", "Tool", "TAG", "Noteworth" };

        /// <summary>
        /// Xunit builds a new instance per test, so this runs before each one. Only Excel is
        /// recreated, so a page or log found afterwards can only have come from this test's run.
        /// </summary>
        public ProgramTests()
        {
            foreach (string dir in new[] { "Excel", "Output", "Logs" })
            {
                if (Directory.Exists(Path.Combine(Base, dir)))
                {
                    Directory.Delete(Path.Combine(Base, dir), true);
                }
            }
            Directory.CreateDirectory(Path.Combine(Base, "Excel"));
        }

        [Fact]
        public void DigestPageGroupsTodaysItemsByTypeFromTheNewestSpreadsheet()
        {
            DateTime today = DateTime.Today;
            // This file holds a row dated today, but its write time is set back a day so it is not
            // the newest file. The page must therefore lack OldFile.
            File.SetLastWriteTime(WriteXlsx("old.xlsx", Header, Row(today, "Phishing", "OldFile")), today.AddDays(-1));
            // The rows are Vulnerability, Malware from yesterday, Malware and Vulnerability. The
            // page must list Vulnerability with Patch then Fix ahead of Malware with Loader, and
            // must drop yesterday's row.
            WriteXlsx("new.xlsx", Header, Row(today, "Vulnerability", "Patch"), Row(today.AddDays(-1), "Malware", "Yesterday"), Row(today, "Malware", "Loader"), Row(today, "Vulnerability", "Fix"));
            Directory.CreateDirectory(Path.GetDirectoryName(Page));
            // Stale content that must be gone after the run, showing the page is rewritten rather
            // than appended to.
            File.WriteAllText(Page, "earlier run");

            SmtpMessage mail;
            // A default SmtpClient reports the port it would send to, so the program's mail lands
            // on this server without changing the program's settings.
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start(new SmtpClient().Port))
            {
                Run();
                // Fails unless exactly one mail arrived, and returns that mail.
                mail = Assert.Single(smtp.ReceivedEmail);
            }

            string page = File.ReadAllText(Page);
            Assert.Equal("cdc@example.com", mail.FromAddress.Address);
            Assert.Equal("team@example.com", mail.Headers["To"]);
            Assert.Equal("manager@example.com", mail.Headers["Cc"]);
            Assert.Equal("Daily News", mail.Subject);
            // The mail body must be the page itself; trailing whitespace is ignored on both sides.
            Assert.Equal(page.TrimEnd(), mail.MessageParts[0].BodyData.TrimEnd());
            // Positions of the five markers in the page. At[0] >= 0 proves the first marker
            // exists, and equality with the sorted copy proves ascending order. A missing later
            // marker gives -1, which sorts to the front and fails the check.
            int[] at = new[] { "Vulnerability:", "Patch", "Fix", "Malware:", "Loader" }.Select(s => page.IndexOf(s)).ToArray();
            Assert.True(at[0] >= 0 && at.SequenceEqual(at.OrderBy(i => i)), page);
            // Equal first and last positions mean a single Malware heading, even though the file
            // has two Malware rows.
            Assert.Equal(page.IndexOf("Malware:"), page.LastIndexOf("Malware:"));
            Assert.Contains("<a href='https://example.com/Loader'><span style = 'color:#C00000'> Loader</span></a>", page);
            Assert.Contains("<p class=Watch-Summary> Loader summary <o:p></o:p> </p>", page);
            Assert.Contains("<span class=Watch-tooltagChar>Loader tool</span> <span class=Watch-TopicTagChar>#Loader</span>", page);
            // The "/" in this format takes the current culture's date separator.
            Assert.Contains(today.ToString("yyyy/MM/dd"), page);
            Assert.DoesNotContain("Yesterday", page);
            Assert.DoesNotContain("OldFile", page);
            Assert.DoesNotContain("earlier run", page);
        }

        [Fact]
        public void DigestPageStaysAndTheFailureIsLoggedWhenNoMailServerAnswers()
        {
            WriteXlsx("news.xlsx", Header, Row(DateTime.Today, "Malware", "Loader"));

            // No SMTP server is started here, so the send fails unless something else is listening
            // on the default port.
            Run();

            Assert.Contains("Loader summary", File.ReadAllText(Page));
            Assert.Contains("at System.Net.Mail.SmtpClient.Send", Log());
        }

        [Fact]
        public void ErrorNoticeMailsTheGreetingAroundTheContentWithoutAnEmptyCc()
        {
            SmtpMessage mail;
            using (SimpleSmtpServer smtp = SimpleSmtpServer.Start(new SmtpClient().Port))
            {
                // Called directly with two comma-separated recipients and an empty Cc string. The
                // checks expect two To addresses and no Cc header at all.
                LogWriter.SendEmail("The news could not be read.", "Notice", new ArrayList(), "a@example.com,b@example.com", "", true, null, null);
                mail = Assert.Single(smtp.ReceivedEmail);
            }

            Assert.Equal(new[] { "a@example.com", "b@example.com" }, mail.ToAddresses.Select(a => a.Address));
            Assert.Null(mail.Headers["Cc"]);
            Assert.Equal("Notice", mail.Subject);
            Assert.Contains("<p>Hello All,</p>", mail.MessageParts[0].BodyData);
            Assert.Contains("<p>The news could not be read.</p>", mail.MessageParts[0].BodyData);
        }

        [Fact]
        public void NoRowDatedTodayWritesNoPageAndIsLogged()
        {
            // The only row is dated yesterday, so nothing qualifies for today.
            WriteXlsx("news.xlsx", Header, Row(DateTime.Today.AddDays(-1), "Malware", "Yesterday"));

            Run();

            Assert.False(File.Exists(Page));
            Assert.Contains("Thre is no data on today's date present in the input file", Log());
        }

        [Theory]
        [InlineData("no xlsx")]
        [InlineData("no Noteworth column")]
        [InlineData("bad date")]
        public void BadInputLogsTheErrorWithItsStackTraceAndWritesNoPage(string fault)
        {
            // The three faults are: only a .txt file in Excel, a nine-column sheet lacking
            // Noteworth, and a Date cell holding the text "someday". Each must log a stack frame
            // from Main and leave no page.
            if (fault == "no xlsx")
            {
                File.WriteAllText(Path.Combine(Base, "Excel", "news.txt"), "");
            }
            else if (fault == "no Noteworth column")
            {
                WriteXlsx("news.xlsx", Header.Take(9).ToArray(), Row(DateTime.Today, "Malware", "Loader").Take(9).ToArray());
            }
            else
            {
                WriteXlsx("news.xlsx", Header, new object[] { 50, "someday", "Malware", "S", "T", "U", "S", "T", "G", "N" });
            }

            Run();

            Assert.False(File.Exists(Page));
            Assert.Contains("at CyberDefenseCenter.Program.Main", Log());
        }

        [Fact]
        public void MissingTemplateIsLoggedAndWritesNoPage()
        {
            string template = Path.Combine(Base, "EmailTemplate", "EmailTemplate.html");
            WriteXlsx("news.xlsx", Header, Row(DateTime.Today, "Malware", "Loader"));
            // The template is renamed rather than deleted, and the finally block restores it even
            // if Run throws, so later tests still find it.
            File.Move(template, template + ".bak");
            try
            {
                Run();
            }
            finally
            {
                File.Move(template + ".bak", template);
            }

            Assert.False(File.Exists(Page));
            Assert.Contains("Email Template file not present in the relevant folder", Log());
            // No SmtpClient frame in the log shows that no send was attempted.
            Assert.DoesNotContain("SmtpClient", Log());
        }

        static void Run()
        {
            // Calls Main with an empty argument array. An exception escaping Main would surface
            // here wrapped in a TargetInvocationException.
            typeof(LogWriter).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
        }

        static string Log()
        {
            // The log name uses today's short date with slashes turned into underscores; under a
            // culture writing M/d/yyyy it ends in M_d_yyyy.txt.
            return File.ReadAllText(Path.Combine(Base, "Logs", "CyberDefenseCenter_" + DateTime.Now.Date.ToShortDateString().Replace("/", "_") + ".txt"));
        }

        static object[] Row(DateTime date, string type, string title)
        {
            return new object[] { 50, date, type, "Source", title, "https://example.com/" + title, title + " summary", title + " tool", "#" + title, "Yes" };
        }

        /// <summary>
        /// Writes a one-sheet .xlsx as Excel lays it out: numbers as numbers, dates as day serials
        /// in a date style, text inline.
        /// </summary>
        static string WriteXlsx(string name, params object[][] rows)
        {
            const string Ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"";
            const string Rel = "<Relationship Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/";
            var sheet = new StringBuilder();
            foreach (object[] row in rows)
            {
                sheet.Append("<row>");
                foreach (object cell in row)
                {
                    // A DateTime becomes its OLE day serial with style 1, which styles.xml maps to
                    // built-in number format 14, so the reader sees a date. An int is written as a
                    // plain number. Anything else is cast to string and XML-escaped inline, so any
                    // other type would throw here.
                    sheet.Append(cell is DateTime ? "<c s=\"1\"><v>" + ((DateTime)cell).ToOADate() + "</v></c>"
                        : cell is int ? "<c><v>" + cell + "</v></c>"
                        : "<c t=\"inlineStr\"><is><t>" + SecurityElement.Escape((string)cell) + "</t></is></c>");
                }
                sheet.Append("</row>");
            }
            string path = Path.Combine(Base, "Excel", name);
            // Disposing the archive writes the zip directory and closes the file stream, so the
            // file is complete before its path is returned.
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // The six parts are content types, root relationships, workbook relationships to
                // the sheet and styles, the workbook with one sheet, two cell formats, and the
                // sheet rows.
                Add(zip, "[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/xl/workbook.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml\"/></Types>");
                Add(zip, "_rels/.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + Rel + "officeDocument\" Id=\"rId1\" Target=\"xl/workbook.xml\"/></Relationships>");
                Add(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + Rel + "worksheet\" Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/>" + Rel + "styles\" Id=\"rId2\" Target=\"styles.xml\"/></Relationships>");
                Add(zip, "xl/workbook.xml", "<workbook " + Ns + " xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"News\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Add(zip, "xl/styles.xml", "<styleSheet " + Ns + "><cellXfs count=\"2\"><xf numFmtId=\"0\"/><xf numFmtId=\"14\" applyNumberFormat=\"1\"/></cellXfs></styleSheet>");
                Add(zip, "xl/worksheets/sheet1.xml", "<worksheet " + Ns + "><sheetData>" + sheet + "</sheetData></worksheet>");
            }
            return path;
        }

        static void Add(ZipArchive zip, string name, string xml)
        {
            // Disposing the writer flushes the text and closes the entry before the next one is
            // created.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open()))
            {
                writer.Write(xml);
            }
        }
    }
}
