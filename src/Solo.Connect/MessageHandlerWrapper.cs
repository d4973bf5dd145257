/*
 * Gives callers that hold only an object a non-generic way to dispatch it. The closed wrapper
 * casts the message to TMessage and resolves IMessageHandler<TMessage, TConnector> from the given
 * provider, so the handler comes from whatever scope that provider represents.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Solo.Connect
{
    internal abstract class MessageHandlerWrapper
    {
        public abstract Task Handle(object message, IServiceProvider serviceProvider, CancellationToken cancellationToken);
    }

    internal class MessageHandlerWrapper<TMessage, TConnector> : MessageHandlerWrapper
        where TConnector : Connector
        where TMessage : new()
    {
        public override async Task Handle(object message, IServiceProvider serviceProvider, CancellationToken cancellationToken)
        {
            // Throws InvalidCastException if the message is not a TMessage.
            await Handle((TMessage)message, serviceProvider, cancellationToken);
        }

        public async Task Handle(TMessage message, IServiceProvider serviceProvider, CancellationToken cancellationToken)
        {
            var handler = serviceProvider.GetRequiredService<IMessageHandler<TMessage, TConnector>>();

            await handler.Handle(message, cancellationToken);
        }
    }
}
