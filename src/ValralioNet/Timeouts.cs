/*
 * Ten-second default timeout passed when clients are created from a device.
 */
using System;

namespace ValralioNet
{
    public static class Timeouts
    {
        public static readonly TimeSpan ClientDefault = TimeSpan.FromSeconds(10);
    }
}
