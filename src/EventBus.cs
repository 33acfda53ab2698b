/*
 * Holds the internal cross-module notifications as public static delegate fields and exposes them
 * through EventBus as events whose add and remove forward to those fields. Publishers call an
 * EventBus Publish method, which calls the matching Raise method. Each Raise copies the delegate
 * to a local first, so a list cleared between the null check and the call cannot cause a null
 * invocation. Handlers run synchronously on the caller's thread in subscription order. An
 * exception from one handler stops the rest and reaches the publisher. ClearStaticSubscriptions
 * resets every field to null.
 */
using System;

namespace PeakCSR
{
    /// <summary>
    /// CSR 内部跨模块事件的真实宿主类型; 对外订阅与发布走 <see cref="EventBus"/>。
    /// </summary>
    public static class CsrEvents
    {
        /// <summary>
        /// These are plain fields, not events, so any code can assign or invoke them directly;
        /// EventBus only uses += and -= on them.
        /// </summary>
        public static Action MatchStateChanged;
        public static Action EndScreenClosed;
        public static Action RatingChanged;
        /// <summary>
        /// The int is the applied elo value exactly as passed to PublishAuthoritativeEloApplied.
        /// </summary>
        public static Action<int> AuthoritativeEloApplied;
        /// <summary>
        /// PB 数据更新后广播, 参数为对应玩家的 steamId.
        /// </summary>
        public static Action<string> PbsUpdated;

        /// <summary>
        /// PB 拉取结束时广播, 参数为 steamId 与是否成功 (<paramref name="ok"/>).
        /// </summary>
        public static Action<string, bool> PbsFetchCompleted;

        /// <summary>发布方 <see cref="EventBus.PublishMatchStateChanged"/> 唯一入口.</summary>
        internal static void RaiseMatchStateChanged()
        {
            Action handlers = MatchStateChanged;
            if (handlers != null)
            {
                handlers();
            }
        }

        /// <summary>发布方 <see cref="EventBus.PublishEndScreenClosed"/> 唯一入口.</summary>
        internal static void RaiseEndScreenClosed()
        {
            Action handlers = EndScreenClosed;
            if (handlers != null)
            {
                handlers();
            }
        }

        internal static void RaiseRatingChanged()
        {
            Action handlers = RatingChanged;
            if (handlers != null)
            {
                handlers();
            }
        }

        internal static void RaiseAuthoritativeEloApplied(int elo)
        {
            Action<int> handlers = AuthoritativeEloApplied;
            if (handlers != null)
            {
                handlers(elo);
            }
        }

        internal static void RaisePbsUpdated(string steamId)
        {
            Action<string> handlers = PbsUpdated;
            if (handlers != null)
            {
                handlers(steamId);
            }
        }

        internal static void RaisePbsFetchCompleted(string steamId, bool ok)
        {
            Action<string, bool> handlers = PbsFetchCompleted;
            if (handlers != null)
            {
                handlers(steamId, ok);
            }
        }
    }

    /// <summary>稳定发布入口; 不持有跨处理订阅对象.</summary>
    public static class EventBus
    {
        /// <summary>
        /// Because of the custom accessors, a subscriber's handler is stored in the CsrEvents
        /// field, so ClearStaticSubscriptions also drops handlers added here.
        /// </summary>
        public static event Action OnMatchStateChanged
        {
            add { CsrEvents.MatchStateChanged += value; }
            // Removing a handler that was never added leaves the field unchanged; removing the
            // last one leaves it null.
            remove { CsrEvents.MatchStateChanged -= value; }
        }

        public static event Action OnEndScreenClosed
        {
            add { CsrEvents.EndScreenClosed += value; }
            remove { CsrEvents.EndScreenClosed -= value; }
        }

        public static event Action OnRatingChanged
        {
            add { CsrEvents.RatingChanged += value; }
            remove { CsrEvents.RatingChanged -= value; }
        }

        public static event Action<int> OnAuthoritativeEloApplied
        {
            add { CsrEvents.AuthoritativeEloApplied += value; }
            remove { CsrEvents.AuthoritativeEloApplied -= value; }
        }

        public static event Action<string> OnPbsUpdated
        {
            add { CsrEvents.PbsUpdated += value; }
            remove { CsrEvents.PbsUpdated -= value; }
        }

        public static event Action<string, bool> OnPbsFetchCompleted
        {
            add { CsrEvents.PbsFetchCompleted += value; }
            remove { CsrEvents.PbsFetchCompleted -= value; }
        }

        /// <summary>比赛状态发生变化时调用.</summary>
        public static void PublishMatchStateChanged()
        {
            CsrEvents.RaiseMatchStateChanged();
        }

        /// <summary>
        /// The id is passed through unchecked, so a null steamId reaches handlers as null.
        /// </summary>
        public static void PublishPbsUpdated(string steamId)
        {
            CsrEvents.RaisePbsUpdated(steamId);
        }

        public static void PublishPbsFetchCompleted(string steamId, bool ok)
        {
            CsrEvents.RaisePbsFetchCompleted(steamId, ok);
        }

        /// <summary>赛后结算界面关闭时调用.</summary>
        public static void PublishEndScreenClosed()
        {
            CsrEvents.RaiseEndScreenClosed();
        }

        /// <summary>
        /// 本地 rating 写入后调用, 通知订阅方刷新.
        /// </summary>
        public static void PublishRatingChanged()
        {
            CsrEvents.RaiseRatingChanged();
        }

        /// <summary>本地持久化层已应用权威 elo.</summary>
        public static void PublishAuthoritativeEloApplied(int elo)
        {
            CsrEvents.RaiseAuthoritativeEloApplied(elo);
        }

        /// <summary>
        /// 静态事件在 AppDomain 内一直持有订阅者引用; 插件重载时调用此方法清空全部订阅委托,
        /// 避免残留上一轮的订阅.
        /// </summary>
        public static void ClearStaticSubscriptions()
        {
            // The fields are set to null rather than emptied handler by handler, so subscribers
            // get no notice and must subscribe again afterwards.
            CsrEvents.MatchStateChanged = null;
            CsrEvents.EndScreenClosed = null;
            CsrEvents.RatingChanged = null;
            CsrEvents.AuthoritativeEloApplied = null;
            CsrEvents.PbsUpdated = null;
            CsrEvents.PbsFetchCompleted = null;
        }
    }
}
