using System;
using System.IO;
using System.Text.Json;
using Windows.Services.Store;
using Xunit;

namespace IpTvPlayerProStoreBridge.Tests
{
    /// <summary>
    /// Starts the program through its entry point, as the desktop app does, and reads the one JSON
    /// line that it prints. The tests share the console and the stand-in Store's state, so they stay
    /// in one class, whose tests xunit runs one at a time.
    /// </summary>
    public sealed class BridgeTests
    {
        private const string ShippedStoreId = "9NXPROADDON1";

        private static JsonElement Run(params string[] args)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, typeof(StoreContext).Assembly.EntryPoint.Invoke(null, new object[] { args }));
            }
            finally
            {
                Console.SetOut(console);
            }

            string line = Assert.Single(output.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries));
            return JsonDocument.Parse(line).RootElement;
        }

        [Fact]
        public void StatusWithAnOwnerWindowReportsTheListedAddOnAsFree()
        {
            JsonElement result = Run("status", "4242");

            Assert.True(result.GetProperty("ok").GetBoolean());
            Assert.True(result.GetProperty("inStore").GetBoolean());
            Assert.False(result.GetProperty("isPro").GetBoolean());
            Assert.Equal("FreeActive", result.GetProperty("status").GetString());
            Assert.Equal("$4.99", result.GetProperty("price").GetString());
            Assert.Equal(ShippedStoreId, result.GetProperty("storeId").GetString());
            Assert.Equal("iptv_player_pro_lifetime", result.GetProperty("offerToken").GetString());
        }

        [Fact]
        public void PurchaseOfTheListedAddOnIsNotPaid()
        {
            JsonElement result = Run("purchase");

            Assert.True(result.GetProperty("ok").GetBoolean());
            Assert.False(result.GetProperty("isPro").GetBoolean());
            Assert.Equal("NotPurchased", result.GetProperty("status").GetString());
        }

        [Fact]
        public void OwnedAddOnMatchedByStoreIdIsLicensedAndAlreadyPurchased()
        {
            StoreContext.SetOwned(ShippedStoreId, true);
            try
            {
                // The empty offer token leaves the store id as the only match.
                JsonElement status = Run("status", "0", "", ShippedStoreId);
                Assert.Equal("Licensed", status.GetProperty("status").GetString());
                Assert.True(status.GetProperty("isPro").GetBoolean());

                JsonElement purchase = Run("purchase", "0");
                Assert.Equal("AlreadyPurchased", purchase.GetProperty("status").GetString());
                Assert.True(purchase.GetProperty("isPro").GetBoolean());
            }
            finally
            {
                StoreContext.SetOwned(ShippedStoreId, false);
            }
        }

        [Fact]
        public void PurchaseWithNoMatchingAddOnReportsTheError()
        {
            // With two add-ons and no match, neither is taken as the fallback.
            string shippedCatalogue = StoreContext.CataloguePath;
            string catalogue = Path.GetTempFileName();
            File.WriteAllText(catalogue, "9NXFIRST0001\tfirst\tDurable\t$1.00\n9NXSECOND001\tsecond\tDurable\t$2.00\n");
            StoreContext.CataloguePath = catalogue;
            try
            {
                JsonElement unconfigured = Run("purchase", "0", "lifetime");
                Assert.False(unconfigured.GetProperty("ok").GetBoolean());
                Assert.Equal("ProductNotConfigured", unconfigured.GetProperty("status").GetString());

                // The Store's refusal of an unlisted id is carried into the line, quotes and all.
                JsonElement refused = Run("purchase", "0", "lifetime", "UNLISTED");
                Assert.False(refused.GetProperty("isPro").GetBoolean());
                Assert.Equal("ServerError", refused.GetProperty("status").GetString());
                Assert.Contains("\"UNLISTED\"", refused.GetProperty("error").GetString());
                Assert.Matches("^0x[0-9A-F]{8}$", refused.GetProperty("hresult").GetString());
            }
            finally
            {
                StoreContext.CataloguePath = shippedCatalogue;
                File.Delete(catalogue);
            }
        }
    }
}
