/*
 * Writes the rows of one or more SqlDataReader result sets into a new .xlsx file with EPPlus, and
 * defines the small types that the reader side also uses. Each generate method first validates its
 * arguments and makes sure the target folder exists. It then deletes any file already at the path,
 * walks each reader forward once, writes column names to row 1 and each record's values as text
 * from row 2 down, and saves the package. Exceptions do not escape: they come back as an
 * ExcelResult with Error set and the exception message in Result, while success leaves Error false
 * and puts the output path in Result. ExcelContents holds what ExcelReader.readExcel extracts, and
 * ExcelOptions picks the sheet that reader opens.
 */
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System;
using System.Collections.Generic;
using System.IO;
using System.Data.SqlClient;
using System.Drawing;

namespace ExcelUtils
{
    /// <summary>
    /// The same Result property carries either the method's payload (a path, an ExcelContents or a
    /// list of dictionaries) or a plain message string, so callers must check Error before casting
    /// it.
    /// </summary>
    public class ExcelResult
    {
        public Boolean Error { get; set; }
        public object Result { get; set; }
    }

    /// <summary>
    /// Sheet data in column order: headers holds the first used row's cell values and body holds
    /// one List&lt;object&gt; per later row, which lets toJSON pair them by index.
    /// </summary>
    public class ExcelContents
    {
        public List<object> headers;
        public List<object> body;

        public ExcelContents() 
        {
            headers = new List<object>();
            body = new List<object>();
        }


        /// <summary>
        /// Turns each body row into a dictionary keyed by the header text at the same index; for
        /// example, headers [Id, Name] and row [7, Ann] give {Id: 7, Name: Ann}. Each body element
        /// must be a List&lt;object&gt; at least as long as headers, or the cast or the index
        /// throws. A null header throws on ToString, and two headers with the same text keep only
        /// the later column's value. An empty body gives an empty list.
        /// </summary>
        public List<Dictionary<String, Object>> toJSON()
        {
            List<Dictionary<String, Object>> ret = new List<Dictionary<string, object>>();
            Dictionary<String, Object> obj = null;

            for (int i = 0; i < body.Count;i++)
            {
                obj = new Dictionary<String, Object>();
                for (int j = 0; j< headers.Count; j++)
                {
                    obj[headers[j].ToString()] = ((List<object>)body[i])[j];
                }
                ret.Add(obj);
            }

            return ret;
        }
       

    }

    public class ExcelOptions
    {
        /// <summary>
        /// Read by ExcelReader: an int selects a worksheet by index, and any other non-null value
        /// selects one by its ToString name, with an empty name falling back to index 0.
        /// </summary>
        public object Worksheet = null;

    }


    internal class ExcelGenerator
    {
        /// <summary>
        /// Single-sheet export into a worksheet named Sheet1.
        /// </summary>
        public ExcelResult generateExcel(String outputPath, SqlDataReader reader, ExcelOptions options = null)
        {
            ExcelResult ret = new ExcelResult();
            try
            {

                if (string.IsNullOrEmpty(outputPath))
                {
                    throw new Exception("Output Path is not provided");
                }

                if (reader == null)
                {
                    throw new Exception("Reader is not provided");
                }



                // FileInfo exposes the parent folder of outputPath, and CreateDirectory makes any
                // missing folders so the later save has somewhere to write.
                FileInfo outputFile = new FileInfo(outputPath);
                if (!Directory.Exists(outputFile.Directory.FullName))
                {
                    Directory.CreateDirectory(outputFile.Directory.FullName);
                }

                // ExcelPackage opens an existing file at its path, so removing the old one first
                // makes the package start from an empty workbook.
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                ExcelPackage package = new ExcelPackage(new FileInfo(outputPath));
                ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("Sheet1");

                // rowCounter is the zero-based sheet row about to be written, so the header takes
                // sheet row 1 and data starts at row 2; for example, a reader with three records
                // fills rows 1 to 4.
                int rowCounter = 0;
                while (reader.Read())
                {
                    // The header is written on the first successful Read, so a reader with no
                    // records leaves the sheet without a header row.
                    if (rowCounter == 0)
                    {

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // EPPlus cells are 1-based, hence the +1 on both row and column.
                            ExcelRange cell = worksheet.Cells[rowCounter + 1, i + 1];
                            ExcelFont headerFont = cell.Style.Font;
                            ExcelFill headerFormat = cell.Style.Fill;

                            headerFont.Bold = true;
                            headerFont.Size = 14;
                            headerFont.Color.SetColor(System.Drawing.Color.White);
                            headerFormat.PatternType = ExcelFillStyle.Solid;
                            Color backgrdColor = System.Drawing.Color.FromArgb(1, 53, 124, 203);
                            headerFormat.BackgroundColor.SetColor(backgrdColor);
                            cell.LoadFromText(reader.GetName(i).ToString());
                            // Column width is fitted while only the header text is in the column,
                            // so later data values do not affect it.
                            cell.AutoFitColumns();
                        }
                        // Moves past the header so the current record lands on the row below it.
                        rowCounter++;
                    }

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        ExcelRange cell = worksheet.Cells[rowCounter + 1, i + 1];
                        // Each value is stored as its ToString text, so numbers and dates become
                        // strings in the sheet and a database null (DBNull) becomes an empty
                        // string.
                        cell.Value = reader.GetValue(i).ToString();
                        cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                    }

                    rowCounter++;
                }

