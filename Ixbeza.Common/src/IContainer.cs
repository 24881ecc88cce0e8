/*
 * Contract for registering a contract-to-implementation pair or a ready instance, then resolving
 * it by generic type or by runtime Type.
 */
using System;

namespace Ixbeza.Common
{
    public interface IContainer
    {
        void Register<TContract, TImplementation>(ContainerLifestyles lifeStyle = ContainerLifestyles.Singleton);
        void Register<TContract>(object instance);
        T Resolve<T>();
        object Resolve(Type contract);
    }
}
