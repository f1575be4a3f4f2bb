/*
 * Builds today's digest from the newest .xlsx workbook in the Excel folder under the base
 * directory and hands it to LogWriter.SendEmail. The first worksheet is exported to a DataTable,
 * each row is mapped to a CyberDefenseCenterModel by column name, and only rows dated today are
 * kept; their distinct Type values decide the digest's sections. Errors anywhere are logged
 * through LogWriter.WriteToFile rather than rethrown.
 */
using Spire.Xls;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.Linq;

namespace CyberDefenseCenter
{
    class Program
    {
        public static string networkPath = AppDomain.CurrentDomain.BaseDirectory + "\\Excel";
        public static string ExcelOutputPath = AppDomain.CurrentDomain.BaseDirectory + "\\Excel\\Output";
        static void Main(string[] args)
        {
            string MailSubject = ConfigurationManager.AppSettings["MailSubject"];
            string MailContent = ConfigurationManager.AppSettings["MailContent"];
            string EmailReceipients = ConfigurationManager.AppSettings["EmailReceipientUser"];
            string EmailCC = ConfigurationManager.AppSettings["EmailCC"];
            var file1 = ConfigurationManager.AppSettings["EmailCC"];
            var file2 = ConfigurationManager.AppSettings["EmailCC"];
            ArrayList attachFiles = new ArrayList();
            DataTable dataTable = new DataTable();
            string shortdate = DateTime.Now.Date.ToShortDateString().Replace("/", "_");

            try
            {
                // Without the Excel folder the run ends with nothing sent and nothing logged.
                if (Directory.Exists(networkPath))
                {
                    var path = new DirectoryInfo(networkPath);
                    // The most recently written .xlsx file is used; the extension match is
                    // case-sensitive, and with no match First throws InvalidOperationException,
                    // which ends up in the log.
                    var file = path.GetFiles().Where(w => w.Extension == ".xlsx").OrderByDescending(f => f.LastWriteTime).First();
                    Workbook workbook = new Workbook();
                    workbook.LoadFromFile(file.FullName);

                    //Get first worksheet
                    Worksheet sheet = workbook.Worksheets[0];

                    dataTable = sheet.ExportDataTable();

                    List<CyberDefenseCenterModel> lstCyberDefenseCenter = new List<CyberDefenseCenterModel>();
                    // Columns are looked up by name, so the sheet must carry these headers; a row
                    // whose WeekNumber or Date cannot be converted throws and aborts the whole
                    // run, not just that row. Only the calendar day of Date is compared with the
                    // local current date.
                    lstCyberDefenseCenter = dataTable.Rows.Cast<DataRow>().Select(dr => new CyberDefenseCenterModel
                    {
                        WeekNumber = Convert.ToInt32(dr["WeekNumber"].ToString()),
                        Date = Convert.ToDateTime(dr["Date"].ToString()),
                        Type = dr["Type"].ToString(),
                        Source = dr["Source"].ToString(),
                        Title = dr["Title"].ToString(),
                        URL = dr["URL"].ToString(),
                        Summary = dr["Summary"].ToString(),
                        Tool = dr["Tool"].ToString(),
                        TAG = dr["TAG"].ToString(),
                        Noteworth = dr["Noteworth"].ToString(),
                    }).Where(w=>w.Date.Date==DateTime.Now.Date).ToList();

                    List<string> lstDistinctType = lstCyberDefenseCenter.Select(s => s.Type).Distinct().ToList();

                    if (lstCyberDefenseCenter != null && lstCyberDefenseCenter.Count > 0)
                    {
                        // attachFiles is still empty here, so the mail goes without attachments;
                        // false selects the template-based body.
                        LogWriter.SendEmail(MailContent, MailSubject, attachFiles, EmailReceipients, EmailCC, false, lstCyberDefenseCenter, lstDistinctType);
                    }
                    else
                    {
                        LogWriter.WriteToFile("Thre is no data on today's date present in the input file");
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteToFile(ex.Message == null ? string.Empty : ex.Message);
                LogWriter.WriteToFile(ex.StackTrace == null ? string.Empty : ex.StackTrace);
            }
        }

    }
}