                package.Save();
                // Set only after Save returns, so a path in Result means the file was written.
                ret.Result = outputPath;

            }
            catch (Exception ex)
            {
                ret.Error = true;
                ret.Result = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Multi-sheet export in which readers[k] fills the (k+1)th sheet. A sheet takes its name
        /// from sheetNames at the same index when that entry exists and is non-null, otherwise
        /// Sheet1, Sheet2 and so on; for example, three readers with sheetNames [Orders, null] give
        /// Orders, Sheet2 and Sheet3.
        /// </summary>
        public ExcelResult generateExcel(String outputPath, List<SqlDataReader> readers, List<String> sheetNames, ExcelOptions options = null)
        {
            ExcelResult ret = new ExcelResult();
            try
            {

                if (string.IsNullOrEmpty(outputPath))
                {
                    throw new Exception("Output Path is not provided");
                }

                // An empty list is rejected like a missing one, so any run that gets past here
                // adds at least one sheet.
                if (readers == null || readers.Count == 0)
                {
                    throw new Exception("Reader is not provided");
                }



                FileInfo outputFile = new FileInfo(outputPath);
                if (!Directory.Exists(outputFile.Directory.FullName))
                {
                    Directory.CreateDirectory(outputFile.Directory.FullName);
                }

                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                ExcelPackage package = new ExcelPackage(new FileInfo(outputPath));

                for (int iSheet = 0; iSheet < readers.Count; iSheet++)
                {

                    SqlDataReader reader = readers[iSheet];

                    String sheetName = "Sheet" + (iSheet + 1);
                    if (sheetNames != null && sheetNames.Count > iSheet && sheetNames[iSheet] != null)
                    {
                        sheetName = sheetNames[iSheet];
                    }

                    // Adding a name that already exists in the workbook throws, which ends in the
                    // catch before anything is saved.
                    ExcelWorksheet worksheet = package.Workbook.Worksheets.Add(sheetName);

                    // The counter restarts for each sheet, so each sheet has its own header in row
                    // 1.
                    int rowCounter = 0;
                    // A null entry in readers throws here and ends in the catch.
                    while (reader.Read())
                    {
                        if (rowCounter == 0)
                        {

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                ExcelRange cell = worksheet.Cells[rowCounter + 1, i + 1];
                                ExcelFont headerFont = cell.Style.Font;
                                ExcelFill headerFormat = cell.Style.Fill;

                                headerFont.Bold = true;
                                headerFont.Size = 14;
                                headerFont.Color.SetColor(System.Drawing.Color.White);
                                headerFormat.PatternType = ExcelFillStyle.Solid;
                                Color backgrdColor = System.Drawing.Color.FromArgb(1, 53, 124, 203);
                                headerFormat.BackgroundColor.SetColor(backgrdColor);
                                cell.LoadFromText(reader.GetName(i).ToString());
                                cell.AutoFitColumns();
                            }
                            rowCounter++;
                        }

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            ExcelRange cell = worksheet.Cells[rowCounter + 1, i + 1];
                            cell.Value = reader.GetValue(i).ToString();
                            cell.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                            cell.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                        }

                        rowCounter++;
                    }
                }

                package.Save();
                ret.Result = outputPath;

            }
            catch (Exception ex)
            {
                ret.Error = true;
                ret.Result = ex.Message;
            }
            return ret;
        }

        /// <summary>
        /// Same layout as the single-sheet generateExcel, but writes plain cells with no header
        /// font or fill, no column fitting and no alignment.
        /// </summary>
        public ExcelResult generateExcelBasic(String outputPath, SqlDataReader reader, ExcelOptions options = null)
        {
            ExcelResult ret = new ExcelResult();
            try
            {

                if (string.IsNullOrEmpty(outputPath))
                {
                    throw new Exception("Output Path is not provided");
                }

                if (reader == null)
                {
                    throw new Exception("Reader is not provided");
                }



                FileInfo outputFile = new FileInfo(outputPath);
                if (!Directory.Exists(outputFile.Directory.FullName))
                {
                    Directory.CreateDirectory(outputFile.Directory.FullName);
                }

                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                ExcelPackage package = new ExcelPackage(new FileInfo(outputPath));
                ExcelWorksheet worksheet = package.Workbook.Worksheets.Add("Sheet1");

                int rowCounter = 0;
                while (reader.Read())
                {
                    if (rowCounter == 0)
                    {

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            ExcelRange cell = worksheet.Cells[rowCounter + 1, i + 1];
                            cell.LoadFromText(reader.GetName(i).ToString());
                        }
                        rowCounter++;
                    }

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        ExcelRange cell = worksheet.Cells[rowCounter + 1, i + 1];
                        cell.Value = reader.GetValue(i).ToString();
                    }

                    rowCounter++;
                }

                package.Save();
                ret.Result = outputPath;

            }
            catch (Exception ex)
            {
                ret.Error = true;
                ret.Result = ex.Message;
            }
            return ret;
        }
    }
}
