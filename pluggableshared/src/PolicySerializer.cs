/*
 * Turns policy JSON into an IPolicy object graph and then rewrites each payload's output directory
 * for this machine. A new Autofac container is built on every call. It maps the policy interfaces
 * to their concrete classes, exposes the injected services, and is handed to the contract resolver
 * that Newtonsoft.Json uses.
 */
using Ixbeza.Common;
using Ixbeza.Common.Serialization;
using Autofac;
using Autofac.Core;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace pluggableshared
{
    public class PolicySerializer : IPolicySerializer
    {
        private readonly ILogService _logger;
        private readonly IHashUtils _hashutils;
        private readonly IDateTimeUtils _datetimeUtils;
        private readonly IPersistedStorageContainer _storageContainer;
        private readonly IEnvironment _environment;

        public PolicySerializer(ILogService logger, IHashUtils hashutils, IDateTimeUtils datetimeUtils, IPersistedStorageContainer storageContainer, IEnvironment environment)
        {
            _logger = logger;
            _hashutils = hashutils;
            _datetimeUtils = datetimeUtils;
            _storageContainer = storageContainer;
            _environment = environment;
        }

        public IPolicy DeserializePolicyObject(string policyJson)
        {
            ContainerBuilder builder = new ContainerBuilder();
            builder.Register(c => _hashutils).As<IHashUtils>();
            builder.Register(c => _datetimeUtils).As<IDateTimeUtils>();
            builder.Register(c => _storageContainer).As<IPersistedStorageContainer>();
            builder.Register(c => _environment).As<IEnvironment>();
            builder.RegisterType<PayloadDefinition>().As<IPayloadDefinition>();
            builder.RegisterType<Policy>().As<IPolicy>();
            builder.RegisterType<PolicyV1>().As<IPolicyV1>();
            builder.Register(c => _logger).As<ILogService>();
            Autofac.IContainer serializationContainer = builder.Build();

            AutofacContractResolver contractResolver = new AutofacContractResolver(serializationContainer);
            // MaxDepth null lifts Newtonsoft's nesting limit, so deeply nested rule trees are read
            // in full; a JSON null input yields a null policy, which is returned as is.
            IPolicy policy = JsonConvert.DeserializeObject<IPolicy>(policyJson,
                new JsonSerializerSettings
                {
                    ContractResolver = contractResolver,
                    MaxDepth = null

                });
            // Post-processing runs only when the policy has version1 content and a payload list.
            if (policy?.PolicyVersion1 != null && policy.PolicyVersion1.Payloads != null)
            {
                // Payloads with a null or empty OutputDir are left untouched.
                foreach (var payload in policy.PolicyVersion1.Payloads.Where(r => !string.IsNullOrEmpty(r.OutputDir)).Select(r => r as PayloadDefinition))
                {
                    // The placeholder is matched case-insensitively; with ComponentsFolderPath
                    // "/opt/c", "<<componentsFolder>>\x" becomes "/opt/c\x", and then, on any
                    // platform other than Windows, "/opt/c/x".
                    payload.OutputDir = payload.OutputDir.Replace("<<componentsFolder>>", _environment.ComponentsFolderPath, StringComparison.OrdinalIgnoreCase);
                    if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && payload.OutputDir.IndexOf("\\") > -1)
                    {
                        payload.OutputDir = payload.OutputDir.Replace("\\", "/");
                    }
                }
            }
            return policy;
        }
    }
}
