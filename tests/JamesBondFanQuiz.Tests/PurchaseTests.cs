using JamesBondFanQuiz.Host;
using Plugin.InAppBilling;
using Xunit;

namespace JamesBondFanQuiz.Tests
{
    /// <summary>
    /// Store purchases that go through: only a test's own call sets the billing stand-in's result, so this
    /// test drives the app in this process through the host's own classes (once per test process).
    /// </summary>
    public class PurchaseTests
    {
        readonly StringWriter output = new StringWriter();
        AppHost host;

        string Do(params string[] commands)
        {
            var start = output.ToString().Length;
            foreach (var command in commands)
                host.Execute(command);
            return output.ToString()[start..];
        }

        [Fact]
        public void StreakFreezePurchasesAreCreditedAndPendingOnesVerifiedOnline()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("jbfq-config").FullName);
            using var server = new Server();
            host = new AppHost(output);
            host.Start(server.Address);
            Do("accept", "tap TbiLogin", "type TxtLoginEmail agent@example.com", "type TxtLoginPassword Licence007", "tap BtnSubmitLogin");

            CrossInAppBilling.Current.NextPurchaseState = PurchaseState.Purchased;
            Assert.Contains("alert: Purchase Complete", Do("tap TbiShop", "tap BtnPurchase1DayFreeze"));
            Assert.Contains("label LblStreakFreezeFooter: 3", Do("accept", "show"));
            Assert.Empty(CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchaseConsumable).Result);
            var p1 = Do("tap TbiProfile", "tap TbiPurchases", "show");
            Assert.Contains("label: 1 streak freeze day", p1);

            // A payment still pending is stored Pending and locks its pack until the server confirms it.
            CrossInAppBilling.Current.NextPurchaseState = PurchaseState.PaymentPending;
            Assert.Contains("alert: Payment Pending", Do("back", "back", "tap TbiShop", "tap BtnPurchase3DayFreeze"));
            Assert.Contains("button BtnPurchase3DayFreeze: Buy for £1.99 (disabled)", Do("offline", "accept", "tap TbiShop", "show"));
            Assert.Contains("label: Pending", Do("back", "tap TbiProfile", "tap TbiPurchases", "show"));

            // Back online on the logged-in home page, the pending purchase is verified and credited.
            var verified = Do("back", "back", "online");
            Assert.Contains("alert: Purchase Complete", verified);
            while (Do("accept").Contains("alert: "))
            {
            }
            Assert.Contains("label LblStreakFreezes: Streak Freezes: 6", Do("tap ImgTab3", "show"));
            var purchases = Do("tap TbiProfile", "tap TbiPurchases", "show");
            Assert.Contains("label: 3 streak freeze days", purchases);
            Assert.DoesNotContain("label: Pending", purchases);
        }
    }
}
