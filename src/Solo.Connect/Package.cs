/*
 * Envelope that the connector serializes and sends, carrying an id, an optional business-process
 * id, the local creation time and the message.
 */
using System;

namespace Solo.Connect
{
    public class Package
    {
        public Guid Id { get; init; }
        public Guid? BusinessProcessId { get; init; }
        public DateTime Time { get; init; }
        /// <summary>
        /// Сообщение.
        /// </summary>
        public object Message { get; init; } = null!;
    }
}
