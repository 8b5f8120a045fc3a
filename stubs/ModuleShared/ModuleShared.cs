// Stand-in of the AMP host's library ModuleShared: the types that CommonCorePlugin calls.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ModuleShared.Web
{
    public abstract class WebMethodsBase
    {
    }
}

namespace ModuleShared
{
    using ModuleShared.Web;

    public abstract class AMPPlugin
    {
        public abstract bool HasFrontendContent { get; }
        public abstract IEnumerable<SettingStore> SettingStores { get; }

        public abstract void Init(out WebMethodsBase APIMethods);
    }

    public class SettingStore
    {
    }

    public enum ApplicationState
    {
        None,
        Running,
        Updating,
        Uninstalled
    }

    public class ApplicationStateChangeEventArgs : EventArgs
    {
        public ApplicationState NextState { get; set; }
    }

    public class UserEventArgs : EventArgs
    {
    }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        event EventHandler<ApplicationStateChangeEventArgs> StateChanged;

        void Start();
        void Stop();
        void Restart();
        RunningTask Update();
        Task WaitForStateAsync(params ApplicationState[] states);
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string line);
    }

    public interface IHasSimpleUserList
    {
        IEnumerable<string> Users { get; }
        event EventHandler<UserEventArgs> UserLeaves;
    }

    public interface ILogger
    {
        void Warning(string message);
        void WriteException(Exception ex);
    }

    public enum TaskState
    {
        Running,
        Completed,
        Failed
    }

    public class RunningTask
    {
        private readonly TaskCompletionSource completion = new TaskCompletionSource();
        private TaskState state;

        public RunningTask(string name)
        {
        }

        public bool Status { get; set; }
        public string Reason { get; set; }

        public TaskState State
        {
            get => state;
            set
            {
                state = value;
                if (value != TaskState.Running)
                {
                    completion.TrySetResult();
                }
            }
        }

        public Task WaitForCompletionAsync() => completion.Task;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ScheduleableTaskAttribute : Attribute
    {
        public ScheduleableTaskAttribute(string description, string displayFormat = null)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public static class StringExtensions
    {
        public static string RegexReplace(this string input, string pattern, string replacement, RegexOptions options) => Regex.Replace(input, pattern, replacement, options);
    }
}
