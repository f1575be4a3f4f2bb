/*
 * Holds one spreadsheet row of the daily digest: Program fills every property from the sheet's
 * named columns, and LogWriter groups these rows by Type to render the email.
 */
using System;

namespace CyberDefenseCenter
{
    public class CyberDefenseCenterModel
    {
        public int WeekNumber { get; set; }
        public DateTime Date { get; set; }
        public string Type { get; set; }
        public string Source { get; set; }
        public string Title { get; set; }
        public string URL { get; set; }
        public string Summary { get; set; }
        public string Tool { get; set; }
        public string TAG { get; set; }
        public string Noteworth { get; set; }
    }
}
