/*
 * Renders Crystal Reports templates to PDF, Excel or HTML files on disk. The query-based methods
 * run SQL text or a stored procedure, fill a DataSet and bind its first table; the DataSet-based
 * methods take the data ready-made. Each method checks its required strings first, then exports
 * and writes the output file. It reports through a CrystalResult: Error false with the output
 * path, or Error true with the exception message. Only the query-based PDF method strips
 * diacritics from string cells before binding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using System.IO;
using System.Data.SqlClient;
using System.Data;

namespace WCF.Service
{
    class CrystalReport
    {
        /// <summary>
        /// Query-based PDF export that also sets report parameters from reportVariables.
        /// </summary>
        public CrystalResult generateCrystalReport(String reportPath, String outputFilePath, String connectionString, String query, String queryType, Dictionary<string, Object> queryParams, Dictionary<string, Object> reportVariables)
        {
            CrystalResult result = new CrystalResult();

            result.Error = false;
            result.Result = "";

            try
            {
                // The checks run in this order, so when several arguments are missing the
                // connection string is the one reported.
                if (String.IsNullOrEmpty(connectionString))
                {
                    throw new Exception("Connection String is not provided");
                }

                if (String.IsNullOrEmpty(reportPath))
                {
                    throw new Exception("Report Path is not provided");
                }

                if (String.IsNullOrEmpty(query))
                {
                    throw new Exception("Query is not provided");
                }

                if (String.IsNullOrEmpty(outputFilePath))
                {
                    throw new Exception("Output File Path is not provided");
                }
                using (SqlConnection cnn = Utils.getConnection(connectionString))
                {
                    cnn.Open();

                    SqlCommand cmd = new SqlCommand(query, cnn);
                    // A timeout of 0 removes the time limit, so long-running report queries are
                    // not cut off.
                    cmd.CommandTimeout = 0;
                    // An empty queryType means plain SQL text. Only "stored_procedure", in any
                    // letter case, switches to a stored procedure; any other value is run as text.
                    if (String.IsNullOrEmpty(queryType))
                    {
                        queryType = "query";
                    }

                    if (queryType.ToLower().Equals("stored_procedure"))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                    }
                    if (queryParams != null)
                    {
                        foreach (String key in queryParams.Keys)
                        {
                            // Dictionary keys are used verbatim as SQL parameter names.
                            cmd.Parameters.Add(new SqlParameter(key, queryParams[key]));
                        }
                    }

                    SqlDataAdapter da = new SqlDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet dataSet = new DataSet();
                    // Only Tables[0] is bound later. A command that returns no result set leaves
                    // Tables empty, so Tables[0] throws and the exception comes back as an error
                    // result.
                    da.Fill(dataSet);

                    cnn.Close();
                    ReportDocument report = null;
                    // A failure to create the engine object is logged with its stack trace and
                    // rethrown with only its message, which the outer catch places in Result.
                    try
                    {
                        report = new ReportDocument();
                    }
                    catch (Exception ex)
                    {
                        Utils.writeToErrorLog(ex.StackTrace, null);
                        throw new Exception(ex.Message);
                    }

                    report.Load(reportPath);
                    // Every string cell is replaced by its diacritic-free form before binding, so
                    // "José" becomes "Jose". The type test skips numbers, dates and DBNull.
                    for (int i = 0; i < dataSet.Tables[0].Rows.Count; i++)
                    {
                        for (int j = 0; j < dataSet.Tables[0].Columns.Count; j++)
                        {
                            if (dataSet.Tables[0].Rows[i][j].GetType() == "".GetType())
                            {
                                dataSet.Tables[0].Rows[i][j] = (RemoveDiacritics(dataSet.Tables[0].Rows[i][j].ToString()));
                            }
                        }
                    }
                    report.SetDataSource(dataSet.Tables[0]);
                    if (reportVariables != null)
                    {
                        foreach (String key in reportVariables.Keys)
                        {
                            // Each key must match a parameter field defined in the report
                            // template.
                            report.SetParameterValue(key, reportVariables[key]);
                        }
                    }

                    // The report is exported to an in-memory stream and closed before the stream
                    // is copied to disk.
                    Stream stream = report.ExportToStream(ExportFormatType.PortableDocFormat);
                    report.Close();

                    // Missing folders are created, and FileMode.Create overwrites an existing file
                    // at the same path.
                    Directory.CreateDirectory(new FileInfo(outputFilePath).Directory.FullName);
                    using (FileStream file = new FileStream(outputFilePath, FileMode.Create, FileAccess.ReadWrite))
                    {
                        stream.CopyTo(file);
                    }
                    // The path is set only after the file has been written, so an exception during
                    // writing leaves the error message instead.
                    result.Result = outputFilePath;
                }
            }
            catch (Exception ex)
            {
                result.Error = true;
                result.Result = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Same pipeline as the query-based PDF method, but without diacritic removal, and exported
        /// in Excel format.
        /// </summary>
        public CrystalResult generateCrystalReportExcel(String reportPath, String outputFilePath, String connectionString, String query, String queryType, Dictionary<string, Object> queryParams , Dictionary<string,Object> reportVariables)
        {
            CrystalResult result = new CrystalResult();

            result.Error = false;
            result.Result = "";

            try
            {
                if (String.IsNullOrEmpty(connectionString))
                {
                    throw new Exception("Connection String is not provided");
                }

                if (String.IsNullOrEmpty(reportPath))
                {
                    throw new Exception("Report Path is not provided");
                }

                if (String.IsNullOrEmpty(query))
                {
                    throw new Exception("Query is not provided");
                }

                if (String.IsNullOrEmpty(outputFilePath))
                {
                    throw new Exception("Output File Path is not provided");
                }
                using (SqlConnection cnn = Utils.getConnection(connectionString))
                {
                    cnn.Open();

                    SqlCommand cmd = new SqlCommand(query, cnn);
                    cmd.CommandTimeout = 0;
                    if (String.IsNullOrEmpty(queryType))
                    {
                        queryType = "query";
                    }

                    if (queryType.ToLower().Equals("stored_procedure"))
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                    }
                    if (queryParams != null)
                    {
                        foreach (String key in queryParams.Keys)
                        {
                            cmd.Parameters.Add(new SqlParameter(key, queryParams[key]));
                        }
                    }

                    SqlDataAdapter da = new SqlDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet dataSet = new DataSet();
                    da.Fill(dataSet);

                    cnn.Close();
                    ReportDocument report = null;
                    try
                    {
                        report = new ReportDocument();
                    }
                    catch (Exception ex)
                    {
                        Utils.writeToErrorLog(ex.StackTrace, null);
                        throw new Exception(ex.Message);
                    }

                    report.Load(reportPath);
                    report.SetDataSource(dataSet.Tables[0]);
                    if (reportVariables != null)
                    {
                        foreach (String key in reportVariables.Keys)
                        {
                            report.SetParameterValue(key, reportVariables[key]);
                        }
                    }
                    Stream stream = report.ExportToStream(ExportFormatType.Excel);
                    report.Close();

                    Directory.CreateDirectory(new FileInfo(outputFilePath).Directory.FullName);
                    using (FileStream file = new FileStream(outputFilePath, FileMode.Create, FileAccess.ReadWrite))
                    {
                        stream.CopyTo(file);
                    }
                    result.Result = outputFilePath;
                }
            }
            catch (Exception ex)
            {
                result.Error = true;
                result.Result = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Simpler query-based HTML export: plain text only, with no SQL parameters, no report
        /// variables and the default SqlCommand timeout of 30 seconds.
        /// </summary>
        public CrystalResult generateCrystalReportHTML(String reportPath, String outputFilePath, String connectionString, String query)
        {
            CrystalResult result = new CrystalResult();

            result.Error = false;
            result.Result = "";

            try
            {
                if (String.IsNullOrEmpty(connectionString))
                {
                    throw new Exception("Connection String is not provided");
                }

                if (String.IsNullOrEmpty(reportPath))
                {
                    throw new Exception("Report Path is not provided");
                }

                if (String.IsNullOrEmpty(query))
                {
                    throw new Exception("Query is not provided");
                }

                if (String.IsNullOrEmpty(outputFilePath))
                {
                    throw new Exception("Output File Path is not provided");
                }

                using (SqlConnection cnn = Utils.getConnection(connectionString))
                {
                    cnn.Open();

                    SqlCommand cmd = new SqlCommand(query, cnn);

                    SqlDataAdapter da = new SqlDataAdapter();
                    da.SelectCommand = cmd;
                    DataSet dataSet = new DataSet();
                    da.Fill(dataSet);

                    cnn.Close();

                    ReportDocument report = new ReportDocument();

                    report.Load(reportPath);
                    report.SetDataSource(dataSet.Tables[0]);

                    // The whole report goes into one HTML stream, which is then copied to
                    // outputFilePath.
                    Stream stream = report.ExportToStream(ExportFormatType.HTML40);
                    report.Close();

                    Directory.CreateDirectory(new FileInfo(outputFilePath).Directory.FullName);
                    using (FileStream file = new FileStream(outputFilePath, FileMode.Create, FileAccess.ReadWrite))
                    {
                        stream.CopyTo(file);
                    }
                    result.Result = outputFilePath;
                }
            }
            catch (Exception ex)
            {
                result.Error = true;
                result.Result = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// PDF export from data already loaded; a null dataSet throws inside the try and comes back
        /// as an error result.
        /// </summary>
        public CrystalResult generateCrystalReport(String reportPath, String outputFilePath, DataSet dataSet, Dictionary<string, Object> reportVariables)
        {
            CrystalResult result = new CrystalResult();

            result.Error = false;
            result.Result = "";

            try
            {
                if (String.IsNullOrEmpty(reportPath))
                {
                    throw new Exception("Report Path is not provided");
                }

                if (String.IsNullOrEmpty(outputFilePath))
                {
                    throw new Exception("Output File Path is not provided");
                }

                // The using block disposes the report even when loading or exporting throws.
                using (ReportDocument report = new ReportDocument())
                {
                    report.Load(reportPath);
                    report.SetDataSource(dataSet.Tables[0]);
                    if (reportVariables != null)
                    {
                        foreach (String key in reportVariables.Keys)
                        {
                            report.SetParameterValue(key, reportVariables[key]);
                        }
                    }
                    Stream stream = report.ExportToStream(ExportFormatType.PortableDocFormat);
                    report.Close();

                    Directory.CreateDirectory(new FileInfo(outputFilePath).Directory.FullName);
                    using (FileStream file = new FileStream(outputFilePath, FileMode.Create, FileAccess.ReadWrite))
                    {
                        stream.CopyTo(file);
                    }
                }

                result.Result = outputFilePath;
            }
            catch (Exception ex)
            {
                result.Error = true;
                result.Result = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// HTML export that writes straight to disk through ExportOptions, with a page navigator
        /// and separate pages. Unlike the other methods, it does not create the output folder
        /// first.
        /// </summary>
        public CrystalResult generateCrystalReportHTML(String reportPath, String outputFilePath, DataSet dataSet)
        {
            CrystalResult result = new CrystalResult();

            result.Error = false;
            result.Result = "";

            try
            {
                if (String.IsNullOrEmpty(reportPath))
                {
                    throw new Exception("Report Path is not provided");
                }

                if (String.IsNullOrEmpty(outputFilePath))
                {
                    throw new Exception("Output File Path is not provided");
                }

                using (ReportDocument report = new ReportDocument())
                {
                    report.Load(reportPath);
                    report.SetDataSource(dataSet.Tables[0]);

                    HTMLFormatOptions htmlFormatting = new HTMLFormatOptions();
                    // The output path is split into folder and file name, as the HTML options take
                    // them separately.
                    htmlFormatting.HTMLBaseFolderName = Path.GetDirectoryName( outputFilePath);
                    htmlFormatting.HTMLFileName = Path.GetFileName(outputFilePath);
                    htmlFormatting.HTMLHasPageNavigator = true;
                    htmlFormatting.HTMLEnableSeparatedPages = true;

                    //PDF format parameters
                    PdfFormatOptions pdfOption = new PdfFormatOptions();
                    DiskFileDestinationOptions diskOption = new DiskFileDestinationOptions();
                    // The destination file name is rebuilt from those two parts with a backslash
                    // separator.
                    diskOption.DiskFileName = htmlFormatting.HTMLBaseFolderName + @"\" + htmlFormatting.HTMLFileName;

                    //Export to HTML
                    ExportOptions exportOptions = new ExportOptions();
                    exportOptions.ExportFormatType = ExportFormatType.HTML40;
                    exportOptions.ExportFormatOptions = htmlFormatting;
                    exportOptions.ExportDestinationType = ExportDestinationType.DiskFile;
                    exportOptions.DestinationOptions = diskOption;
                    report.Export(exportOptions);
                    report.Close();
                }

                result.Result = outputFilePath;
            }
            catch (Exception ex)
            {
                result.Error = true;
                result.Result = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// FormD decomposition splits an accented letter into its base letter plus combining marks.
        /// The marks, which are NonSpacingMark characters, are dropped, and FormC recomposes what
        /// remains. For example, "é" becomes "e" plus U+0301 and then "e". Letters with no
        /// decomposition, such as "ø", pass through unchanged.
        /// </summary>
        private string RemoveDiacritics(string text)
        {
            var normalizedString = text.Normalize(System.Text.NormalizationForm.FormD);
            var stringBuilder = new System.Text.StringBuilder();

            foreach (var c in normalizedString)
            {
                var unicodeCategory = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory != System.Globalization.UnicodeCategory.NonSpacingMark)
                {
                    stringBuilder.Append(c);
                }
            }

            return (stringBuilder.ToString().Normalize(System.Text.NormalizationForm.FormC));
        }

        /// <summary>
        /// Outcome of an export: Result holds the output path when Error is false and the exception
        /// message when Error is true.
        /// </summary>
        public class CrystalResult
        {
            public bool Error { get; set; }
            public string Result { get; set; }
        }
    }
}
