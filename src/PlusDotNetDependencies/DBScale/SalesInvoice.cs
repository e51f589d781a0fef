/*
 * Defines a sales invoice with its line items, and a result wrapper that carries either an invoice
 * or a failure message. The constructor starts Items as an empty list so items can be added at
 * once. The two static factories keep IsSuccess consistent with whichever of Result or Message
 * they set.
 */
using System;
using System.Collections.Generic;

namespace PlusDotNetDependencies.DBScale
{
    public class SalesInvoice
    {
        #region Constructors
        public SalesInvoice()
        {
            Items = new List<SalesInvoiceItem>();
        }
        #endregion

        #region Properties
        public DateTime DateTime { get; set; }

        public string No { get; set; }

        public string TotalBarcode { get; set; }

        public List<SalesInvoiceItem> Items { get; set; }
        #endregion
    }

    public class SalesInvoiceItem
    {
        #region Properties
        public int PartID { get; set; }

        public string Barcode { get; set; }

        public int OrderNo { get; set; }

        public decimal Amount { get; set; }

        public decimal UnitPrice { get; set; }
        #endregion
    }

    public class ActionResultOfSalesInvoice
    {
        #region Results
        /// <summary>
        /// Message stays null in a success result.
        /// </summary>
        public static ActionResultOfSalesInvoice SuccessResult(SalesInvoice result)
        {
            return new ActionResultOfSalesInvoice
            {
                IsSuccess = true,
                Result = result
            };
        }

        /// <summary>
        /// Result stays null here, so check IsSuccess before reading Result.
        /// </summary>
        public static ActionResultOfSalesInvoice UnSuccessResult(string message)
        {
            return new ActionResultOfSalesInvoice
            {
                IsSuccess = false,
                Message = message
            };
        }
        #endregion

        #region Properties

        /// <summary>
        /// The fixed dispatch IDs let COM clients bind to these properties by number.
        /// </summary>
        [System.Runtime.InteropServices.DispId(20)]
        public bool IsSuccess { get; set; }

        [System.Runtime.InteropServices.DispId(21)]
        public string Message { get; set; }

        [System.Runtime.InteropServices.DispId(22)]
        public SalesInvoice Result { get; set; }
        #endregion
    }
}
