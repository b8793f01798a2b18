using Newtonsoft.Json.Linq;
using OrderSupport.API;
using OrderSupport.Models;
using Stubs;
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace OrderSupport.Tests
{
    /// <summary>
    /// Runs EtsyAPI's jobs against the stand-in for the marketplace's API, serving shop.json.
    /// </summary>
    public class EtsyAPITests : IDisposable
    {
        private static readonly string shopFile = Path.Combine(AppContext.BaseDirectory, "shop.json");
        private readonly JObject shop = JObject.Parse(File.ReadAllText(shopFile));
        private readonly EtsyStub stub = new EtsyStub(shopFile);
        private readonly EtsyAPI api = new EtsyAPI();

        public EtsyAPITests()
        {
            api.taikhoan = new JObject { ["client_id"] = shop["client_id"], ["shop_id"] = shop["shop_id"], ["refresh_token"] = shop["refresh_token"] };
        }

        public void Dispose()
        {
            stub.Dispose();
        }

        [Fact]
        public void GetNewToken_KeepsTheAccessToken()
        {
            api.GetNewToken();
            Assert.False(string.IsNullOrEmpty((string)api.jNewToken["access_token"]));
        }

        [Fact]
        public void GetListReceipts_HoldsTheShopsReceipts()
        {
            api.GetNewToken();
            api.GetListReceipts();
            // shop.json holds two receipts, 3001 and 3002. The second item of the first receipt
            // has listing 7002 and image 9002.
            Assert.Equal(2, api.receipts.count);
            Assert.Equal(new long[] { 3001, 3002 }, api.receipts.results.Select(r => r.receipt_id));
            clsEtsyTransaction item = api.receipts.results[0].transactions[1];
            Assert.Equal(7002, item.listing_id);
            Assert.Equal(9002, item.listing_image_id);
        }

        [Fact]
        public void GetListReceipt_ReturnsTheReceiptById()
        {
            api.GetNewToken();
            clsEtsyReceipt receipt = api.GetListReceipt("3002");
            Assert.Equal(3002, receipt.receipt_id);
            Assert.Equal("Tom Berg", receipt.name);
            Assert.Equal("GB", receipt.country_iso);
        }

        [Fact]
        public void GetImage_ReturnsTheFullSizeUrl_OrEmptyForAnUnknownImage()
        {
            api.GetNewToken();
            api.GetListReceipts();
            Assert.Equal("https://images.example/il_fullxfull.9002.jpg", api.GetImage("7002", "9002"));
            Assert.Equal("", api.GetImage("7002", "9999"));
            Assert.Equal(2, api.receipts.count);
        }

        [Fact]
        public void createReceiptShipment_ShowsOnTheReceipt()
        {
            api.GetNewToken();
            JObject order = new JObject { ["order_number"] = 3001, ["tracking_id"] = "TRK123", ["tracking_company"] = "UPS" };
            api.createReceiptShipment(order);
            clsEtsyReceipt receipt = api.GetListReceipt("3001");
            Assert.True(receipt.is_shipped);
        }

        [Fact]
        public void AFailedRefresh_LeavesEveryCallEmpty()
        {
            api.taikhoan["refresh_token"] = "wrong";
            api.GetNewToken();
            Assert.False(api.jNewToken.ContainsKey("access_token"));
            api.GetListReceipts();
            Assert.Null(api.receipts.results);
            Assert.Equal(0, api.GetListReceipt("3001").receipt_id);
            Assert.Equal("", api.GetImage("7001", "9001"));
            Assert.Equal("", api.createReceiptShipment(new JObject { ["order_number"] = 3001, ["tracking_id"] = "TRK123", ["tracking_company"] = "UPS" }));
        }
    }
}
