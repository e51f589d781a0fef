/*
 * Talks to a weighing scale through its SQL Server database. It pushes parts to the scale through
 * a stored procedure, reads sales invoices back from a 26-character barcode and polls the live
 * weight. Once Connect has stored the connection settings, a timer ticks every 500 ms. Each tick
 * calls GetWeight and raises WeightChanged only when the value differs from the last one seen.
 * GetWeight holds a lock and stops the timer while it queries, then restarts it, so timer ticks do
 * not fire during a query.
 */
using PlusDotNetDependencies.Scales;
using PlusDotNetDependencies.Tools;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Net;

namespace PlusDotNetDependencies.DBScale.Mahak
{
    public class MahakDBScale : DBScaleBase, IDBScale, IDisposable
    {
        #region Events
        public event SendPartProgressChangedHandler SendPartProgressChanged = delegate { };
        public event WeightChangedHandler WeightChanged = delegate { };
        /// <summary>
        /// Starts at -1 so the first reading, if it is zero or more, always counts as a change and
        /// raises WeightChanged.
        /// </summary>
        private double _lastWeight { get; set; } = -1;
        #endregion
        #region Methods
        /// <summary>
        /// The first timer has AutoReset set to false after Start. Until Connect supplies settings,
        /// its ticks return at once.
        /// </summary>
        public MahakDBScale()
        {
            Timer = new System.Timers.Timer();
            Timer.Interval = 500;
            Timer.Elapsed += Timer_Elapsed;
            Timer.Start();
            Timer.AutoReset = false;
        }

        public void ResetEventHandler()
        {
            // Sets the baseline to 0 rather than -1. After this, a reading of 0 raises no event
            // and any other reading does.
            _lastWeight = 0;
        }

