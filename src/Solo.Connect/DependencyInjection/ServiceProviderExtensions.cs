/*
 * Resolves a connector's transport and serializer by the types recorded in its options. Both must
 * be registered under exactly those types, or GetRequiredService throws.
 */
using Microsoft.Extensions.DependencyInjection;
using Solo.Connect.Serialization;
using Solo.Connect.Transport;
using System;

namespace Solo.Connect
{
    internal static class ServiceProviderExtensions
    {
        public static ITransport GetTransport(this IServiceProvider self, ConnectorOptions options)
        {
            return (ITransport)self.GetRequiredService(options.TransportType);
        }

        public static IPackageSerializer GetPackageSerializer(this IServiceProvider self, ConnectorOptions options)
        {
            return (IPackageSerializer)self.GetRequiredService(options.PackageSerializerType);
        }
    }
}
