/*
 * Loads one worksheet from an existing .xlsx file with EPPlus and returns its contents, either as
 * an ExcelContents of raw headers and rows or as a list of header-keyed dictionaries. Both methods
 * choose the sheet the same way from ExcelOptions.Worksheet and scan the sheet's used range,
 * treating its first row as the header. Any exception is returned as an ExcelResult with Error set
 * and the message in Result.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;

namespace ExcelUtils
{
    internal class ExcelReader
    {
        /// <summary>
        /// Returns an ExcelContents whose headers hold the first used row and whose body holds each
        /// later row, in sheet order.
        /// </summary>
        public ExcelResult readExcel(String inputPath, ExcelOptions options=null)
        {
            ExcelResult ret = new ExcelResult();

            ExcelContents contents = new ExcelContents();
            try
            {
                ExcelPackage package = new ExcelPackage(new System.IO.FileInfo(inputPath));
                ExcelWorksheet worksheet = null;
                // Sheet choice: an int is used directly as the collection index, a non-empty
                // string as the sheet name, an empty string as index 0, and no option at all as
                // index 1.
                if (options != null && options.Worksheet != null)
                {
                    if (options.Worksheet is int) 
                    {
                        worksheet = package.Workbook.Worksheets[(int)options.Worksheet];
                    }
                    else
                    {
                        if (!options.Worksheet.ToString().Equals(""))
                        {
                            // When no sheet has that name, the lookup yields null and the first
                            // Dimension access below throws into the catch.
                            worksheet = package.Workbook.Worksheets[options.Worksheet.ToString()];
                        }
                        else
                        {
                            worksheet = package.Workbook.Worksheets[0];
                        }

                    }


                }
                else {
                    worksheet = package.Workbook.Worksheets[1];
                }



                // Dimension is the used range, from the top-left to the bottom-right cell holding
                // data. Blank cells inside it come back as null values, so each body row has as
                // many entries as headers. A sheet with no used range makes this access throw into
                // the catch.
                for (int i = worksheet.Dimension.Start.Row; i <= worksheet.Dimension.End.Row; i++)
                {
                    List<object> row = new List<object>();
                    // Set only while reading the first used row, so that row's empty row list is
                    // never added to body.
                    bool isHeaders = false;
                    for (int j = worksheet.Dimension.Start.Column; j <= worksheet.Dimension.End.Column; j++)
                    {
                        if (i==worksheet.Dimension.Start.Row)
                        {
                            contents.headers.Add(worksheet.Cells[i, j].Value);
                            isHeaders= true;
                        }
                        else
                        {
                            row.Add(worksheet.Cells[i, j].Value);
                        }
                    }
                    if(isHeaders==false)
                    {
                        contents.body.Add(row);
                    }
                }
                ret.Result = contents;
            }
            catch (Exception ex)
            {
                ret.Error = true;
                ret.Result = ex.Message;

            }

            return ret;
        }


        /// <summary>
        /// Returns one dictionary per data row, keyed by the text in the first used row. Columns
        /// whose header cell is empty are skipped, and when two headers share the same text the
        /// rightmost column's value wins. For example, headers Id, (blank), Name with row 7, x, Ann
        /// give {Id: 7, Name: Ann}.
        /// </summary>
        public ExcelResult readExcelAsJson_beta(String inputPath, ExcelOptions options = null)
        {
            ExcelResult ret = new ExcelResult();
            List< Dictionary<String, Object>> retVal = new List<Dictionary<string, object>>();
            Dictionary<String, Object> obj = null;
            try
            {
                ExcelPackage package = new ExcelPackage(new System.IO.FileInfo(inputPath));
                ExcelWorksheet worksheet = null;
                if (options != null && options.Worksheet != null)
                {
                    if (options.Worksheet is int)
                    {
                        worksheet = package.Workbook.Worksheets[(int)options.Worksheet];
                    }
                    else
                    {
                        if (!options.Worksheet.ToString().Equals(""))
                        {
                            worksheet = package.Workbook.Worksheets[options.Worksheet.ToString()];
                        }
                        else
                        {
                            worksheet = package.Workbook.Worksheets[0];
                        }

                    }


                }
                else
                {
                    worksheet = package.Workbook.Worksheets[1];
                }



                // Starts one row below the header row, so a sheet holding only a header gives an
                // empty list.
                for (int i = worksheet.Dimension.Start.Row+1; i <= worksheet.Dimension.End.Row; i++)
                {
                    obj = new Dictionary<String, Object>();
                    for (int j = worksheet.Dimension.Start.Column; j <= worksheet.Dimension.End.Column; j++)
                    {
                        // The header is read again from the first used row for every cell rather
                        // than collected once up front.
                        Object header = worksheet.Cells[worksheet.Dimension.Start.Row, j].Value;
                        if (header == null)
                        {
                            continue;
                        }
                        obj[header.ToString()] = worksheet.Cells[i,j].Value;
                    }
                    retVal.Add(obj);
                }
                ret.Result = retVal;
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
