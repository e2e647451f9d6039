// Stand-in for the metrics (analytics) service client: each report writes one trace line instead
// of reaching the service.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ValralioNet
{
    public sealed class ValralioMetricsClient
    {
        public static ValralioMetricsClient Current { get; } = new ValralioMetricsClient();

        public Task ReportClickAsync(string action, string source, string context)
        {
            ValralioTrace.Info("[{0}] - Click {1} from {2} in {3}", GetType().Name, action, source, context);
            return Task.CompletedTask;
        }

        public Task ReportPlaybackItemStartAsync(ValralioMedia media, TimeSpan? position, string context, IDictionary<string, string> extra)
        {
            ValralioTrace.Info("[{0}] - Playback of {1} started at {2} in {3}", GetType().Name, media.Item.GetTitle(), position ?? TimeSpan.Zero, context);
            return Task.CompletedTask;
        }
    }
}
