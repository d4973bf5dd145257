/*
 * Entry points for registering connectors and for scanning assemblies for messages and handlers
 * without tying them to one connector. AddConnector registers the connector's options, the options
 * value as a singleton and the connector itself as a singleton. It then returns a builder for
 * choosing the transport and serializer. The scanning overloads register each descriptor they
 * find, for any connector, along with the handler and wrapper transients.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Solo.Connect.Serialization;
using System;
using System.Linq;
using System.Reflection;

namespace Solo.Connect
{
    public static class ServiceCollectionExtensions
    {
        public static ConnectorOptionsBuilder<T> AddConnector<T>(this IServiceCollection self, Action<ConnectorOptions<T>>? configure = null)
            where T : Connector
        {
            var optionsBuilder = self.AddOptions<ConnectorOptions<T>>();
            if (configure != null)
            {
                optionsBuilder.Configure(configure);
            }

            // Lets Connector and UseConnector take ConnectorOptions<T> directly. The value is
            // built once, after all Configure actions have run.
            self.AddSingleton(x => x.GetRequiredService<IOptions<ConnectorOptions<T>>>().Value);
            // Connector's constructor reads TransportType, so a transport must be chosen through
            // the returned builder before T is first resolved. Otherwise GetRequiredService
            // receives a null type and throws.
            self.AddSingleton<T>();

            return new ConnectorOptionsBuilder<T>(self);
        }

        /// <summary>
        /// Keeps handlers for every connector. Every concrete non-generic type whose namespace
        /// starts with namespacePrefix is treated as a message, whether or not it implements
        /// IMessage. Example: with the prefix "App.Messages", an unhandled type in
        /// App.Messages.Orders gets a descriptor with no handler.
        /// </summary>
        public static void AddMessagesAndHandlersFrom(this IServiceCollection self, string namespacePrefix, params Assembly[] assemblies)
        {
            var handlerContractType = typeof(IMessageHandler<,>);

            var descriptors = assemblies
                .SelectMany(x => x.DefinedTypes)
                .Where(x => x.IsAbstract is false)
                .Where(x => x.IsGenericType is false)
                .SelectMany(x => x.GetInterfaces()
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerContractType)
                    .Select(i => new MessageDescriptor { HandlerType = x, MessageType = i.GetGenericArguments()[0], ConnectorType = i.GetGenericArguments()[1], ContractType = i }))
                .ToList();

            var messageContractType = typeof(IMessage);

            assemblies
                .SelectMany(x => x.DefinedTypes)
                .Where(x => x.IsAbstract is false)
                .Where(x => x.IsGenericType is false)
                .Where(x => x.Namespace?.StartsWith(namespacePrefix) ?? false)
                .Except(descriptors.Select(x => x.MessageType))
                .ToList()
                .ForEach(x => descriptors.Add(new MessageDescriptor { MessageType = x }));

            descriptors.ForEach(x =>
            {
                self.AddSingleton(x);

                if (x.ContractType != null && x.HandlerType != null)
                {
                    self.AddTransient(x.ContractType, x.HandlerType);

                    var messageHandlerWrapperType = typeof(MessageHandlerWrapper<,>).MakeGenericType(x.MessageType, x.ConnectorType!);
                    self.AddTransient(messageHandlerWrapperType);
                }
            });
        }

        /// <summary>
        /// Registers only handler descriptors, so a message without a handler gets no descriptor
        /// from this overload.
        /// </summary>
        public static void AddMessagesAndHandlersFrom(this IServiceCollection self, params Assembly[] assemblies)
        {
            var handlerContractType = typeof(IMessageHandler<,>);

            var descriptors = assemblies
                .SelectMany(x => x.DefinedTypes)
                .Where(x => x.IsAbstract is false)
                .Where(x => x.IsGenericType is false)
                .SelectMany(x => x.GetInterfaces()
                    .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == handlerContractType)
                    .Select(i => new MessageDescriptor { HandlerType = x, MessageType = i.GetGenericArguments()[0], ConnectorType = i.GetGenericArguments()[1], ContractType = i }))
                .ToList();

            descriptors.ForEach(x =>
            {
                self.AddSingleton(x);

                if (x.ContractType != null && x.HandlerType != null)
                {
                    self.AddTransient(x.ContractType, x.HandlerType);

                    var messageHandlerWrapperType = typeof(MessageHandlerWrapper<,>).MakeGenericType(x.MessageType, x.ConnectorType!);
                    self.AddTransient(messageHandlerWrapperType);
                }
            });
        }
    }
}
