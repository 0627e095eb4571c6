using System.Threading.Tasks;

namespace ApplicationOptimization.ViewModels.Common
{
    /// <summary>
    /// The async face of a command.
    /// </summary>
    public interface IAsyncCommand
    {
        Task ExecuteAsync();

        bool CanExecute();

        void RaiseCanExecuteChanged();
    }
}
