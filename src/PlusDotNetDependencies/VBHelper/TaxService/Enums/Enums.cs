namespace PlusDotNetDependencies.VBHelper.TaxService.Enums
{
    public enum TaxServiceActionName
    {
        Enqueue = 1,
        Inquiry = 2,
        BulkEnqueue = 3,
        BulkInquiry = 4
    }

    /// <summary>
    /// نوع پروتکل پیشفرض به صورت جدول برای سرویس
    /// </summary>
    public enum UrlProtocol
    {
        /// <summary>
        /// Numbering starts at 1, so an unset value of 0 is neither protocol.
        /// </summary>
        https = 1,
        http = 2
    }
}
