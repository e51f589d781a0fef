/*
 * Synchronises parts with a scale's SQL Server tables and reads sales invoices back from them.
 * SendPatrs first asks GetExistpart which part IDs already exist in SADR_Item. It sends those to
 * UpdateParts and the rest to InsertPart. DeletePatrs reuses UpdateParts with the delete flag set
 * rather than removing rows. Each per-part write opens and closes the connection on its own and
 * reports progress through SendPartProgressChanged, so one failed part does not stop the batch.
 */
using PlusDotNetDependencies.DBScale.Mahak;
using PlusDotNetDependencies.Tools;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace PlusDotNetDependencies.DBScale.Sadr
{
    public class SadrDBScale : DBScaleBase, IDBScale
    {
        #region Events
        public event SendPartProgressChangedHandler SendPartProgressChanged = delegate { };
        #endregion


        #region Methods

        /// <summary>
        /// Updates run before inserts, and each reports progress over its own subset. With 4 parts
        /// of which 2 exist, the update pass reports 50 and 100, then the insert pass reports 50
        /// and 100 again.
        /// </summary>
        public ActionResult SendPatrs(IEnumerable<Part> parts, DBScaleConnectionInfo dBScaleConnection)
        {
            if (!TestConnection(dBScaleConnection))
                return ActionResult.UnSuccessResult("مشکل در ارتباط با پایگاه داده ترازو. لطفا تنظیمات اتصال را بررسی کنید.");

            IEnumerable<int> existPart = GetExistpart(parts, dBScaleConnection);
            // A null list means the existence query failed. An empty list means none of the parts
            // exist yet.
            if (existPart == null)
                return ActionResult.UnSuccessResult("خطا در خواندن اطلاعات از دیتابیس ترازو.");

            UpdateParts(parts.Where(x => existPart.Contains(x.ID)), false, dBScaleConnection);
            // Only the insert pass's result is returned. Update failures show up only through the
            // progress event.
            return InsertPart(parts.Where(x => !existPart.Contains(x.ID)), false, dBScaleConnection);
        }

        public void DeletePatrs(IEnumerable<Part> parts, DBScaleConnectionInfo dBScaleConnection)
        {
            // Rows are flagged with DeleteFlag "1" rather than removed. A part with no row matches
            // nothing and is still reported as a success.
            UpdateParts(parts, true, dBScaleConnection);
        }

        /// <summary>
        /// The header row is found by TotalBarcode, and its TotalID is then used to select the
        /// detail lines.
        /// </summary>
        public ActionResultOfSalesInvoice GetSalesInvoice(string totalBarcode, DBScaleConnectionInfo dBScaleConnection)
        {
            SalesInvoice result = new SalesInvoice();
            using (SqlConnection cnn = new SqlConnection(GenerateConnection(dBScaleConnection)))
                try
                {
                    cnn.Open();
                    SqlCommand cmd = new SqlCommand("SELECT * FROM dbo.SADR_Total WHERE TotalBarcode=@TotalBarcode", cnn);
                    cmd.Parameters.AddWithValue("@TotalBarcode", totalBarcode);
                    SqlDataReader reader = cmd.ExecuteReader();
                    if (!reader.Read())
                        return ActionResultOfSalesInvoice.UnSuccessResult("فاکتوری با این بارکد یافت نشد");
                    result.DateTime = (DateTime)reader["SaleDateTime"];
                    result.No = reader["ReceiptNo"].ToString();
                    result.TotalBarcode = (string)reader["TotalBarcode"];
                    int totalID = (int)reader["TotalID"];

                    // The first reader must be released by closing the connection before the
                    // detail query runs on it.
                    cnn.Close();
                    cnn.Open();
                    cmd = new SqlCommand(@"SELECT IndexBarcode,TransNo,SADR_Detail.PluNo,QTY,Weight,Uprice,PluUnit  
                                                FROM dbo.SADR_Detail
                                                INNER JOIN dbo.SADR_Item ON SADR_Item.PluNo = SADR_Detail.PluNo
                                                WHERE TotalID=@TotalID", cnn);
                    cmd.Parameters.AddWithValue("@TotalID", totalID);
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        SalesInvoiceItem item = new SalesInvoiceItem();
                        item.Barcode = (string)reader["IndexBarcode"];
                        item.OrderNo = (int)reader["TransNo"];
                        item.PartID = (int)reader["PluNo"];
                        // QTY is used when it is nonzero, otherwise Weight. QTY 3 gives 3, while
                        // QTY 0 with Weight 1.5 gives 1.5.
                        item.Amount = (decimal)((double)reader["QTY"] == 0 ? (double)reader["Weight"] : (double)reader["QTY"]);
                        item.UnitPrice = (int)reader["Uprice"];

                        result.Items.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    // Any database or cast error becomes a failed result carrying the exception
                    // message.
                    return ActionResultOfSalesInvoice.UnSuccessResult(ex.Message);
                }
                finally
                {
                    cnn.Close();
                }
            return ActionResultOfSalesInvoice.SuccessResult(result);
        }

        /// <summary>
        /// Rows are matched by PluNo equal to the part ID. The returned object is always a success
        /// result, and per-part outcomes go only through the progress event.
        /// </summary>
        private object UpdateParts(IEnumerable<Part> parts, bool delete, DBScaleConnectionInfo dBScaleConnection)
        {
            int counter = 0;
            using (SqlConnection cnn = new SqlConnection(GenerateConnection(dBScaleConnection)))
            {
                foreach (Part part in parts)
                {
                    SqlCommand cmd = new SqlCommand(@"Update SADR_Item  set PluUnit=@PluUnit,UnitPrice=@UnitPrice,PluCost=@PluCost,BarFlags=@BarFlags, ItemCode=@ItemCode, IndexBarcode=@IndexBarcode, PluName=@PluName, DeleteFlag=@DeleteFlag Where PluNo=@PluNo", cnn);
                    cmd.Parameters.AddWithValue("@PluNo", part.ID);
                    // Counted parts get unit "2" and weighed parts get unit "1". InsertPart uses
                    // the same mapping.
                    cmd.Parameters.AddWithValue("@PluUnit", part.IsNumeral ? "2" : "1");
                    cmd.Parameters.AddWithValue("@UnitPrice", part.SalesPrice);
                    cmd.Parameters.AddWithValue("@PluCost", part.BuyPrice);
                    cmd.Parameters.AddWithValue("@BarFlags", "0");
                    cmd.Parameters.AddWithValue("@ItemCode", part.ID);
                    cmd.Parameters.AddWithValue("@IndexBarcode", part.Barcode);
                    cmd.Parameters.AddWithValue("@PluName", part.Title.FullTrim());
                    cmd.Parameters.AddWithValue("@DeleteFlag", delete ? "1" : "0");
                    try
                    {
                        cnn.Open();
                        cmd.ExecuteNonQuery();
                        // Only successful writes advance counter, so SentPersent reaches 100 only
                        // if every part in this subset succeeds.
                        counter++;
                        SendPartProgressChanged(this, new SendPartProgressChangedEventArgs
                        {
                            Part = part,
                            SentPersent = ((counter * 100) / parts.Count()),
                            Success = true
                        });
                    }
                    catch (Exception ex)
                    {
                        SendPartProgressChanged(this, new SendPartProgressChangedEventArgs
                        {
                            Part = part,
                            SentPersent = ((counter * 100) / parts.Count()),
                            Success = false
                        });
                    }
                    finally
                    {
                        cnn.Close();
                    }
                }
                return ActionResult.SuccessResult();
            }
        }

        /// <summary>
        /// Returns the subset of the given part IDs that already have a row in SADR_Item. An empty
        /// input returns an empty list without touching the database.
        /// </summary>
        private IEnumerable<int> GetExistpart(IEnumerable<Part> parts, DBScaleConnectionInfo dBScaleConnection)
        {
            List<int> result = new List<int>();
            if (!parts.Any())
                return result;
            using (SqlConnection cnn = new SqlConnection(GenerateConnection(dBScaleConnection)))
                try
                {
                    cnn.Open();
                    // Builds the IN list from quoted IDs. IDs 5 and 7 give IN ('5','7').
                    SqlCommand cmd = new SqlCommand(string.Format("SELECT PluNo FROM dbo.SADR_Item WHERE PluNo In ({0})", string.Join(",", parts.Select(x => "'" + x.ID + "'"))), cnn);
                    SqlDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        result.Add((int)reader["PluNo"]);
                    }
                }
                catch (Exception ex)
                {
                    // Any failure returns null rather than a partial list. SendPatrs treats that
                    // as a read error.
                    return null;
                }
                finally
                {
                    cnn.Close();
                }
            return result;
        }

        /// <summary>
        /// Inserts one row per part with the same column values as UpdateParts. SendPatrs always
        /// passes delete as false.
        /// </summary>
        private ActionResult InsertPart(IEnumerable<Part> parts, bool delete, DBScaleConnectionInfo dBScaleConnection)
        {
            int counter = 0;
            using (SqlConnection cnn = new SqlConnection(GenerateConnection(dBScaleConnection)))
            {
                foreach (Part part in parts)
                {
                    SqlCommand cmd = new SqlCommand(@"insert into SADR_Item (PluNo,PluUnit,UnitPrice,PluCost,BarFlags, ItemCode, IndexBarcode, PluName, DeleteFlag)
                        values 
                        (@PluNo,@PluUnit,@UnitPrice,@PluCost,@BarFlags,@ItemCode,@IndexBarcode,@PluName,@DeleteFlag)", cnn);
                    cmd.Parameters.AddWithValue("@PluNo", part.ID);
                    cmd.Parameters.AddWithValue("@PluUnit", part.IsNumeral ? "2" : "1");
                    cmd.Parameters.AddWithValue("@UnitPrice", part.SalesPrice);
                    cmd.Parameters.AddWithValue("@PluCost", part.BuyPrice);
                    cmd.Parameters.AddWithValue("@BarFlags", "0");
                    cmd.Parameters.AddWithValue("@ItemCode", part.ID);
                    cmd.Parameters.AddWithValue("@IndexBarcode", part.Barcode);
                    cmd.Parameters.AddWithValue("@PluName", part.Title.FullTrim());
                    cmd.Parameters.AddWithValue("@DeleteFlag", delete ? "1" : "0");
                    try
                    {
                        cnn.Open();
                        cmd.ExecuteNonQuery();
                        counter++;
                        SendPartProgressChanged(this, new SendPartProgressChangedEventArgs
                        {
                            Part = part,
                            SentPersent = ((counter * 100) / parts.Count()),
                            Success = true
                        });
                    }
                    catch (Exception ex)
                    {
                        SendPartProgressChanged(this, new SendPartProgressChangedEventArgs
                        {
                            Part = part,
                            SentPersent = ((counter * 100) / parts.Count()),
                            Success = false
                        });
                    }
                    finally
                    {
                        cnn.Close();
                    }
                }
                return ActionResult.SuccessResult();
            }
        }

        /// <summary>
        /// Live weight reading is not available for this scale type.
        /// </summary>
        public double GetWeight(DBScaleConnectionInfo dBScaleConnection)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
