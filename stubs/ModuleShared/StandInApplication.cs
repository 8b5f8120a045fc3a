// Stand-in of an application that the AMP host manages: writes its state changes and console lines to a TextWriter.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ModuleShared
{
    public class StandInApplication : IApplicationWrapper, IHasWriteableConsole, IHasSimpleUserList
    {
        private readonly TextWriter output;
        private readonly List<string> users = new List<string>();

        public StandInApplication(TextWriter output)
        {
            this.output = output;
        }

        public event EventHandler<ApplicationStateChangeEventArgs> StateChanged;
        public event EventHandler<UserEventArgs> UserLeaves;

        public ApplicationState State { get; private set; }
        public IEnumerable<string> Users => users;

        public void Start() => SetState(ApplicationState.Running);

        public void Stop() => SetState(ApplicationState.None);

        public void Restart()
        {
            Stop();
            Start();
        }

        public RunningTask Update()
        {
            SetState(ApplicationState.Updating);
            SetState(ApplicationState.None);
            return new RunningTask("Update") { State = TaskState.Completed };
        }

        public Task WaitForStateAsync(params ApplicationState[] states)
        {
            var reached = new TaskCompletionSource();
            EventHandler<ApplicationStateChangeEventArgs> check = null;
            check = (sender, e) =>
            {
                if (states.Contains(State))
                {
                    StateChanged -= check;
                    reached.TrySetResult();
                }
            };
            StateChanged += check;
            check(this, null);
            return reached.Task;
        }

        public void WriteLine(string line) => output.WriteLine("Console: " + line);

        public void Join(string name) => users.Add(name);

        public void Leave(string name)
        {
            if (users.Remove(name))
            {
                UserLeaves?.Invoke(this, new UserEventArgs());
            }
        }

        private void SetState(ApplicationState state)
        {
            State = state;
            output.WriteLine("State: " + state);
            StateChanged?.Invoke(this, new ApplicationStateChangeEventArgs { NextState = state });
        }
    }
}
