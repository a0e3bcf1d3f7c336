/*
 * Renders Word (.doc, .docx) and PDF files page by page into JPEG images in an output folder using
 * the GemBox libraries. ConvertDocument picks a renderer by the lowercased file extension, and
 * each renderer fills a ConvertResult with the image file names and either the output folder or an
 * error message. The constructor must run before any conversion, since it sets both libraries'
 * licenses and registers handlers that let them continue in trial mode once their free limit is
 * reached. Conversion failures are caught and returned as results rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;

using GemBox.Document;
using GemBox.Pdf;

namespace WCF.Service
{
    /// <summary>
    /// Carries one conversion outcome: on success Result is the output folder and ConvertedFiles
    /// lists bare file names, not full paths, in page order; on failure Error is true and Result
    /// holds the exception message.
    /// </summary>
    class ConvertResult
    {
        public bool Error { get; set; } = false;
        public string Result { get; set; } = "";
        public List<String> ConvertedFiles = new List<string>();
    }

    class DocumentConverter
    {
        public DocumentConverter()
        {
            GemBox.Document.ComponentInfo.SetLicense("FREE-LIMITED-KEY");
            GemBox.Document.ComponentInfo.FreeLimitReached +=
               new EventHandler<GemBox.Document.FreeLimitEventArgs>(ComponentInfo_FreeLimitReached_DOC);

            GemBox.Pdf.ComponentInfo.SetLicense("FREE-LIMITED-KEY");
            GemBox.Pdf.ComponentInfo.FreeLimitReached +=
               new EventHandler<GemBox.Pdf.FreeLimitEventArgs>(ComponentInfo_FreeLimitReached_PDF);
        }

        /// <summary>
        /// Raised by GemBox.Document when its free limit is hit; choosing ContinueAsTrial keeps the
        /// conversion running instead of stopping it.
        /// </summary>
        void ComponentInfo_FreeLimitReached_DOC(object sender, GemBox.Document.FreeLimitEventArgs e)
        {
            e.FreeLimitReachedAction = GemBox.Document.FreeLimitReachedAction.ContinueAsTrial;
        }

        void ComponentInfo_FreeLimitReached_PDF(object sender, GemBox.Pdf.FreeLimitEventArgs e)
        {
            e.FreeLimitReachedAction = GemBox.Pdf.FreeLimitReachedAction.ContinueAsTrial;
        }

        /// <summary>
        /// Entry point for callers, who must check Error on the returned result because exceptions
        /// from routing or from the renderers end up as results, not throws.
        /// </summary>
        public ConvertResult ConvertDocument(String documentPath, String outputPath)
        {
            try
            {
                Utils.writeToErrorLog("DocumentConverter - Convert Document " + documentPath + " to " + outputPath, null);
                FileInfo info = new FileInfo(documentPath);
                if (info == null)
                {
                    throw new Exception("Source path was not found");
                }
                // Lowercasing lets a name such as REPORT.DOCX match; a file with no extension
                // gives an empty string and reaches the unsupported branch.
                String extension = info.Extension.ToLower();
                if (extension.Equals(".doc") || extension.Equals(".docx"))
                {
                    return ConvertDocument_DOC(documentPath, outputPath);
                }
                else if (extension.Equals(".pdf"))
                {
                    return ConvertDocument_PDF(documentPath, outputPath);
                }
                else
                {
                    throw new Exception("Extension " + extension + " is not supported");
                }
            }
            catch (Exception ex)
            {
                Utils.writeToErrorLog("DocumentConverter - Convert Exception " + ex.Message + Environment.NewLine + ex.StackTrace, null);
                return new ConvertResult()
                {
                    Error = true,
                    Result = ex.Message
                };
            }
        }

        private ConvertResult ConvertDocument_DOC(String documentPath, String outputPath)
        {
            ConvertResult conversionResult = new ConvertResult();

            try
            {
                FileInfo info = new FileInfo(documentPath);
                DocumentModel document = DocumentModel.Load(documentPath);
                // Lays the document out into pages so each one can be saved as its own image.
                var pages = document.GetPaginator().Pages;
                var options = new GemBox.Document.ImageSaveOptions();
                options.Format = GemBox.Document.ImageSaveFormat.Jpeg;
                for (int i = 0; i < pages.Count; i++)
                {
                    // The one-based page number padded to four digits, plus the source name
                    // without its extension: the first page of report.docx becomes
                    // 0001-report.jpeg, so names sort in page order up to page 9999.
                    String fileName = (i + 1).ToString("D4") + "-" + info.Name.Replace(info.Extension, "") + ".jpeg";
                    pages[i].Save(Path.Combine(outputPath, fileName), options);
                    conversionResult.ConvertedFiles.Add(fileName);
                }
                conversionResult.Result = outputPath;
                return conversionResult;
            }
            catch (Exception ex)
            {
                // Pages saved before the failure stay on disk and in ConvertedFiles, while Result
                // switches from the folder to the message.
                conversionResult.Error = true;
                conversionResult.Result = ex.Message;
            }

            return conversionResult;
        }

        private ConvertResult ConvertDocument_PDF(String documentPath, String outputPath)
        {
            ConvertResult conversionResult = new ConvertResult();

            try
            {
                FileInfo info = new FileInfo(documentPath);
                using PdfDocument document = PdfDocument.Load(documentPath);
                PdfPages pages = document.Pages;
                for (int i = 0; i < pages.Count; i++)
                {
                    // New options for each page: PageNumber takes the zero-based loop index and
                    // PageCount of 1 makes each Save render only that single page into its own
                    // file.
                    var options = new GemBox.Pdf.ImageSaveOptions();
                    options.PageCount = 1;
                    options.PageNumber = i;
                    options.Format = GemBox.Pdf.ImageSaveFormat.Jpeg;

                    String fileName = (i + 1).ToString("D4") + "-" + info.Name.Replace(info.Extension, "") + ".jpeg";
                    document.Save(Path.Combine(outputPath, fileName), options);
                    conversionResult.ConvertedFiles.Add(fileName);
                }
                conversionResult.Result = outputPath;
                return conversionResult;
            }
            catch (Exception ex)
            {
                conversionResult.Error = true;
                conversionResult.Result = ex.Message;
            }

            return conversionResult;
        }
    }
}
