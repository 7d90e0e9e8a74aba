// Stand-in for Segment's analytics library: keeps tracked events in memory instead of sending them.
using System.Collections.Generic;

namespace Segment
{
    public static class Analytics
    {
        public static Client Client { get; private set; }

        public static void Initialize(string writeKey)
        {
            Client = new Client(writeKey);
        }
    }

    public class Client
    {
        public string WriteKey { get; }
        public List<(string UserId, string EventName, Model.Properties Properties, Model.Options Options)> Tracked { get; } = new();

        public Client(string writeKey)
        {
            WriteKey = writeKey;
        }

        public void Track(string userId, string eventName, Model.Properties properties, Model.Options options)
        {
            lock (Tracked)
                Tracked.Add((userId, eventName, properties, options));
        }
    }
}

namespace Segment.Model
{
    public class Properties : Dictionary<string, object>
    {
    }

    public class Options
    {
        public Dictionary<string, bool> Integrations { get; } = new();

        public Options SetIntegration(string integration, bool enabled)
        {
            Integrations[integration] = enabled;
            return this;
        }
    }
}
