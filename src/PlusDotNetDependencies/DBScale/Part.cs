/*
 * A plain data holder for one item record with prices, discount, barcode and flags. It has no
 * behavior or validation.
 */
namespace PlusDotNetDependencies.DBScale
{
    public class Part
    {
        #region Properties
        public int ID { get; set; }

        public string Title { get; set; }

        public string Barcode { get; set; }

        public decimal SalesPrice { get; set; }

        public decimal BuyPrice { get; set; }

        public bool IsNumeral { get; set; }

        public bool IsActive { get; set; }

        public decimal Discount { get; set; }
        #endregion
    }
}
