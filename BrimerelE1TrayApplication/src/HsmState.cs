using System;

namespace Brimerel.E1.TrayApplication
{
    /// <summary>
    /// An HSM (hierarchical state machine) state object.
    /// Handle the entry, do, and exit of the state.
    /// </summary>
    public class HsmState
    {
        /// <summary>
        /// Parent is fixed here; Initial must be set later through SetInitialState for composite
        /// states.
        /// </summary>
        public HsmState(string name, HsmMachine machine, HsmState parentState = null, HistoryTypes historyType = HistoryTypes.NO_HISTORY)
        {
            Name = name;
            Machine = machine;
            Parent = parentState;
            HistoryType = historyType;

            EntryFunctionPointer = null;
            ExitFunctionPointer = null;
            StateFunctionPointer = null;
        }

        // entry, and exit handler delegates.
        public HsmStateEntryDelegate EntryFunctionPointer { get; set; }

        public HsmStateExitDelegate ExitFunctionPointer { get; set; }

        public HsmStateFunctionDelegate StateFunctionPointer { get; set; }

        public HistoryTypes HistoryType { get; set; }

        public HsmMachine Machine { get; set; }

        public string Name { get; set; }
        public HsmState Parent { get; set; }
        public HsmState Initial { get; set; }
        public HsmState History { get; set; }

        public void SetInitialState(HsmState initialState)
        {
            Initial = initialState;
        }

        public void SendEventEntry()
        {
            OnHsmStateEvent(new HsmStateEntryEventArgs());
        }

        public void SendEventExit()
        {
            OnHsmStateEvent(new HsmStateExitEventArgs());
        }

        /// <summary>
        /// Entry and exit args never reach StateFunction; they always count as handled.
        /// </summary>
        public EventArgs DispatchEvent(EventArgs args)
        {
            return OnHsmStateEvent(args);
        }

        // on entry event is sent, if a handler is defined this is called.
        protected virtual void Entry()
        {
            ConsoleWriter.WriteLine(Machine.Name + " entry " + Name);

            if (EntryFunctionPointer != null)
            {
                EntryFunctionPointer(this);
            }
        }

        // a standard 'there is no event that matches' call StateFunction
        protected virtual EventArgs StateFunction(EventArgs args)
        {
            // Without a handler the args are returned unchanged, which tells the machine to try
            // the parent state.
            if (StateFunctionPointer != null)
            {
                return StateFunctionPointer(this, args);
            }

            return args;
        }

        // when the handler is exited, this function is called if exist
        protected virtual void Exit()
        {
            ConsoleWriter.WriteLine(Machine.Name + " exit  " + Name);

            if (ExitFunctionPointer != null)
            {
                ExitFunctionPointer(this);
            }
        }

        /// <summary>
        /// Routes on the runtime type of args, so subclasses of the entry or exit args also count
        /// as entry or exit.
        /// </summary>
        private EventArgs OnHsmStateEvent(EventArgs args)
        {
            if (args is HsmStateEntryEventArgs)
            {
                Entry();
                return null;
            }
            else if (args is HsmStateExitEventArgs)
            {
                Exit();
                return null;
            }
            else
            {
                return StateFunction(args);
            }
        }
    }
}
