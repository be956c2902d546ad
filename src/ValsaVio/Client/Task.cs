/*
 * Abstract unit of work that holds a configuration reference; subclasses do their work in
 * DoProcess.
 */
using ValsaVio.Diagnostics;
using ValsaVio.Measurement;
using ValsaVio.Common;

namespace ValsaVio.Client
{
    public abstract class Task
    {
        public StorageProviderReference Config;

        public Task(StorageProviderReference config)
        {
            Config = config;
        }

        public abstract void DoProcess();
    }
}
