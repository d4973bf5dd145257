/*
 * Fluent registration of one connector's transport, serializer and message handlers. Each Use
 * method registers its transport or serializer and records the type in
 * ConnectorOptions<TConnector>, which Connector and UseConnector later resolve by type. Configure
 * actions run in order, so a later Use call overrides the recorded type, while TryAdd keeps the
 * first registration of a service. Polling transports also add a hosted Pooler fed by the
 * transport's Receive method. Core services are added when the builder is constructed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Solo.Connect.Serialization;
using Solo.Connect.Transport;
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;

namespace Solo.Connect
{
    public class ConnectorOptionsBuilder<TConnector>
        where TConnector : Connector
    {
        readonly IServiceCollection _services;

        public ConnectorOptionsBuilder<TConnector> UseInMemoryTransport(Action<InMemoryTransportOptions<TConnector>> configure)
        {
            _services.AddHostedService(x =>
            {
                // Resolving TConnector first builds the connector, and with it its serializer,
                // transport and logger, before the pooler is created.
                x.GetRequiredService<TConnector>();

                // The pooler receives the transport's Receive as a delegate, plus every registered
                // MessageDescriptor, including those registered for other connectors.
                return new Pooler<TConnector>(
                    x.GetRequiredService<InMemoryTransport<TConnector>>().Receive,
                    x.GetRequiredService<ConnectorOptions<TConnector>>(),
                    x.GetRequiredService<ILogger<Pooler<TConnector>>>(),
                    x.GetServices<MessageDescriptor>());
            });

            return UseTransport<InMemoryTransport<TConnector>, InMemoryTransportOptions<TConnector>>(configure);
        }

        public ConnectorOptionsBuilder<TConnector> UseTestTransport()
        {
            return UseTransport<TestTransport<TConnector>>();
        }

        public ConnectorOptionsBuilder<TConnector> UseWebTransport(Action<WebTransportOptions<TConnector>> configure)
        {
            _services.AddHttpClient<WebTransport<TConnector>>(x =>
            {
                // This five-minute timeout applies to the typed HttpClient that is injected into
                // WebTransport.
                x.Timeout = TimeSpan.FromMinutes(5);
            });

            return UseTransport<WebTransport<TConnector>, WebTransportOptions<TConnector>>(configure);
        }

        public ConnectorOptionsBuilder<TConnector> UseFolderTransport(Action<FolderTransportOptions<TConnector>> configure)
        {
            _services.AddHostedService(x =>
            {
                x.GetRequiredService<TConnector>();

                return new Pooler<TConnector>(
                    x.GetRequiredService<FolderTransport<TConnector>>().Receive,
                    x.GetRequiredService<ConnectorOptions<TConnector>>(),
                    x.GetRequiredService<ILogger<Pooler<TConnector>>>(),
                    x.GetServices<MessageDescriptor>());
            });

            return UseTransport<FolderTransport<TConnector>, FolderTransportOptions<TConnector>>(configure);
        }

        public ConnectorOptionsBuilder<TConnector> UseTransport<TTransport>()
            where TTransport : class, ITransport<TConnector>
        {
            // TryAdd keeps an existing registration, so registering the same transport type twice
            // still gives one singleton.
            _services.TryAddSingleton<TTransport>();

            _services.Configure<ConnectorOptions<TConnector>>(x => x.TransportType = typeof(TTransport));

            return this;
        }

        public ConnectorOptionsBuilder<TConnector> UseTransport<TTransport, TTransportOptions>(Action<TTransportOptions> configure)
            where TTransport : class, ITransport<TConnector>
            where TTransportOptions : class, ITransportOptions<TConnector>
        {
            _services
                .AddOptions<TTransportOptions>()
                .Configure(configure);

            // Exposes the configured options object itself, so consumers such as UseConnector can
            // resolve TTransportOptions directly rather than IOptions<TTransportOptions>.
            _services.TryAddSingleton(sp => sp.GetRequiredService<IOptions<TTransportOptions>>().Value);
            _services.TryAddSingleton<TTransport>();

            _services.Configure<ConnectorOptions<TConnector>>(x => x.TransportType = typeof(TTransport));

            return this;
        }

        public ConnectorOptionsBuilder<TConnector> UseJsonPackageSerializer()
        {
            return UsePackageSerializer<JsonPackageSerializer>();
        }

        public ConnectorOptionsBuilder<TConnector> UsePackageSerializer<TPackageSerializer>()
            where TPackageSerializer : IPackageSerializer
        {
            // Registered under its concrete type because GetPackageSerializer resolves by
            // PackageSerializerType.
            _services.TryAddSingleton(typeof(TPackageSerializer));
            _services.Configure<ConnectorOptions<TConnector>>(x => x.PackageSerializerType = typeof(TPackageSerializer));

            return this;
        }

        /// <summary>
        /// Scans non-abstract, non-generic types for closed IMessageHandler&lt;TMessage,
        /// TConnector&gt; interfaces and keeps only those whose connector argument is TConnector; a
        /// class implementing two such interfaces yields two descriptors. Every concrete IMessage
        /// type without a kept handler then gets a descriptor with no handler. Each descriptor
        /// becomes a singleton. Handled ones also register the handler as a transient under its
        /// contract, plus a transient wrapper.
        /// </summary>
        public ConnectorOptionsBuilder<TConnector> AddMessagesAndHandlersFrom(params Assembly[] assemblies)
        {
            var handlerContractType = typeof(IMessageHandler<,>);

            var descriptors = assemblies
                .SelectMany(x => x.DefinedTypes)
                .Where(x => x.IsAbstract is false)
                .Where(x => x.IsGenericType is false)
                .SelectMany(x => x.GetInterfaces()
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerContractType)
                    .Select(i => new MessageDescriptor { HandlerType = x, MessageType = i.GetGenericArguments()[0], ConnectorType = i.GetGenericArguments()[1], ContractType = i }))
                .Where(x => x.ConnectorType == typeof(TConnector))
                .ToList();

            var messageContractType = typeof(IMessage);

            assemblies
                .SelectMany(x => x.DefinedTypes)
                .Where(x => x.IsAbstract is false)
                .Where(x => x.IsGenericType is false)
                .Where(x => x.GetInterfaces().Contains(messageContractType))
                .Except(descriptors.Select(x => x.MessageType))
                .ToList()
                .ForEach(x => descriptors.Add(new MessageDescriptor { MessageType = x }));

            descriptors.ForEach(x =>
            {
                _services.AddSingleton(x);

                if (x != null && x.ContractType != null && x.HandlerType != null)
                {
                    _services.AddTransient(x.ContractType, x.HandlerType);

                    // Example: a handler for IMessageHandler<OrderCreated, MyConnector> registers
                    // MessageHandlerWrapper<OrderCreated, MyConnector>. The wrapper's new()
                    // constraint means MakeGenericType throws if OrderCreated lacks a public
                    // parameterless constructor.
                    var messageHandlerWrapperType = typeof(MessageHandlerWrapper<,>).MakeGenericType(x.MessageType, x.ConnectorType!);
                    _services.AddTransient(messageHandlerWrapperType);
                }
            });

            return this;
        }

        private void AddCoreServices()
        {
            // TryAdd means that building a second builder for the same connector adds nothing new
            // here.
            _services.TryAddSingleton<PackageHandler<TConnector>>();

            _services.TryAddSingleton<JsonPackageSerializer>();
            // The concrete type and the interface are separate registrations, so each resolves its
            // own singleton JsonPackageSerializer instance.
            _services.TryAddSingleton<IJsonPackageSerializer, JsonPackageSerializer>();
        }

        public ConnectorOptionsBuilder(IServiceCollection services)
        {
            _services = services;

            AddCoreServices();
        }
    }
}
