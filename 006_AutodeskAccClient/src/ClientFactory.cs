/*
 * Creates ACC IClient instances on top of the OAuth2 client factory base. The constructor captures
 * the injected services and environment once. Each CreateBare call reads the current Options, asks
 * for optional bulkhead policies for the Data Management and OSS surfaces, and hands them with a
 * fresh fluent REST client to a new Client.
 */
using Autodesk.Acc.Client.Providers;
using Autodesk.Http;
using Autodesk.Http.Fluent;
using Autodesk.Http.Pipeline;
using Autodesk.Extensions.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;

namespace Autodesk.Acc.Client
{
    // --------------------------------------------------------------------
    // Concrete implementation
    // --------------------------------------------------------------------
    internal class ClientFactory : Http.DevPortal.OAuth2ClientFactoryBase<IClient>, IClientFactory
    {
        private readonly IServiceProvider _services;
        private readonly IFluentRestClientFactory _fluentRestClientFactory;
        private readonly IJsonSerializationSettingsProvider _serializationSettingsProvider;
        private readonly ILoggerFactory _loggerFactory;
        private readonly IAuthenticationProvider _authenticationProvider;
        private readonly Autodesk.SDKManager.AdskEnvironment _environment;

        /// <summary>
        /// Every dependency is checked before any field is assigned, so a null argument throws
        /// ArgumentNullException naming it. Environment is read from envConfig only here, so
        /// reassigning it later does not affect this factory.
        /// </summary>
        public ClientFactory(
            IServiceProvider services,
            IFluentRestClientFactory fluentRestClientFactory,
            IJsonSerializationSettingsProvider serializationSettingsProvider,
            ILoggerFactory loggerFactory,
            IAuthenticationProvider authenticationProvider,
            AccEnvironmentConfig envConfig) : base(services, false)
        {
            // Validate the minimum required dependencies
            ArgumentNullException.ThrowIfNull(services, nameof(services));
            ArgumentNullException.ThrowIfNull(fluentRestClientFactory, nameof(fluentRestClientFactory));
            ArgumentNullException.ThrowIfNull(serializationSettingsProvider, nameof(serializationSettingsProvider));
            ArgumentNullException.ThrowIfNull(loggerFactory, nameof(loggerFactory));
            ArgumentNullException.ThrowIfNull(authenticationProvider, nameof(authenticationProvider));
            ArgumentNullException.ThrowIfNull(envConfig, nameof(envConfig));

            _services = services;
            _fluentRestClientFactory = fluentRestClientFactory;
            _serializationSettingsProvider = serializationSettingsProvider;
            _loggerFactory = loggerFactory;
            _authenticationProvider = authenticationProvider;
            _environment = envConfig.Environment;
        }

        // --------------------------------------------------------------------
        // Mandatory method required by OAuth2ClientFactoryBase<T>.
        // --------------------------------------------------------------------
        public override IClient CreateBare(RestClientOptions options, IRestClientPipelineBuilder builder)
        {
            // CurrentValue is read on every call rather than cached. Options reloaded through
            // IOptionsMonitor therefore apply to clients created afterwards, while already created
            // clients keep the policies they were built with.
            Options accOptions = _services.GetRequiredService<IOptionsMonitor<Options>>().CurrentValue;

            // The property initializers make both sections non-null by default, so these checks
            // fail only if configuration or code set a section to null. The reported parameter
            // name is the literal path string given here.
            ArgumentNullException.ThrowIfNull(accOptions.DataManagement, "accOptions.DataManagement");
            ArgumentNullException.ThrowIfNull(accOptions.Oss, "accOptions.Oss");
            // Each surface gets its own policy from AccBulkheadFactory, keeping Data Management
            // and OSS limits separate. Whatever is returned, including for a disabled surface, is
            // passed to Client unchanged.
            var dmBulkhead = AccBulkheadFactory.CreatePolicyIfEnabled(accOptions.DataManagement);
            var ossBulkhead = AccBulkheadFactory.CreatePolicyIfEnabled(accOptions.Oss);

            return new Client(
                _loggerFactory.CreateLogger<Client>(),
                _fluentRestClientFactory.Create(builder, options),
                _authenticationProvider,
                _serializationSettingsProvider,
                _environment,
                dmBulkhead,
                ossBulkhead);
        }
    }
}
