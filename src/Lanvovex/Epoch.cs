using System;

namespace TormeRa.Lanvovex
{
    /// <summary>
    /// Unix time, as the account server takes it: whole seconds since 1 January 1970 UTC.
    /// </summary>
    public static class Epoch
    {
        private static readonly DateTime s_epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToEpoch(DateTime value)
        {
            return (long)(value.ToUniversalTime() - s_epoch).TotalSeconds;
        }
    }
}
