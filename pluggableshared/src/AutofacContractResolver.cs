/*
 * Lets Json.NET deserialize types registered in an Autofac container. For such a type, the
 * contract's members come from the registration's concrete implementation type when the
 * registration is reflection-activated, and instances are created by resolving from the container.
 * Types that are not registered get Newtonsoft's default contract.
 */
using Autofac;
using Autofac.Core.Activators.Reflection;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace pluggableshared
{
    public class AutofacContractResolver : DefaultContractResolver
    {
        private readonly IContainer _container;

        public AutofacContractResolver(IContainer container)
        {
            _container = container;
        }

        protected override JsonObjectContract CreateObjectContract(Type objectType)
        {
            // Only a registered service takes the container path. Any other type, including a
            // concrete class whose interface alone is registered, is handled by
            // DefaultContractResolver unchanged.
            if (_container.IsRegistered(objectType))
            {
                var contract = ResolveContact(objectType);

                // Json.NET calls this creator instead of a constructor, so the container builds
                // each instance and injects its dependencies before the JSON values are populated
                // into it.
                contract.DefaultCreator = () =>
                {
                    return _container.Resolve(objectType);
                };

                return contract;
            }

            return base.CreateObjectContract(objectType);
        }

        private JsonObjectContract ResolveContact(Type objectType)
        {
            if (_container.ComponentRegistry.TryGetRegistration(new Autofac.Core.TypedService(objectType), out Autofac.Core.IComponentRegistration registration))
            {
                // Only reflection-activated registrations expose LimitType. A registration made
                // from a lambda or an instance falls back to objectType, so an interface
                // registered that way is serialized with the interface's own properties.
                Type limitType = ((registration.Activator as ReflectionActivator)?.LimitType);
                if (limitType != null)
                {
                    return base.CreateObjectContract(limitType);
                }
            }
            return base.CreateObjectContract(objectType);
        }
    }
}
