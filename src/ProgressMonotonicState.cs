/*
 * Filters a raw 0..1 progress value into a displayed value that ignores small drops and stays at
 * 1.0 after a finish until enough unfinished frames say otherwise. All state is static and shared,
 * so Reset must run for each new run. Correct's unlock rules count calls, so they assume one call
 * per frame. The raw peak is tracked separately from the displayed value.
 */
using System;

namespace PeakCSR
{
    /// <summary>
    /// 进度跑分栏单调更新的纯逻辑薄壳. 抽出来便于单测:
    /// 显示值只在超出抖动阈值时才跟随下降, 并在终局锁被污染时自动解锁。
    /// </summary>
    public static class ProgressMonotonicState
    {
        /// <summary>解除完赛锁时写告警的接收端. 纯逻辑类不直接碰日志.</summary>
        public static Action<string> WarnSink;

        private static float _lastReported;
        private static bool _hasLast;
        /// <summary>
        /// One-shot flag set by AllowOneRollback and used up by the next unlocked, unfinished
        /// Correct call that already has a prior value; Reset clears it.
        /// </summary>
        private static bool _allowOneRollback;
        private static bool _lockedToFinish;
        /// <summary>
        /// Counts unfinished Correct calls while locked; a finished call, an unlock or Reset sets
        /// it back to zero.
        /// </summary>
        private static int _unfinishedFramesSinceLock;

        private static float _observedPeak;
        private static bool _hasObserved;

        /// <summary>锁到终局后, 未完赛帧累计到此数且进度 &lt; 0.99 即解除强制锁 (进度 &lt; 0.95 时 2 帧即解除).</summary>
        private const int UnlockAfterUnfinishedFrames = 30;

        /// <summary>新一局开始时调, 显示归零.</summary>
        public static void Reset()
        {
            _lastReported = 0f;
            _hasLast = false;
            _lockedToFinish = false;
            _unfinishedFramesSinceLock = 0;
            _observedPeak = 0f;
            _hasObserved = false;
            _allowOneRollback = false;
        }

        /// <summary>下一次 Correct 允许让显示值下落一次.</summary>
        public static void AllowOneRollback()
        {
            _allowOneRollback = true;
        }

        /// <summary>
        /// 观察到的原始进度峰值 (不受完赛锁影响).
        /// </summary>
        public static float PeakReported => _hasObserved ? _observedPeak : 0f;

        /// <summary>当前最终显示缓存.</summary>
        public static float ReportedProgress => _hasLast ? _lastReported : 0f;

        /// <summary>
        /// 返回应当显示的进度. finished=true 时强制 1.0 (最终答案一定 100%).
        /// NaN/Infinity 保护: Unity 给出异常浮点时不污染缓存.
        /// 完赛自锁让 finished=true 后的 false 仍被强制回 1.0, 直到解锁条件满足,
        /// 防止「跑完后数字从 1.0 往下跳」的闪动.
        /// </summary>
        public static float Correct(float value, bool finished)
        {
            if (float.IsNaN(value) || float.IsInfinity(value))
            {
                // Invalid input changes no state and repeats the last displayed value.
                return _hasLast ? _lastReported : 0f;
            }
            if (value < 0f) value = 0f;
            if (value > 1f) value = 1f;

            if (finished)
            {
                // 终局自锁: 完赛后强制进 _lockedToFinish, 之后 finished=false 由
                // 下方的「_lockedToFinish 分支」处理.
                Observe(value);
                _lastReported = 1f;
                _hasLast = true;
                _lockedToFinish = true;
                _unfinishedFramesSinceLock = 0;
                return 1f;
            }

            // 未完赛时接近完成但还没判定到完赛, 把显示封顶在 0.999 不让玩家误以为「进度走完了」
            // (直到 finished 真正派上来才到 1.0).
            if (value >= 0.999f) value = 0.999f;

            // Because of the cap, the peak never exceeds 0.999 unless a finished call observed 1.
            Observe(value);

            if (!_hasLast)
            {
                _lastReported = value;
                _hasLast = true;
                _lockedToFinish = false;
                return value;
            }

            // 锁到终局时, 仅在满足解锁条件后允许回落;
            // 否则一律返回 1.0.
            if (_lockedToFinish)
            {
                // The first unfinished frame after a lock always returns 1.0, since both unlock
                // rules need at least two frames; a value from 0.99 to 0.999 never unlocks.
                _unfinishedFramesSinceLock++;

                // 强证据 (进度明确 <0.95) 且锁后已过 ≥2 帧 → 缓存已脱离终局, 立即按真实进度重置.
                if (value < 0.95f && _unfinishedFramesSinceLock >= 2)
                {
                    Warn("[PeakCSR] 检测到进度缓存被终局伪值污染 (1.0 -> " + value.ToString("F3") + ")，已重置单调基准。");
                    _lastReported = value;
                    _lockedToFinish = false;
                    _unfinishedFramesSinceLock = 0;
                    return value;
                }

                // 弱证据: 未达顶且未完赛帧累计到门槛才解锁, 否则仍贴顶.
                if (value < 0.99f && _unfinishedFramesSinceLock >= UnlockAfterUnfinishedFrames)
                {
                    Warn("[PeakCSR] 完赛状态已消失且进度未达顶 (" + value.ToString("F3") + ")，解除 100% 强制锁。");
                    _lastReported = value;
                    _lockedToFinish = false;
                    _unfinishedFramesSinceLock = 0;
                    return value;
                }
                _lastReported = 1f;
                return 1f;
            }

            // This branch is not reached while locked, so a pending rollback waits until the lock
            // is released.
            if (_allowOneRollback)
            {
                _allowOneRollback = false;
                _lastReported = value;
                return value;
            }

            // Rises are followed at once, but a drop is followed only when it exceeds 0.002.
            // Example: with 0.500 shown, 0.499 keeps 0.500, while 0.497 shows 0.497.
            if (value > _lastReported)
            {
                _lastReported = value;
            }
            else if (value < _lastReported - 0.002f)
            {
                _lastReported = value;
            }
            return _lastReported;
        }

        private static void Observe(float value)
        {
            // Records the highest value seen since Reset, including the clamped value from
            // finished calls.
            if (!_hasObserved || value > _observedPeak)
            {
                _observedPeak = value;
                _hasObserved = true;
            }
        }

        private static void Warn(string message)
        {
            // With no sink set, warnings are silently dropped.
            Action<string> sink = WarnSink;
            if (sink != null) sink(message);
        }
    }
}
