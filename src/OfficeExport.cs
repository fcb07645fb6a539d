/*
 * Converts Office files to PDF by driving the installed Office application through late-bound COM.
 * The file extension picks a format, and the format picks the ProgID used to start the
 * application. Export opens the source read-only with prompts and macros turned off, exports to
 * the destination, then closes without saving and releases each COM object, with the application
 * last. Publisher files go to Conversion.ExportPublisher instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;


namespace PublisherToPDF
{
    internal static class OfficeExport
    {
        /// <summary>
        /// Only the extension is matched, without regard to case, so "Report.DOCX" maps to Word and
        /// a path with no extension gives None.
        /// </summary>
        public static OfficeFormats Format(string path) =>
            Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".pub" => OfficeFormats.Publisher,
                ".doc" or ".docx" => OfficeFormats.Word,
                ".xls" or ".xlsx" => OfficeFormats.Excel,
                ".ppt" or ".pptx" => OfficeFormats.PowerPoint,
                _ => OfficeFormats.None
            };

        /// <summary>
        /// None or any unlisted value throws, so an unsupported file fails before any application
        /// is started.
        /// </summary>
        public static string ProgId(OfficeFormats format) => format switch
        {
            OfficeFormats.Publisher => "Publisher.Application",
            OfficeFormats.Word => "Word.Application",
            OfficeFormats.Excel => "Excel.Application",
            OfficeFormats.PowerPoint => "PowerPoint.Application",
            _ => throw new IOException("Unsupported file format.")
        };

        public static void Export(string source, string destination)
        {
            var format = Format(source);
            if (format == OfficeFormats.Publisher)
            {
                Conversion.ExportPublisher(source, destination);
                return;
            }
            // PowerPoint runs as a single instance, so automation would attach to the user's open
            // copy and the later Quit would close it.
            if (format == OfficeFormats.PowerPoint && Process.GetProcessesByName("POWERPNT").Length > 0)
                throw new IOException("Close PowerPoint before converting presentations, then rerun with Skip existing PDFs. This protects open presentations.");
            // Declared outside the try so the finally block can release whatever was created
            // before a failure.
            dynamic? app = null, documents = null, document = null;
            dynamic? options = null; bool originalUpdateLinks = false;
            try
            {
                var progId = ProgId(format);
                var type = Type.GetTypeFromProgID(progId) ?? throw new IOException(progId.Replace(".Application", "") + " is unavailable. Install and activate it on this PC.");
                app = Activator.CreateInstance(type)!;
                app.AutomationSecurity = 3;
                if (format == OfficeFormats.Word)
                {
                    app.Visible = false; app.DisplayAlerts = 0;
                    // UpdateLinksAtOpen is an application-wide Word setting, so its old value is
                    // saved here and restored in the finally block.
                    options = app.Options; originalUpdateLinks = options.UpdateLinksAtOpen; options.UpdateLinksAtOpen = false;
                    documents = app.Documents;
                    document = documents.Open(FileName: source, ConfirmConversions: false, ReadOnly: true, AddToRecentFiles: false, Visible: false, NoEncodingDialog: true);
                    // 17 is Word's PDF export format.
                    document.ExportAsFixedFormat(destination, 17);
                }
                else if (format == OfficeFormats.Excel)
                {
                    app.Visible = false; app.DisplayAlerts = false; app.EnableEvents = false; app.AskToUpdateLinks = false;
                    documents = app.Workbooks;
                    document = documents.Open(Filename: source, UpdateLinks: 0, ReadOnly: true, IgnoreReadOnlyRecommended: true, Notify: false, AddToMru: false);
                    document.ExportAsFixedFormat(0, destination, 0, false, false);
                }
                else
                {
                    documents = app.Presentations;
                    // Opens read-only (-1) as a titled file with no window.
                    document = documents.Open(source, -1, 0, 0);
                    // 32 is PowerPoint's PDF save format.
                    document.SaveAs(destination, 32);
                }
            }
            finally
            {
                if (document is not null)
                    try { if (format == OfficeFormats.Word) document.Close(0); else if (format == OfficeFormats.Excel) document.Close(false); else { document.Saved = -1; document.Close(); } }
                    catch { }
                finally { Marshal.FinalReleaseComObject(document); }
                if (options is not null) { try { options.UpdateLinksAtOpen = originalUpdateLinks; } finally { Marshal.FinalReleaseComObject(options); } }
                if (documents is not null) Marshal.FinalReleaseComObject(documents);
                if (app is not null) { try { app.Quit(); } finally { Marshal.FinalReleaseComObject(app); } }
            }
        }
    }
}
