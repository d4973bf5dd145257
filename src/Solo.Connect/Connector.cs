/*
 * Wraps an outgoing message in a Package that has a fresh id, an optional business-process id and
 * a local timestamp. It serializes the package with the configured serializer and hands both the
 * package and the resulting stream to the configured transport. All of this runs inside a log
 * scope that carries the ids. The serializer, transport and logger are resolved once in the
 * constructor, by the types recorded in the options.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Solo.Connect.Serialization;
using Solo.Connect.Transport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Solo.Connect
{
    public class Connector
    {
        private readonly ITransport _transport;
        private readonly IPackageSerializer _packageSerializer;
        private readonly ILogger _logger;

        public Task Send<T>(T message)
        {
            // Delegates with a null business-process id, so the log scope carries only PackageId.
            return Send(message, null);
        }

        public async Task Send<T>(T message, Guid? businessProcessId)
        {
            var package = new Package()
            {
                Id = Guid.NewGuid(),
                BusinessProcessId = businessProcessId,
                Time = DateTime.Now,
                Message = message!
            };

            var logProperties = new Dictionary<string, object>
            {
                { "PackageId", package.Id }
            };

            if (businessProcessId is not null)
            {
                // Added only when present, as the hyphenated 36-character "D" string rather than a
                // Guid value.
                logProperties[nameof(Package.BusinessProcessId)] = businessProcessId.Value.ToString("D");
            }

            using (_logger.BeginScope(logProperties))
            {
                Stream packageStream = _packageSerializer.Serialize(package);
                await _transport.Send(package, packageStream);

                _logger.LogInformation("Connector {Connector} has sent package {PackageId}", GetType().Name, package.Id);
            }
        }

        public Connector(ConnectorOptions options, IServiceProvider serviceProvider)
        {
            _packageSerializer = serviceProvider.GetPackageSerializer(options);
            _transport = serviceProvider.GetTransport(options);
            // The logger category is the runtime type, so a derived connector logs under its own
            // name.
            _logger = (ILogger)serviceProvider.GetRequiredService(typeof(ILogger<>).MakeGenericType(GetType()));
        }
    }
}
