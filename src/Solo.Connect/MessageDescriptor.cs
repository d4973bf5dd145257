/*
 * Describes one scanned message type and, when a handler exists, its handler class, closed handler
 * interface and connector type.
 */
using System;

namespace Solo.Connect
{
    internal sealed class MessageDescriptor
    {
        public required Type MessageType { get; init; }

        public Type? HandlerType { get; init; }
        public Type? ContractType { get; init; }
        public Type? ConnectorType { get; init; }
    }
}
