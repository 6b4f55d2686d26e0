using System;
using System.Collections.Generic;
using System.Linq;

namespace Docker.Core.Di
{
    /// <summary>
    /// Builds one instance per type through its public constructor, resolving the constructor's
    /// parameters the same way. An interface resolves to what a module bound, else to the class
    /// of the same name without the leading "I" in the same namespace.
    /// </summary>
    public class Singletons : IDisposable
    {
        private readonly Dictionary<Type, Type> _bindings = new Dictionary<Type, Type>();

        private readonly Dictionary<Type, object> _instances = new Dictionary<Type, object>();

        public Singletons(params Module[] modules)
        {
            foreach (var module in modules)
            {
                foreach (var binding in module.Bindings)
                {
                    _bindings[binding.Key] = binding.Value;
                }
            }
        }

        public T Get<T>() => (T)Get(typeof(T));

        private object Get(Type type)
        {
            if (!_bindings.TryGetValue(type, out var implementation))
            {
                implementation = type.IsInterface
                    ? type.Assembly.GetType($"{type.Namespace}.{type.Name.Substring(1)}", throwOnError: true)
                    : type;
            }

            if (!_instances.TryGetValue(implementation, out var instance))
            {
                var constructor = implementation.GetConstructors().Single();
                var arguments = constructor.GetParameters().Select(p => Get(p.ParameterType)).ToArray();
                instance = constructor.Invoke(arguments);
                _instances[implementation] = instance;
            }

            return instance;
        }

        public void Dispose()
        {
            foreach (var disposable in _instances.Values.OfType<IDisposable>())
            {
                disposable.Dispose();
            }

            _instances.Clear();
        }
    }
}
