using Newtonsoft.Json.Linq;
using OrderSupport.API;
using OrderSupport.Models;
using Stubs;
using System;
using System.IO;

namespace OrderSupport.Example
{
    /// <summary>
    /// Runs EtsyAPI's five jobs against the stand-in for the marketplace's API (stubs/EtsyStub).
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            string shopFile = Path.Combine(AppContext.BaseDirectory, "shop.json");
            using (EtsyStub stub = new EtsyStub(shopFile))
            {
                JObject shop = JObject.Parse(File.ReadAllText(shopFile));
                EtsyAPI api = new EtsyAPI();
                api.taikhoan = new JObject { ["client_id"] = shop["client_id"], ["shop_id"] = shop["shop_id"], ["refresh_token"] = shop["refresh_token"] };

                Console.WriteLine("Token: " + api.GetNewToken());

                api.GetListReceipts();
                Console.WriteLine("Receipts: " + api.receipts.count);
                foreach (clsEtsyReceipt r in api.receipts.results)
                {
                    Console.WriteLine("  " + r.receipt_id + " " + r.name);
                    foreach (clsEtsyTransaction t in r.transactions)
                        Console.WriteLine("    " + t.quantity + " x " + t.title + " (listing " + t.listing_id + ")");
                }

                // results[0] and transactions[0] below need shop.json to hold at least one receipt
                // with at least one item, or the indexing throws.
                clsEtsyReceipt receipt = api.GetListReceipt(api.receipts.results[0].receipt_id.ToString());
                Console.WriteLine("Receipt " + receipt.receipt_id + ": " + receipt.name + ", " + receipt.first_line + ", " + receipt.city + " " + receipt.zip + ", " + receipt.country_iso);

                clsEtsyTransaction item = receipt.transactions[0];
                Console.WriteLine("Image: " + api.GetImage(item.listing_id.ToString(), item.listing_image_id.ToString()));

                // Uses the same order keys the tests pass to createReceiptShipment: order_number,
                // tracking_id and tracking_company.
                JObject order = new JObject { ["order_number"] = receipt.receipt_id, ["tracking_id"] = "1Z999AA10123456784", ["tracking_company"] = "UPS" };
                Console.WriteLine("Shipped: " + api.createReceiptShipment(order));
            }
        }
    }
}
