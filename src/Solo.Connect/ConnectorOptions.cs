/*
 * Per-connector settings: the generic subclass gives each connector type its own options instance,
 * holding the transport type, a handling period (five seconds by default) and the serializer type
 * (JSON by default).
 */
using Solo.Connect.Transport;
using System;

namespace Solo.Connect
{
    public sealed class ConnectorOptions<T> : ConnectorOptions
        where T : Connector
    {
    }

    public class ConnectorOptions
    {
        internal Type TransportType { get; set; } = null!;

        public TimeSpan HandlingPeriod { get; set; } = TimeSpan.FromSeconds(5);
        public Type PackageSerializerType { get; set; } = typeof(Serialization.JsonPackageSerializer);
    }
}
