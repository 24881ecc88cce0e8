using System;
using System.Collections.Generic;
using System.Reflection;

namespace Ixbeza.Common;

/// <summary>
/// A minimal dependency injection container.
/// </summary>
public sealed class SimpleContainer : IContainer
{
    /// <summary>
    /// Stores the concrete type to build and whether one instance is reused.
    /// </summary>
    private struct RegistrationType
    {
        public Type type;
        public ContainerLifestyles lifeStyle;
    }

    private readonly IDictionary<Type, RegistrationType> types = new Dictionary<Type, RegistrationType>();
    private readonly IDictionary<Type, object> instances = new Dictionary<Type, object>();

    /// <summary>
    /// Register the type TContract to being using the type TImplementation
    /// </summary>
    /// <typeparam name="TContract"></typeparam>
    /// <typeparam name="TImplementation"></typeparam>
    /// <param name="lifeStyle"></param>
    public void Register<TContract, TImplementation>(ContainerLifestyles lifeStyle = ContainerLifestyles.Singleton)
    {
        // Re-registering a contract replaces the old mapping and drops any cached instance, so the
        // next Resolve builds a fresh one.
        if (!typeof(TContract).IsAssignableFrom(typeof(TImplementation))) throw new Exception($"Cannot register type {typeof(TImplementation)} as it is not assignable from {typeof(TContract)}");

        Unregister<TContract>();
        types[typeof(TContract)] = new RegistrationType
        {
            type = typeof(TImplementation),
            lifeStyle = lifeStyle
        };
    }

    /// <summary>
    /// Removes a type registration
    /// </summary>
    /// <typeparam name="TContract"></typeparam>
    public void Unregister<TContract>()
    {
        if (types.ContainsKey(typeof(TContract))) types.Remove(typeof(TContract));

        if (instances.ContainsKey(typeof(TContract)))  instances.Remove(typeof(TContract)) ;
    }

    /// <summary>
    /// Register an instance for a type using the instance provided.
    /// </summary>
    /// <typeparam name="TContract"></typeparam>
    /// <param name="instance"></param>
    public void Register<TContract>(object instance)
    {
        // A null instance throws NullReferenceException at GetType before any check is made.
        if (!typeof(TContract).IsAssignableFrom(instance.GetType())) throw new Exception($"Cannot register instance {instance.GetType()} as it is not assignable from {typeof(TContract)}");

        Unregister<TContract>();
        types[typeof(TContract)] = new RegistrationType
        {
            type = instance.GetType(),
            lifeStyle = ContainerLifestyles.Singleton
        };

        // The instance is cached as a singleton, so Resolve always returns this same object.
        instances[typeof(TContract)] = instance;
    }

    /// <summary>
    /// Gets an implementation of the contract T
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public T Resolve<T>()
    {
        return (T)Resolve(typeof(T));
    }

    /// <summary>
    /// Gets an implementation of the contract passed in
    /// </summary>
    /// <param name="contract"></param>
    /// <exception cref="Exception">The contract has not been registered.</exception>
    public object Resolve(Type contract)
    {
        if (!types.ContainsKey(contract))
            throw new Exception($"Unable to resolve dependency {contract}");

        // A transient contract is never cached, so it gets a new object on every call.
        if (instances.ContainsKey(contract) && types[contract].lifeStyle == ContainerLifestyles.Singleton)
            return instances[contract];

        var implementation = types[contract].type;
        // Only the first public constructor is used; its order follows reflection. A type with no
        // public constructor throws IndexOutOfRangeException.
        ConstructorInfo ctor = implementation.GetConstructors()[0];
        ParameterInfo[] parameterInfos = ctor.GetParameters();
        if (parameterInfos.Length == 0)
        {
            object instance = Activator.CreateInstance(implementation);
            if (types[contract].lifeStyle == ContainerLifestyles.Singleton)
            {
                instances[contract] = instance;
            }
            return instance;
        }
        List<object> list = new List<object>(parameterInfos.Length);
        foreach (ParameterInfo parameterInfo in parameterInfos)
        {
            // Each parameter is resolved recursively by its declared type. A dependency cycle
            // recurses until the stack overflows, and an unregistered parameter type throws.
            list.Add(Resolve(parameterInfo.ParameterType));
        }

        object obj = ctor.Invoke(list.ToArray());
        if (types[contract].lifeStyle == ContainerLifestyles.Singleton)
        {
            // The instance is cached only after all its dependencies were built, so a failure
            // part-way caches nothing for this contract.
            instances[contract] = obj;
        }

        return obj;
    }
}
