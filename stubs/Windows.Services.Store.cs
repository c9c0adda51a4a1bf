// Stand-in for the Microsoft Store API (Windows.Services.Store), a billing service that does not
// exist on this platform. It lists the add-ons of the catalogue file store-addons.txt, takes no
// payment, and answers unpaid: only a test's own call to SetOwned marks an add-on as owned.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using IpTvPlayerProStoreBridge;
using Windows.Foundation;

namespace Windows.Services.Store
{
    public enum StorePurchaseStatus
    {
        Succeeded,
        AlreadyPurchased,
        NotPurchased,
        NetworkError,
        ServerError
    }

    public sealed class StoreContext : IInitializeWithWindow
    {
        private static readonly HashSet<string> OwnedStoreIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The tab-separated catalogue: store id, offer token, product kind and formatted price,
        /// one add-on a line. Lines that start with '#' are comments.
        /// </summary>
        public static string CataloguePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "store-addons.txt");

        /// <summary>
        /// Marks an add-on as owned or not. Only tests call this; nothing in the program can.
        /// </summary>
        public static void SetOwned(string storeId, bool owned)
        {
            if (owned)
            {
                OwnedStoreIds.Add(storeId);
            }
            else
            {
                OwnedStoreIds.Remove(storeId);
            }
        }

        public static StoreContext GetDefault()
        {
            return new StoreContext();
        }

        void IInitializeWithWindow.Initialize(IntPtr hwnd)
        {
            // The stand-in shows no dialogs, so it has no use for the owner window.
        }

        public IAsyncOperation<StoreAppLicense> GetAppLicenseAsync()
        {
            return new AsyncOperation<StoreAppLicense>(delegate
            {
                // The free app itself is always licensed; each owned add-on has an active licence
                // whose SKU id is its store id with a SKU suffix.
                var addOnLicenses = new Dictionary<string, StoreLicense>(StringComparer.OrdinalIgnoreCase);
                foreach (string[] addOn in ReadCatalogue().Where(entry => OwnedStoreIds.Contains(entry[0])))
                {
                    string skuStoreId = addOn[0] + "/0010";
                    addOnLicenses[skuStoreId] = new StoreLicense(true, addOn[1], skuStoreId);
                }
                return new StoreAppLicense(true, addOnLicenses);
            });
        }

        public IAsyncOperation<StoreProductQueryResult> GetAssociatedStoreProductsAsync(IEnumerable<string> productKinds)
        {
            return new AsyncOperation<StoreProductQueryResult>(delegate
            {
                var products = new Dictionary<string, StoreProduct>(StringComparer.OrdinalIgnoreCase);
                foreach (string[] addOn in ReadCatalogue().Where(entry => productKinds.Contains(entry[2], StringComparer.OrdinalIgnoreCase)))
                {
                    products[addOn[0]] = new StoreProduct(addOn[0], addOn[1], new StorePrice(addOn[3]), OwnedStoreIds.Contains(addOn[0]));
                }
                return new StoreProductQueryResult(products);
            });
        }

        public IAsyncOperation<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            return new AsyncOperation<StorePurchaseResult>(delegate
            {
                // No payment is ever taken, so a listed add-on stays unpaid.
                if (ReadCatalogue().Any(entry => string.Equals(entry[0], storeId, StringComparison.OrdinalIgnoreCase)))
                {
                    return new StorePurchaseResult(StorePurchaseStatus.NotPurchased, null);
                }

                string message = string.Format(CultureInfo.InvariantCulture, "The store id \"{0}\" is not listed in the catalogue.", storeId);
                return new StorePurchaseResult(StorePurchaseStatus.ServerError, new ArgumentException(message));
            });
        }

        private static List<string[]> ReadCatalogue()
        {
            // The file is read on every call, so a test that points CataloguePath elsewhere is
            // seen at once.
            return File.ReadAllLines(CataloguePath, Encoding.UTF8)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#", StringComparison.Ordinal))
                .Select(line => line.Split('\t'))
                .ToList();
        }
    }

    public sealed class StoreAppLicense
    {
        internal StoreAppLicense(bool isActive, IReadOnlyDictionary<string, StoreLicense> addOnLicenses)
        {
            IsActive = isActive;
            AddOnLicenses = addOnLicenses;
        }

        public bool IsActive { get; private set; }

        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; private set; }
    }

    public sealed class StoreLicense
    {
        internal StoreLicense(bool isActive, string inAppOfferToken, string skuStoreId)
        {
            IsActive = isActive;
            InAppOfferToken = inAppOfferToken;
            SkuStoreId = skuStoreId;
        }

        public bool IsActive { get; private set; }

        public string InAppOfferToken { get; private set; }

        public string SkuStoreId { get; private set; }
    }

    public sealed class StoreProductQueryResult
    {
        internal StoreProductQueryResult(IReadOnlyDictionary<string, StoreProduct> products)
        {
            Products = products;
        }

        public IReadOnlyDictionary<string, StoreProduct> Products { get; private set; }
    }

    public sealed class StoreProduct
    {
        internal StoreProduct(string storeId, string inAppOfferToken, StorePrice price, bool isInUserCollection)
        {
            StoreId = storeId;
            InAppOfferToken = inAppOfferToken;
            Price = price;
            IsInUserCollection = isInUserCollection;
        }

        public string StoreId { get; private set; }

        public string InAppOfferToken { get; private set; }

        public StorePrice Price { get; private set; }

        public bool IsInUserCollection { get; private set; }
    }

    public sealed class StorePrice
    {
        internal StorePrice(string formattedPrice)
        {
            FormattedPrice = formattedPrice;
        }

        public string FormattedPrice { get; private set; }
    }

    public sealed class StorePurchaseResult
    {
        internal StorePurchaseResult(StorePurchaseStatus status, Exception extendedError)
        {
            Status = status;
            ExtendedError = extendedError;
        }

        public StorePurchaseStatus Status { get; private set; }

        public Exception ExtendedError { get; private set; }
    }
}
