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

        /// <summary>
        /// The ad plays to its end (the reward is earned), and the user closes it once the app has
        /// handled the reward: OnRewardedClosed follows when the reward handlers' async work is done.
        /// </summary>
        public void ShowRewarded()
        {
            if (!rewardedLoaded)
            {
                Raise(() => OnRewardedFailedToShow?.Invoke(this, EventArgs.Empty));
                return;
            }
            rewardedLoaded = false;
            var context = SynchronizationContext.Current;
            if (context == null)
            {
                OnUserEarnedReward?.Invoke(this, EventArgs.Empty);
                OnRewardedClosed?.Invoke(this, EventArgs.Empty);
                return;
            }
            context.Post(_ =>
            {
                var reward = new RewardContext(context, () => OnRewardedClosed?.Invoke(this, EventArgs.Empty));
                reward.Run(() => OnUserEarnedReward?.Invoke(this, EventArgs.Empty));
            }, null);
        }

        public void ShowInterstitial()
        {
        }
    }

    /// <summary>
    /// Runs the reward handlers on the main thread and counts their async work (async void methods
    /// report to the SynchronizationContext they start on); when all of it is done, the ad closes.
    /// </summary>
    class RewardContext : SynchronizationContext
    {
        readonly SynchronizationContext main;
        readonly Action closed;
        int pending;

        public RewardContext(SynchronizationContext main, Action closed)
        {
            this.main = main;
            this.closed = closed;
        }

        public void Run(Action action)
        {
            OperationStarted();
            Within(action);
            OperationCompleted();
        }

        void Within(Action action)
        {
            var previous = Current;
            SetSynchronizationContext(this);
            try { action(); }
            finally { SetSynchronizationContext(previous); }
        }

        public override void Post(SendOrPostCallback d, object state) => main.Post(_ => Within(() => d(state)), null);

        public override void Send(SendOrPostCallback d, object state) => main.Send(_ => Within(() => d(state)), null);

        public override void OperationStarted() => pending++;

        public override void OperationCompleted()
        {
            if (--pending == 0)
                main.Post(_ => closed(), null);
        }
    }
}
