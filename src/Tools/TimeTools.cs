/*
 * Formats TimeSpans as text for a draw countdown and for a membership's remaining time; zero or
 * negative spans become a fixed string.
 */
using System;

namespace Socket.Tools
{
    /// <summary>
    /// 时间显示
    /// </summary>
    public static class TimeTools
    {
        /// <summary>
        /// 距下期开奖的倒计时 HH:mm:ss，已过则为 00:00:00
        /// </summary>
        public static string LotteryTime(TimeSpan time)
        {
            if (time <= TimeSpan.Zero)
            {
                return "00:00:00";
            }
            // TotalHours keeps days in the hour field, so 1 day 2:03:04 prints 26:03:04.
            return $"{(int)time.TotalHours:00}:{time.Minutes:00}:{time.Seconds:00}";
        }

        /// <summary>
        /// 会员剩余时间 {d}天{h}小时{m}分，已过则为 已到期
        /// </summary>
        public static string RemainingTimeShow(TimeSpan time)
        {
            if (time <= TimeSpan.Zero)
            {
                return "已到期";
            }
            // Seconds are dropped, so 90 seconds prints 0天0小时1分.
            return $"{time.Days}天{time.Hours}小时{time.Minutes}分";
        }
    }
}