        /// <summary>
        /// Any error from GetWeight, such as the database being unreachable, is caught here so the
        /// timer thread keeps running. No event is raised for that tick.
        /// </summary>
        private void Timer_Elapsed(object sender, EventArgs e)
        {
            if (_dBScaleConnection is null)
                return;
            try
            {
                double weight = GetWeight(_dBScaleConnection);
                // Exact double comparison: any difference, however small, counts as a change.
                if (weight != _lastWeight)
                {
                    WeightChanged?.Invoke(weight, true);
                    _lastWeight = weight;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Checks are made in order: database reachability, then connection method, then IP address
        /// or serial port. Only then is anything written. Per-part failures are reported through
        /// SendPartProgressChanged, and the method still returns success.
        /// </summary>
        public ActionResult SendPatrs(IEnumerable<Part> parts, DBScaleConnectionInfo dBScaleConnection)
        {
            try
            {
                if (!TestConnection(dBScaleConnection))
                    return ActionResult.UnSuccessResult("مشکل در ارتباط با پایگاه داده ترازو. لطفا تنظیمات اتصال را بررسی کنید.");

                if (dBScaleConnection.ConnectionMethod == ScaleConnectionMethod.None)
                    return ActionResult.UnSuccessResult("نوع ارتباط با ترازو مشخص نشده است.");

                // An address that does not parse here would make GetHostID throw later, so it is
                // rejected early.
                if (dBScaleConnection.ConnectionMethod == ScaleConnectionMethod.Wifi && !IPAddress.TryParse(dBScaleConnection.IP, out IPAddress address))
                    return ActionResult.UnSuccessResult("تنظیمات ترازو روی وایفای است و آیپی به درستی وارد نشده است.");

                if (dBScaleConnection.ConnectionMethod == ScaleConnectionMethod.Serial && dBScaleConnection.SerialPort == 0)
                    return ActionResult.UnSuccessResult("سریال ترازو به درستی وارد نشده است.");

                int counter = 0;
                // One connection object is reused for all parts but opened and closed around each
                // command.
                using (SqlConnection cnn = new SqlConnection(GenerateConnection(dBScaleConnection)))
                {
                    foreach (Part part in parts)
                    {
                        SqlCommand cmd = new SqlCommand(@"EXEC dbo.sp_SetKala @MemoryNum,@HostId,@Name,@Price,@Barcode,@isActive,@Discount,@vazni,@flagchoose,@flagtimeout,@flagresult,@result", cnn);
                        cmd.Parameters.AddWithValue("@MemoryNum", part.ID);
                        cmd.Parameters.AddWithValue("@HostId", GetHostID(dBScaleConnection));
                        cmd.Parameters.AddWithValue("@Name", part.Title.FullTrim());
                        cmd.Parameters.AddWithValue("@Price", part.SalesPrice);
                        cmd.Parameters.AddWithValue("@Barcode", part.Barcode);
                        cmd.Parameters.AddWithValue("@IsActive", part.IsActive);
                        cmd.Parameters.AddWithValue("@Discount", part.Discount);
                        // The stored procedure's weighed flag is the inverse of IsNumeral, so
                        // counted items send false.
                        cmd.Parameters.AddWithValue("@vazni", !part.IsNumeral);
                        cmd.Parameters.AddWithValue("@flagchoose", 0);
                        cmd.Parameters.AddWithValue("@flagtimeout", 0);
                        cmd.Parameters.AddWithValue("@flagresult", 0);
                        cmd.Parameters.AddWithValue("@result", "");

                        try
                        {
                            cnn.Open();
                            cmd.ExecuteNonQuery();
                            // counter counts successes only, so failed parts do not advance
                            // SentPersent. With 3 parts that all succeed, it reports 33, 66 and
                            // then 100 through integer division.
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
                            // The error is not passed on. The event only carries Success = false
                            // along with the current percentage.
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
            catch (Exception ex)
            {
                // Only errors outside the per-part try, such as building the connection, end the
                // whole send with a failed result.
                return ActionResult.UnSuccessResult("خطایی در ارتباط با ترازو رخ داده است لطفا متن خطای زیر را به مسئول سیستم گزارش دهید." + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// For Wi-Fi the host ID is address byte index 3, which for an IPv4 address is its last
        /// octet. Any connection method other than Wi-Fi or Serial throws.
        /// </summary>
        private byte GetHostID(DBScaleConnectionInfo dBScaleConnection)
        {
            if (dBScaleConnection.ConnectionMethod == ScaleConnectionMethod.Wifi)
            {
                byte[] addressBytes = IPAddress.Parse(dBScaleConnection.IP).GetAddressBytes();
                return addressBytes[3];
            }
            else if (dBScaleConnection.ConnectionMethod == ScaleConnectionMethod.Serial)
            {
                return dBScaleConnection.SerialPort;
            }
            throw new Exception("Connection Method Type Is Wrong !");
        }

        /// <summary>
        /// The barcode is split by fixed positions: characters 0–7 are the invoice serial, 8–11 the
        /// invoice number and 12–13 the scale number. Characters 14–15 and 18–25 are not read here.
        /// </summary>
        public ActionResultOfSalesInvoice GetSalesInvoice(string totalBarcode, DBScaleConnectionInfo dBScaleConnection)
        {
            if (totalBarcode.Length != 26)
                return ActionResultOfSalesInvoice.UnSuccessResult("کد غلط است.");
            
            SalesInvoice result = new SalesInvoice();
            string invoiceSerial = totalBarcode.Substring(0, 8);
            string invoiceNumber = totalBarcode.Substring(8, 4);
            string scaleNumber = totalBarcode.Substring(12, 2);
            string kASB = totalBarcode.Substring(16, 2);

            using (SqlConnection cnn = new SqlConnection(GenerateConnection(dBScaleConnection)))
                try
                {
                    cnn.Open();
                    SqlCommand cmd = new SqlCommand(@"
                    Select 
                        distinct sDT,sFactorNumber
                    from  
                        mSale 
                    where SaleSerial=@invoiceSerial 
                        and sNo=@scaleNumber  
                        and sFactorNumber=@invoiceNumber",cnn);
                    cmd.Parameters.AddWithValue("@invoiceSerial", invoiceSerial);
                    cmd.Parameters.AddWithValue("@scaleNumber", scaleNumber);
                    cmd.Parameters.AddWithValue("@invoiceNumber", invoiceNumber);
                    SqlDataReader reader = cmd.ExecuteReader();
                    if (!reader.Read())
                        return ActionResultOfSalesInvoice.UnSuccessResult("فاکتوری با این بارکد یافت نشد");
                    // Only the first header row is used.
                    result.DateTime = (DateTime)reader["sDT"];
                    result.No = reader["sFactorNumber"].ToString();
                    result.TotalBarcode = totalBarcode;
                    // Closing and reopening the connection releases the first reader so the item
                    // query can run on the same connection.
                    cnn.Close();
                    cnn.Open();
                    cmd = new SqlCommand(@"Select 
                                                    ISNULL(kBarcode,'') as kBarcode,sMemoryNumber,kMemoryNumber,sWeight,sUnitPrice,sVazni,sCount
                                               from  
                                                    mSale 
                                                    INNER join  mKala on  mSale.kalaID= mKala. ID
                                               where SaleSerial=@invoiceSerial 
                                                    and sNo=@scaleNumber  
                                                    and sFactorNumber=@invoiceNumber", cnn);
                    cmd.Parameters.AddWithValue("@invoiceSerial", invoiceSerial);
                    cmd.Parameters.AddWithValue("@scaleNumber", scaleNumber);
                    cmd.Parameters.AddWithValue("@invoiceNumber", invoiceNumber);
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        SalesInvoiceItem item = new SalesInvoiceItem();
                        item.Barcode = (string)reader["kBarcode"];
                        item.OrderNo = (int)reader["sMemoryNumber"];
                        item.PartID = (int)reader["kMemoryNumber"];
                        // When sVazni is 0 the item is weighed, and its stored weight is divided
                        // by 1000, so 1250 becomes 1.25. Otherwise sCount is taken as is.
                        if ((int)reader["sVazni"] == 0)
                        {
                            item.Amount = decimal.Parse(((double)reader["sWeight"] / 1000).ToString());
                        }
                        else
                        {
                            item.Amount = decimal.Parse(((double)reader["sCount"]).ToString());
                        }
                        item.UnitPrice = decimal.Parse(reader["sUnitPrice"].ToString());

                        result.Items.Add(item);
                    }
                }
                catch (Exception ex)
                {
                    // Any database or cast error becomes a failed result carrying the exception
                    // message. No items are returned.
                    return ActionResultOfSalesInvoice.UnSuccessResult(ex.Message);
                }
                finally
                {
                    cnn.Close();
                }
            return ActionResultOfSalesInvoice.SuccessResult(result);
        }


        /// <summary>
        /// Deleting parts is not available for this scale type.
        /// </summary>
        public void DeletePatrs(IEnumerable<Part> parts, DBScaleConnectionInfo dBScaleConnection) { throw new NotSupportedException(); }
        #endregion

        /// <summary>
        /// The stored procedure's scalar result is divided by 1000, so 2500 becomes 2.5. Errors are
        /// rethrown to the caller, and Timer_Elapsed catches them there.
        /// </summary>
        public double GetWeight(DBScaleConnectionInfo dBScaleConnection)
        {
            // The lock makes calls from the timer and from outside run one at a time.
            lock (lockObj)
            {
                using (SqlConnection cnn = new SqlConnection(GenerateConnection(dBScaleConnection)))
                {
                    SqlCommand cmd = new SqlCommand(@"EXEC dbo.sp_GetActions @HostId,@CommId,@result", cnn);
                    cmd.Parameters.AddWithValue("@HostId", GetHostID(dBScaleConnection));
                    cmd.Parameters.AddWithValue("@CommId", 1);
                    cmd.Parameters.AddWithValue("@result", string.Empty);

                    try
                    {
                        // The timer is stopped while the query runs, and the finally block
                        // restarts it. When AutoReset is false, that restart is what schedules the
                        // next tick.
                        Timer.Stop();
                        cnn.Open();
                        return double.Parse(Convert.ToString(cmd.ExecuteScalar())) / 1000;
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                    finally
                    {
                        cnn.Close();
                        Timer.Start();
                    }
                }
            }
        }
        /// <summary>
        /// Replaced by Connect, and stopped and disposed by Dispose.
        /// </summary>
        private System.Timers.Timer Timer;
        /// <summary>
        /// Null until Connect is called. Timer_Elapsed does nothing while it is null.
        /// </summary>
        private DBScaleConnectionInfo _dBScaleConnection;
        private object lockObj = new object();
        /// <summary>
        /// Replaces the timer with a fresh 500 ms one. Its AutoReset keeps the default, so it ticks
        /// repeatedly using the newly stored settings.
        /// </summary>
        public void Connect(DBScaleConnectionInfo dBScaleConnection)
        {
            _dBScaleConnection = dBScaleConnection;
            Timer.Dispose();
            Timer = new System.Timers.Timer();
            Timer.Interval = 500;
            Timer.Elapsed += Timer_Elapsed;
            Timer.Start();
        }
        public void Dispose()
        {
            Timer.Stop();
            Timer.Dispose();
        }
    }

 
}
