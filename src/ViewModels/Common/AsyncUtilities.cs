/*
 * Lets a caller start a task without awaiting it and still catch its failure, and supplies an
 * error handler that writes the failure to the console.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Threading.Tasks;

namespace ApplicationOptimization.ViewModels.Common
{
    public static class AsyncUtilities
    {
        /// <summary>
        /// This is async void so callers can fire and forget. Any exception from the task goes to
        /// the handler, or is dropped when the handler is null.
        /// </summary>
        public static async void AsyncExceptionWrapper(this Task task, IErrorHandler? handler = null)
        {
            try
            {
                await task;
            }
            catch (Exception e)
            {
                handler?.HandleError(e);
            }
        }
    }

    public class AsyncErrorHandler : IErrorHandler
    {
        public bool HandleError(Exception error)
        {
            Console.WriteLine($"Handling error:\n{error}");
            return true;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
        }
    }
}
