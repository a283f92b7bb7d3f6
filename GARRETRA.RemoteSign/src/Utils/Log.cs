/*
 * Keeps an event log as a list of message/date pairs, saved to and loaded from a file in the
 * working directory, and exports such a list to a new Excel sheet. The file holds one
 * length-prefixed string: Base64 of the UTF-16 bytes of the list's XML from Serialization, so
 * LoadLog and SaveLog must keep the same layers in reverse order. Export runs synchronously,
 * builds the sheet through CreateWorksheet, AddExportHeader and FormatWorksheet, and reports
 * progress, completion and errors only through the three events.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GARRETRA.RemoteSign.Utils
{
    public class Log
    {
        /// <summary>
        /// Errors are passed as the exception message string rather than as an EventArgs object.
        /// </summary>
        public delegate void ExportErrorOccuredHandler(object sender, string e);
        public event EventHandler OnItemExported;
        public event EventHandler OnExportFinished;
        public event ExportErrorOccuredHandler OnErrorOccured;

        public class LogItem
        {
            public string Message { get; set; }
            /// <summary>
            /// Kept as text, so whatever string the caller supplies is written unchanged into the
            /// sheet's date column.
            /// </summary>
            public string Date { get; set; }

            /// <summary>
            /// XmlSerializer needs this parameterless constructor to rebuild items from the saved
            /// file.
            /// </summary>
            public LogItem()
            {
                this.Message = "";
                this.Date = "";
            }
            public LogItem(string Message, string Date)
            {
                this.Message = Message;
                this.Date = Date;
            }

        }

        private static string DataFile
        {
            get
            {
                return "log.bin";
            }
        }
        /// <summary>
        /// If the file is missing, the result is an empty list. If any step fails, it shows a
        /// warning box, tries to delete the file, and returns an empty list. The next SaveLog then
        /// starts a new file.
        /// </summary>
        public static List<LogItem> LoadLog()
        {
            List<LogItem> Log = new List<LogItem>();
            if (System.IO.File.Exists(DataFile))
            {
                try
                {
                    using (System.IO.Stream stream = new System.IO.FileStream(DataFile, System.IO.FileMode.Open))
                    {
                        using (System.IO.BinaryReader reader = new System.IO.BinaryReader(stream))
                        {
                            
                            // Undoes SaveLog in reverse order: ReadString, Base64 decode, UTF-16
                            // decode, XML. An empty stored string gives null instead of a list.
                            Log = Serialization.Deserialize<List<LogItem>>(Encoding.Unicode.GetString(System.Convert.FromBase64String(reader.ReadString())));

                        }
                    }
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("A naplófájl betöltése során hiba történt." + System.Environment.NewLine + " A fájl valószínüleg sérült.", "eFOKI aláíráskezelő", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                    try
                    {
                        System.IO.File.Delete(DataFile);
                    }
                    catch { }
                }
            }
            return Log;
        }
        /// <summary>
        /// FileMode.Create truncates any existing file, so the whole list is written again on every
        /// save.
        /// </summary>
        public static void SaveLog(List<LogItem> Log)
        {
            using (System.IO.Stream stream = new System.IO.FileStream(DataFile, System.IO.FileMode.Create, System.IO.FileAccess.Write))
            {
                using (System.IO.BinaryWriter writer = new System.IO.BinaryWriter(stream))
                {
                    writer.Write(Convert.ToBase64String(Encoding.Unicode.GetBytes(Serialization.Serialize(Log))));
                    writer.Flush();
                }
            }
        }

        /// <summary>
        /// Any failure goes only to OnErrorOccured as its message, after the Excel it started is quit;
        /// OnExportFinished fires only after a complete export.
        /// </summary>
        public void Export(List<LogItem> Datas)
        {

            // Declared outside the try so the catch can quit an Excel instance that was started
            // before the failure.
            Application ExcelApp = null;
            try
            {
                //Excel létrehozása
                ExcelApp = new Application();

                //A Visible kikapcsolásával nem látszik egyből.
                ExcelApp.Visible = false;

                //Új sheet létrehozása
                Worksheet vSheet = CreateWorksheet(ExcelApp);


                //Titlesor
                AddExportHeader(vSheet);

                // Row 1 holds the header, so data starts at row 2. For three items the rows are 2,
                // 3 and 4.
                int index = 2;
                foreach (LogItem Data in Datas)
                {
                    ((Range)vSheet.Cells[index, 1]).Value2 = Data.Message;
                    ((Range)vSheet.Cells[index, 2]).Value2 = Data.Date;
                    ((Range)vSheet.Rows[index, Type.Missing]).Style.Font.Size = 9;
                    index++;

                    // Fires once per item, after its row is written, so a subscriber can count
                    // progress up to Datas.Count.
                    FireOnItemExported();
                }

                FormatWorksheet(vSheet);
                // On success the workbook is shown and left open for the user. Excel is quit only
                // on failure.
                ExcelApp.Visible = true;
                FireOnExportFinished();
            }
            catch (Exception ex)
            {
                if (ExcelApp != null)
                    ExcelApp.Quit();
                FireOnErrorOccured(ex.Message);
            }




        }

        /// <summary>
        /// Uses the first workbook and adds one if none exist. Any existing sheet with the fixed
        /// log name is deleted. If it is the only sheet, a blank sheet is added first so the
        /// workbook still has one. The new sheet is added before sheet 1, so Worksheets[1] then
        /// refers to it for naming and returning.
        /// </summary>
        private Worksheet CreateWorksheet(Application ExcelApp)
        {
            if (ExcelApp.Workbooks.Count == 0) ExcelApp.Workbooks.Add();
            foreach (Worksheet ws in ExcelApp.Workbooks[1].Worksheets)
            {
                if (ws.Name == "eFOKI aláíráskezelő napló")
                {
                    if (ExcelApp.Workbooks[1].Worksheets.Count == 1) ExcelApp.Workbooks[1].Worksheets.Add();
                    ws.Delete();
                }
            }

            ExcelApp.Workbooks[1].Worksheets.Add(ExcelApp.Workbooks[1].Worksheets[1]);
            ExcelApp.Workbooks[1].Worksheets[1].Name = "eFOKI aláíráskezelő napló";
            return ExcelApp.Workbooks[1].Worksheets[1];
        }

        private void AddExportHeader(Worksheet Worksheet)
        {
            ((Range)Worksheet.Cells[1, 1]).Value2 = "Esemény";
            ((Range)Worksheet.Cells[1, 2]).Value2 = "Dátum";
            ((Range)Worksheet.Rows[1, Type.Missing]).Style.Font.Size = 9;
        }
        private void FormatWorksheet(Worksheet Worksheet)
        {
            // Splitting below row 1 and then freezing keeps the header visible while scrolling.
            Worksheet.Application.ActiveWindow.SplitRow = 1;
            Worksheet.Application.ActiveWindow.FreezePanes = true;
            Range line = (Range)Worksheet.Rows[1, Type.Missing];
            line.Activate();
            line.Select();
            // Turns on filter drop-downs on the header row for both columns.
            line.AutoFilter(1, Type.Missing, XlAutoFilterOperator.xlAnd, Type.Missing, true);
            Worksheet.Cells[1, 1].EntireRow.Font.Bold = true;
            ((Range)Worksheet.Columns[1, Type.Missing]).AutoFit();
            ((Range)Worksheet.Columns[2, Type.Missing]).AutoFit();
            // Ends with cell A2, the first data cell, active instead of the header row.
            Range fcell = (Range)Worksheet.Cells[2, 1];
            fcell.Activate();
            fcell.Select();
        }

        /// <summary>
        /// The null check skips raising the event when nothing is subscribed. The two Fire methods
        /// below work the same way.
        /// </summary>
        private void FireOnItemExported()
        {
            if (OnItemExported != null)
            {
                OnItemExported(this, new EventArgs());
            }
        }

        private void FireOnErrorOccured(string Error)
        {
            if (OnErrorOccured != null)
            {
                OnErrorOccured(this, Error);
            }
        }

        private void FireOnExportFinished()
        {
            if (OnExportFinished != null)
            {
                OnExportFinished(this, new EventArgs());
            }
        }
    }
}
