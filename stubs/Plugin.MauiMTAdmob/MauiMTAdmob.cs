// Stand-in for the Plugin.MauiMTAdmob package (the ad service), which is not served here.
// A rewarded ad "loads" and "plays": LoadRewarded raises OnRewardedLoaded on the caller's (main)
// thread afterwards; ShowRewarded raises OnUserEarnedReward, then OnRewardedClosed.
using System;
using System.Threading;

namespace Plugin.MauiMTAdmob.Extra
{
    public class MTRewardedAdOptions
    {
        public string UserId { get; set; }
        public string CustomData { get; set; }
    }
}

namespace Plugin.MauiMTAdmob
{
    public static class CrossMauiMTAdmob
    {
        public static MauiMTAdmobImplementation Current { get; } = new MauiMTAdmobImplementation();
    }

    public class MauiMTAdmobImplementation
    {
        public bool UserPersonalizedAds { get; set; }

        public event EventHandler OnRewardedLoaded;
        public event EventHandler OnUserEarnedReward;
        public event EventHandler OnRewardedClosed;
        public event EventHandler OnRewardedFailedToShow;
        public event EventHandler OnRewardedFailedToLoad;
        public event EventHandler OnInterstitialLoaded;

        bool rewardedLoaded;

        void Raise(Action action)
        {
            var context = SynchronizationContext.Current;
            if (context == null)
                action();
            else
                context.Post(_ => action(), null);
        }

        public void LoadRewarded(string adUnitId, Extra.MTRewardedAdOptions options = null)
        {
            Raise(() =>
            {
                rewardedLoaded = true;
                OnRewardedLoaded?.Invoke(this, EventArgs.Empty);
            });
        }

        public void ShowRewarded()
        {
            if (!rewardedLoaded)
            {
                Raise(() => OnRewardedFailedToShow?.Invoke(this, EventArgs.Empty));
                return;
            }
            rewardedLoaded = false;
            Raise(() => OnUserEarnedReward?.Invoke(this, EventArgs.Empty));
            Raise(() => OnRewardedClosed?.Invoke(this, EventArgs.Empty));
        }

        public void ShowInterstitial()
        {
        }
    }
}
