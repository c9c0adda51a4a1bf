/*
 * Checks a Windows Store durable add-on's license, or starts its purchase, and prints the outcome
 * as one JSON object on standard output. Main reads up to four positional arguments (command,
 * window handle, offer token, store id), runs ExecuteAsync to completion and turns any exception
 * that escapes into an error result. ExecuteAsync gets the StoreContext and binds it to the given
 * window. It then reads the app license and looks up associated durable products to fill in price
 * and ids. Last, it either purchases or reports license status. WrapAsync adapts WinRT async
 * operations to Tasks, and SerializeResult with EscapeJson builds the JSON by hand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Services.Store;

namespace IpTvPlayerProStoreBridge
{
    /// <summary>
    /// Declaring this COM interface lets ExecuteAsync cast the StoreContext to it and pass a parent
    /// window handle before any Store call shows UI.
    /// </summary>
    [ComImport]
    [Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IInitializeWithWindow
    {
        void Initialize(IntPtr hwnd);
    }

    internal static class Program
    {
        /// <summary>
        /// Each field becomes one JSON key in SerializeResult. Ok means the bridge reached a
        /// definite answer, not that the user owns the add-on. For example, StoreContextUnavailable
        /// reports Ok true with IsPro false.
        /// </summary>
        private sealed class BridgeResult
        {
            public bool Ok;
            public bool InStore;
            public bool IsPro;
            public string Status = "Unknown";
            public string Price = "";
            public string StoreId = "";
            public string OfferToken = "";
            public string Error = "";
            public string HResult = "";
        }

        /// <summary>
        /// Marks the main thread as a single-threaded COM apartment, which is the thread the
        /// window-bound Store context is created and used on.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // UTF-8 output lets formatted prices with currency symbols and non-ASCII messages
            // reach the reader intact, because EscapeJson passes such characters through
            // unescaped.
            Console.OutputEncoding = Encoding.UTF8;

            var result = new BridgeResult();
            try
            {
                // With no arguments the command is "status". Any value other than "purchase" also
                // follows the status path.
                string command = args.Length > 0 ? args[0].Trim().ToLowerInvariant() : "status";
                long rawHwnd = 0;
                if (args.Length > 1)
                {
                    // A failed parse leaves rawHwnd at 0, so no window is bound. Only decimal text
                    // parses: "132456" works, while "0x1A" gives 0.
                    long.TryParse(args[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out rawHwnd);
                }

                // A missing argument gets the built-in token. An argument that is present but
                // empty gives "", which turns off token matching in both scans.
                string offerToken = args.Length > 2 ? (args[2] ?? "").Trim() : "iptv_player_pro_lifetime";
                string storeId = args.Length > 3 ? (args[3] ?? "").Trim() : "";
                IntPtr hwnd = new IntPtr(rawHwnd);

                // Blocks on the async work so that Main can stay synchronous under the STA
                // attribute.
                result = ExecuteAsync(command, hwnd, offerToken, storeId).GetAwaiter().GetResult();
            }
            catch (AggregateException ex)
            {
                // Reports the wrapped exception when there is one, so the message and HRESULT
                // describe the real failure.
                Exception inner = ex.InnerException ?? ex;
                result.Ok = false;
                result.InStore = false;
                result.IsPro = false;
                result.Status = "Exception";
                result.Error = inner.Message;
                // The HRESULT prints as eight upper-case hex digits. A negative int shows its
                // two's-complement bits, for example -1 becomes "0xFFFFFFFF".
                result.HResult = string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", Marshal.GetHRForException(inner));
            }
            catch (Exception ex)
            {
                result.Ok = false;
                result.InStore = false;
                result.IsPro = false;
                result.Status = "Exception";
                result.Error = ex.Message;
                result.HResult = string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", Marshal.GetHRForException(ex));
            }

            Console.WriteLine(SerializeResult(result));
            // The exit code is 0 on these paths, so a caller has to read the JSON to learn the
            // outcome.
            return 0;
        }

        private static async Task<BridgeResult> ExecuteAsync(string command, IntPtr hwnd, string offerToken, string storeId)
        {
            // The caller's ids are copied in first so they are echoed even if every Store lookup
            // fails.
            var result = new BridgeResult();
            result.OfferToken = offerToken;
            result.StoreId = storeId;

            StoreContext context = null;
            try
            {
                context = StoreContext.GetDefault();
                // With no handle the context is used unbound. If the context is null, the null
                // check below handles it.
                if (context != null && hwnd != IntPtr.Zero)
                {
                    IInitializeWithWindow initWindow = (IInitializeWithWindow)context;
                    initWindow.Initialize(hwnd);
                }
            }
            catch (Exception ex)
            {
                // A missing Store context is treated as a valid "not in Store" answer rather than
                // a bridge failure, so Ok stays true.
                result.Ok = true;
                result.InStore = false;
                result.IsPro = false;
                result.Status = "StoreContextUnavailable";
                result.Error = ex.Message;
                result.HResult = string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", Marshal.GetHRForException(ex));
                return result;
            }

            if (context == null)
            {
                result.Ok = true;
                result.InStore = false;
                result.IsPro = false;
                result.Status = "StoreContextNull";
                return result;
            }

            StoreAppLicense license = null;
            try
            {
                // If the license query fails, the app is read as unpackaged or unlicensed. InStore
                // becomes true only once this call succeeds.
                license = await WrapAsync(context.GetAppLicenseAsync()).ConfigureAwait(false);
                result.InStore = true;
            }
            catch (Exception ex)
            {
                result.Ok = true;
                result.InStore = false;
                result.IsPro = false;
                result.Status = "NotPackagedOrNoStoreLicense";
                result.Error = ex.Message;
                result.HResult = string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", Marshal.GetHRForException(ex));
                return result;
            }

            // Null and inactive entries are skipped. The first entry that matches by offer token
            // or by store id ends the scan.
            bool addOnActive = false;
            if (license != null && license.AddOnLicenses != null)
            {
                foreach (KeyValuePair<string, StoreLicense> item in license.AddOnLicenses)
                {
                    StoreLicense addOn = item.Value;
                    if (addOn == null || !addOn.IsActive)
                    {
                        continue;
                    }

                    bool tokenMatch = !string.IsNullOrEmpty(offerToken) &&
                        string.Equals(addOn.InAppOfferToken, offerToken, StringComparison.OrdinalIgnoreCase);
                    // The SKU id may equal storeId or extend it with a slash. For example, storeId
                    // "9ABC" matches SKU "9ABC/0010" but not "9ABCD".
                    bool storeIdMatch = !string.IsNullOrEmpty(storeId) &&
                        !string.IsNullOrEmpty(addOn.SkuStoreId) &&
                        (string.Equals(addOn.SkuStoreId, storeId, StringComparison.OrdinalIgnoreCase) ||
                         addOn.SkuStoreId.StartsWith(storeId + "/", StringComparison.OrdinalIgnoreCase));

                    if (tokenMatch || storeIdMatch)
                    {
                        addOnActive = true;
                        break;
                    }
                }
            }

            StoreProduct product = null;
            try
            {
                // A failure here is not fatal: the license result found above still stands, and
                // only the first error message is kept.
                var addOns = await WrapAsync(context.GetAssociatedStoreProductsAsync(new[] { "Durable" })).ConfigureAwait(false);
                if (addOns != null && addOns.Products != null)
                {
                    StoreProduct fallback = null;
                    foreach (KeyValuePair<string, StoreProduct> item in addOns.Products)
                    {
                        StoreProduct candidate = item.Value;
                        if (candidate == null)
                        {
                            continue;
                        }

                        // The fallback is the first non-null product. It is used only when the
                        // Store returns exactly one product and neither the token nor the id
                        // matched.
                        if (fallback == null)
                        {
                            fallback = candidate;
                        }

                        bool tokenMatch = !string.IsNullOrEmpty(offerToken) &&
                            string.Equals(candidate.InAppOfferToken, offerToken, StringComparison.OrdinalIgnoreCase);
                        // Product matching needs the exact StoreId, unlike the license scan, which
                        // also accepts a SKU suffix.
                        bool storeIdMatch = !string.IsNullOrEmpty(storeId) &&
                            string.Equals(candidate.StoreId, storeId, StringComparison.OrdinalIgnoreCase);

                        if (tokenMatch || storeIdMatch)
                        {
                            product = candidate;
                            break;
                        }
                    }

                    if (product == null && addOns.Products.Count == 1)
                    {
                        product = fallback;
                    }

                    // A found product replaces the caller's id and token with the Store's own
                    // values, which the purchase then uses.
                    if (product != null)
                    {
                        if (!string.IsNullOrEmpty(product.StoreId))
                        {
                            result.StoreId = product.StoreId;
                        }
                        if (!string.IsNullOrEmpty(product.InAppOfferToken))
                        {
                            result.OfferToken = product.InAppOfferToken;
                        }
                        if (product.Price != null && !string.IsNullOrEmpty(product.Price.FormattedPrice))
                        {
                            result.Price = product.Price.FormattedPrice;
                        }
                        // Ownership in the user's collection counts as Pro even when no active
                        // add-on license matched above.
                        if (product.IsInUserCollection)
                        {
                            addOnActive = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (string.IsNullOrEmpty(result.Error))
                {
                    result.Error = ex.Message;
                }
            }

            if (command == "purchase")
            {
                // If the add-on is already owned, no purchase dialog is shown.
                if (addOnActive)
                {
                    result.Ok = true;
                    result.IsPro = true;
                    result.Status = "AlreadyPurchased";
                    return result;
                }

                // Prefers the id resolved from the Store product and falls back to the caller's
                // storeId argument.
                string purchaseId = !string.IsNullOrEmpty(result.StoreId) ? result.StoreId : storeId;
                if (string.IsNullOrEmpty(purchaseId))
                {
                    result.Ok = false;
                    result.IsPro = false;
                    result.Status = "ProductNotConfigured";
                    if (string.IsNullOrEmpty(result.Error))
                    {
                        result.Error = "No matching Microsoft Store durable add-on found for this package.";
                    }
                    return result;
                }

                try
                {
                    // Opens the Store purchase UI, owned by the window passed to Initialize when a
                    // handle was given.
                    var purchaseResult = await WrapAsync(context.RequestPurchaseAsync(purchaseId)).ConfigureAwait(false);
                    if (purchaseResult == null)
                    {
                        result.Ok = false;
                        result.IsPro = false;
                        result.Status = "NullPurchaseResult";
                        return result;
                    }

                    // Status is the enum name, such as "Succeeded" or "NotPurchased".
                    result.Status = purchaseResult.Status.ToString();
                    if (purchaseResult.ExtendedError != null)
                    {
                        result.Error = purchaseResult.ExtendedError.Message;
                        result.HResult = string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", Marshal.GetHRForException(purchaseResult.ExtendedError));
                    }

                    // Only Succeeded and AlreadyPurchased grant Pro. Any other status, such as the
                    // user cancelling, still reports Ok true because the Store gave an answer.
                    if (purchaseResult.Status == StorePurchaseStatus.Succeeded ||
                        purchaseResult.Status == StorePurchaseStatus.AlreadyPurchased)
                    {
                        result.Ok = true;
                        result.IsPro = true;
                    }
                    else
                    {
                        result.Ok = true;
                        result.IsPro = false;
                    }
                    return result;
                }
                catch (Exception ex)
                {
                    // An exception thrown by the purchase call itself is a bridge failure, so Ok
                    // is false.
                    result.Ok = false;
                    result.IsPro = false;
                    result.Status = "PurchaseException";
                    result.Error = ex.Message;
                    result.HResult = string.Format(CultureInfo.InvariantCulture, "0x{0:X8}", Marshal.GetHRForException(ex));
                    return result;
                }
            }

            result.Ok = true;
            result.IsPro = addOnActive;
            // Picks the first status that applies: a matched add-on gives "Licensed", otherwise an
            // active app license gives "FreeActive", otherwise "NoActiveLicense".
            result.Status = addOnActive ? "Licensed" : (license != null && license.IsActive ? "FreeActive" : "NoActiveLicense");
            return result;
        }

        /// <summary>
        /// Completes the task from the operation's Completed callback. Completed yields GetResults,
        /// and an exception from it is stored on the task. Canceled makes an awaiter throw a
        /// cancellation exception, and any other status stores ErrorCode or a generic COMException.
        /// The TrySet calls keep only the first outcome.
        /// </summary>
        private static Task<T> WrapAsync<T>(IAsyncOperation<T> operation)
        {
            var tcs = new TaskCompletionSource<T>();
            operation.Completed = delegate(IAsyncOperation<T> asyncInfo, AsyncStatus status)
            {
                if (status == AsyncStatus.Completed)
                {
                    try
                    {
                        tcs.TrySetResult(asyncInfo.GetResults());
                    }
                    catch (Exception ex)
                    {
                        tcs.TrySetException(ex);
                    }
                }
                else if (status == AsyncStatus.Canceled)
                {
                    tcs.TrySetCanceled();
                }
                else
                {
                    tcs.TrySetException(asyncInfo.ErrorCode ?? new COMException("WinRT operation failed."));
                }
            };

            return tcs.Task;
        }

        private static string EscapeJson(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }

            var sb = new StringBuilder(s.Length + 8);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20)
                        {
                            sb.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Keys are written in a fixed order. The three booleans are bare literals and all other
        /// values are quoted, escaped strings.
        /// </summary>
        private static string SerializeResult(BridgeResult r)
        {
            var sb = new StringBuilder(256);
            sb.Append("{");
            sb.Append("\"ok\":").Append(r.Ok ? "true" : "false");
            sb.Append(",\"inStore\":").Append(r.InStore ? "true" : "false");
            sb.Append(",\"isPro\":").Append(r.IsPro ? "true" : "false");
            sb.Append(",\"status\":\"").Append(EscapeJson(r.Status)).Append("\"");
            sb.Append(",\"price\":\"").Append(EscapeJson(r.Price)).Append("\"");
            sb.Append(",\"storeId\":\"").Append(EscapeJson(r.StoreId)).Append("\"");
            sb.Append(",\"offerToken\":\"").Append(EscapeJson(r.OfferToken)).Append("\"");
            sb.Append(",\"error\":\"").Append(EscapeJson(r.Error)).Append("\"");
            sb.Append(",\"hresult\":\"").Append(EscapeJson(r.HResult)).Append("\"");
            sb.Append("}");
            return sb.ToString();
        }
    }
}
