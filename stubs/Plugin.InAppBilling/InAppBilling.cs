// Stand-in for the Plugin.InAppBilling package (the store's billing service), which is not served here.
// It answers unpaid: nothing is owned and a purchase returns null, unless a test's own call sets
// NextPurchaseState. Prices come from its own small product list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
    public enum ItemType { InAppPurchase, InAppPurchaseConsumable }

    public enum PurchaseState { Purchased, PaymentPending }

    public class InAppBillingPurchaseException : Exception
    {
        public InAppBillingPurchaseException(string message) : base(message) { }
    }

    public class InAppBillingProduct
    {
        public string ProductId { get; set; }
        public string LocalizedPrice { get; set; }
    }

    public class InAppBillingPurchase
    {
        public string ProductId { get; set; }
        public PurchaseState State { get; set; }
        public string PurchaseToken { get; set; }
        public string TransactionIdentifier { get; set; }
        public DateTime TransactionDateUtc { get; set; }
        internal ItemType ItemType { get; set; }
    }

    public static class CrossInAppBilling
    {
        /// <summary>
        /// This stub always says true; the real package gives false on platforms that have no
        /// billing implementation.
        /// </summary>
        public static bool IsSupported => true;
        public static InAppBillingImplementation Current { get; } = new InAppBillingImplementation();
    }

    public class InAppBillingImplementation
    {
        static readonly Dictionary<string, string> prices = new Dictionary<string, string>
        {
            ["streak_freeze_1"] = "£0.99", ["streak_freeze_3"] = "£1.99", ["streak_freeze_5"] = "£2.99",
            ["streak_freeze_10"] = "£4.99", ["full_version"] = "£3.99",
        };
        readonly List<InAppBillingPurchase> owned = new List<InAppBillingPurchase>();

        /// <summary>What the next purchase ends in; null (unpaid) unless a test sets it. Used once.</summary>
        public PurchaseState? NextPurchaseState { get; set; }

        public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

        public Task DisconnectAsync() => Task.CompletedTask;

        /// <summary>A payment left pending goes through by the next time the app asks for its purchases.</summary>
        public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
        {
            foreach (var pending in owned.Where(p => p.ItemType == itemType))
                pending.State = PurchaseState.Purchased;
            return Task.FromResult<IEnumerable<InAppBillingPurchase>>(owned.Where(p => p.ItemType == itemType).ToList());
        }

        public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
            Task.FromResult<IEnumerable<InAppBillingProduct>>(productIds.Where(prices.ContainsKey)
                .Select(id => new InAppBillingProduct { ProductId = id, LocalizedPrice = prices[id] }).ToList());

        public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null, string subOfferToken = null)
        {
            if (!prices.ContainsKey(productId))
                throw new InAppBillingPurchaseException("Unable to process purchase.");
            var state = NextPurchaseState;
            NextPurchaseState = null;
            if (state == null)
                return Task.FromResult<InAppBillingPurchase>(null);
            var token = (state == PurchaseState.PaymentPending ? "pending-" : "token-") + Guid.NewGuid().ToString("N");
            var purchase = new InAppBillingPurchase { ProductId = productId, State = state.Value, PurchaseToken = token, TransactionIdentifier = token, TransactionDateUtc = DateTime.UtcNow, ItemType = itemType };
            owned.Add(purchase);
            return Task.FromResult(purchase);
        }

        public Task<bool> ConsumePurchaseAsync(string productId, string transactionIdentifier) =>
            Task.FromResult(owned.RemoveAll(p => p.ProductId == productId && p.TransactionIdentifier == transactionIdentifier && p.ItemType == ItemType.InAppPurchaseConsumable) > 0);

        public Task<bool> FinalizePurchaseAsync(params string[] transactionIdentifier) => Task.FromResult(true);
    }
}
