// Stand-in for Ninject's StandardKernel (the Ninject package is not served here): bindings to a
// type or to a method, transient or singleton, and real constructor injection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ninject
{
    public class StandardKernel : IDisposable
    {
        private readonly Dictionary<Type, Binding> _bindings = new Dictionary<Type, Binding>();
        private readonly List<IDisposable> _created = new List<IDisposable>();
        private readonly object _gate = new object();
        private bool _disposed;

        public IBindingToSyntax<T> Bind<T>()
        {
            var binding = new Binding(typeof(T));
            lock (_gate)
                _bindings[typeof(T)] = binding;
            return new BindingSyntax<T>(binding);
        }

        public T Get<T>()
        {
            return (T)Get(typeof(T));
        }

        public object Get(Type service)
        {
            lock (_gate)
            {
                if (_disposed)
                    throw new ObjectDisposedException(nameof(StandardKernel));
                return Resolve(service, new Stack<Type>());
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                if (_disposed)
                    return;
                _disposed = true;
                foreach (var d in _created)
                    d.Dispose();
                _created.Clear();
            }
        }

        private object Resolve(Type service, Stack<Type> path)
        {
            _bindings.TryGetValue(service, out var binding);
            if (binding == null && !IsSelfBindable(service))
                throw new InvalidOperationException($"No binding for {service} is available and it is not self-bindable.");
            if (binding != null && binding.HasInstance)
                return binding.Instance;

            var target = binding?.Target ?? service;
            if (path.Contains(target))
                throw new InvalidOperationException($"Cyclic dependency while activating {target}.");
            path.Push(target);
            var instance = binding?.Factory != null ? binding.Factory() : Create(target, path);
            path.Pop();

            if (binding != null && binding.Singleton)
            {
                binding.Instance = instance;
                binding.HasInstance = true;
                if (instance is IDisposable d)
                    _created.Add(d);
            }
            return instance;
        }

        /// <summary>
        /// Uses the public constructor with the most parameters that can all be resolved; a
        /// parameter that cannot be resolved may still take its default value.
        /// </summary>
        private object Create(Type type, Stack<Type> path)
        {
            // An Inject attribute on a constructor gets no preference here, unlike in Ninject;
            // only the parameter count and whether every parameter can be resolved decide.
            foreach (var ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var parameters = ctor.GetParameters();
                if (!parameters.All(p => CanResolve(p.ParameterType) || p.HasDefaultValue))
                    continue;
                var args = parameters
                    .Select(p => CanResolve(p.ParameterType) ? Resolve(p.ParameterType, path) : p.DefaultValue)
                    .ToArray();
                try
                {
                    return ctor.Invoke(args);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
            throw new InvalidOperationException($"{type} has no public constructor whose parameters can be resolved.");
        }

        private bool CanResolve(Type type)
        {
            return _bindings.ContainsKey(type) || IsSelfBindable(type);
        }

        private static bool IsSelfBindable(Type type)
        {
            return type.IsClass && !type.IsAbstract && type != typeof(string) && !type.ContainsGenericParameters;
        }

        internal class Binding
        {
            public Binding(Type service)
            {
                Target = service;
            }

            public Type Target { get; set; }
            public bool Singleton { get; set; }
            public bool HasInstance { get; set; }
            public object Instance { get; set; }
            public Func<object> Factory { get; set; }
        }
    }

    public interface IBindingToSyntax<T>
    {
        IBindingInSyntax<T> To<TImplementation>() where TImplementation : T;
        IBindingInSyntax<T> ToMethod(Func<IContext, T> method);
    }

    /// <summary>
    /// What a method binding is called with; the project's methods do not read it, so none is made.
    /// </summary>
    public interface IContext
    {
    }

    public interface IBindingInSyntax<T>
    {
        void InSingletonScope();
    }

    internal class BindingSyntax<T> : IBindingToSyntax<T>, IBindingInSyntax<T>
    {
        private readonly StandardKernel.Binding _binding;

        public BindingSyntax(StandardKernel.Binding binding)
        {
            _binding = binding;
        }

        public IBindingInSyntax<T> To<TImplementation>() where TImplementation : T
        {
            _binding.Target = typeof(TImplementation);
            return this;
        }

        public IBindingInSyntax<T> ToMethod(Func<IContext, T> method)
        {
            _binding.Factory = () => method(null);
            return this;
        }

        public void InSingletonScope()
        {
            _binding.Singleton = true;
        }
    }
}
