/*
 * Throttle whose AllowAccess grants access only when more than the delay has passed since the last
 * grant, or since construction if nothing has been granted yet.
 */
using System;

namespace ZennoRa
{
    public class DelayAccessHelper
    {
        int delayInMilliseconds = 0;
        DateTime accessTokenLastReadTime;

        public DelayAccessHelper(int delay)
        {
            delayInMilliseconds = delay;
            accessTokenLastReadTime = DateTime.Now;
        }

        public bool AllowAccess()
        {
            TimeSpan timeDelay = new TimeSpan(0, 0, 0, 0, delayInMilliseconds);
            var timeNow = DateTime.Now;

            // With a 500 ms delay, a call 300 ms after construction is refused. A call at 600 ms
            // is granted and restarts the clock.
            if (timeNow > accessTokenLastReadTime + timeDelay)
            {
                accessTokenLastReadTime = timeNow;
                return true;
            }

            return false;
        }
    }
}
