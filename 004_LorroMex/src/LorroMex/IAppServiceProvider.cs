using System;

namespace LorroMex
{
    /// <summary>
    /// Resolves a service, or creates an instance of a type with its dependencies filled in.
    /// </summary>
    public interface IAppServiceProvider
    {
        object Get(Type type);
    }
}
