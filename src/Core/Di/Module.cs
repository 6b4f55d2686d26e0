using System;
using System.Collections.Generic;

namespace Docker.Core.Di
{
    /// <summary>
    /// A set of bindings from interfaces to the classes that Singletons builds for them.
    /// </summary>
    public abstract class Module
    {
        private readonly Dictionary<Type, Type> _bindings = new Dictionary<Type, Type>();

        internal IReadOnlyDictionary<Type, Type> Bindings
        {
            get
            {
                Configure();
                return _bindings;
            }
        }

        protected abstract void Configure();

        protected void Bind<TInterface, TImpl>() where TImpl : TInterface
        {
            _bindings[typeof(TInterface)] = typeof(TImpl);
        }
    }
}
