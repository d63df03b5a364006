using System;

namespace FendeLia.General.ModuleStarter
{
    /// <summary>
    /// Keeps a module process running until stopped; disposing kills it.
    /// </summary>
    public interface IModuleStarter : IDisposable
    {
        void StartModule();

        void StopModule();

        bool IsUp();
    }
}
