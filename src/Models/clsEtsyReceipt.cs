using System.Collections.Generic;

namespace OrderSupport.Models
{
    /// <summary>
    /// Shape of the shop receipts list response: the count and the receipts it returned.
    /// </summary>
    public class clsEtsyReceipts
    {
        public int count { get; set; }
        public List<clsEtsyReceipt> results { get; set; }
    }

    /// <summary>
    /// Shape of one receipt: the buyer's name and address, whether it is shipped, and its items.
    /// </summary>
    public class clsEtsyReceipt
    {
        public long receipt_id { get; set; }
        public string name { get; set; }
        public string first_line { get; set; }
        public string second_line { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string zip { get; set; }
        public string country_iso { get; set; }
        public bool is_shipped { get; set; }
        public List<clsEtsyTransaction> transactions { get; set; }
    }

    /// <summary>
    /// One item of a receipt. listing_id and listing_image_id are what GetImage takes.
    /// </summary>
    public class clsEtsyTransaction
    {
        public long transaction_id { get; set; }
        public long listing_id { get; set; }
        public long listing_image_id { get; set; }
        public string title { get; set; }
        public int quantity { get; set; }
    }
}
