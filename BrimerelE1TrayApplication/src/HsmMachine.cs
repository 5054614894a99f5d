using System;
using System.Collections.Generic;
using System.Linq;

namespace Brimerel.E1.TrayApplication
{
    /// <summary>
    /// A very simple hierarchical state machine.
    /// This code is neither exception safe nor thread safe, everything is kept simple by sending only one event at a time,
    /// </summary>
    public class HsmMachine
    {
        /// <summary>
        /// Null until Start runs; GetCurrentStateName and dispatching before Start will throw on
        /// it.
        /// </summary>
        private HsmState _currentState;

        private HsmState _initialState;

        /// <summary>
        /// Events queued while a transition or handler is running; drained in arrival order after
        /// the current dispatch finishes.
        /// </summary>
        private List<EventArgs> _eventQueue = new List<EventArgs>();

        public HsmMachine()
        {
            // Only a label for log lines written by HsmState entry and exit.
            Name = "???????";
        }

        public string Name { get; set; }

        public void SetInitialState(HsmState initialState)
        {
            _initialState = initialState;
        }

        public string GetCurrentStateName()
        {
            return _currentState.Name;
        }

        /// <summary>
        /// SetInitialState must be called first; with a null initial state Sm_NewState does nothing
        /// and the dummy stays current.
        /// </summary>
        public void Start()
        {
            //--- create an empty "dummy state" with no use (other than providing a current state that is != NULL)
            // Sm_NewState ignores the call while the current state is null, so a placeholder with
            // no parent is needed for the first transition.
            _currentState = new HsmState("Initial", this);

            Sm_ChangeState(_initialState); // actual initial state
            Sm_DispatchQueuedMessages(); // Some events may have been queued during Sm_ChangeState transitions
        }

        public void Sm_DispatchMsg(EventArgs args)
        {
            // Offered to the current state first, then to each ancestor until one returns null.
            Sm_Dispatch(_currentState, args);

            Sm_DispatchQueuedMessages();
        }

        /// <summary>
        /// Use this from inside handlers instead of Sm_DispatchMsg, so an event is never handled in
        /// the middle of a transition.
        /// </summary>
        public void Sm_QueueEvent(EventArgs args)
        {
            _eventQueue.Add(args);
        }

        public void Sm_ChangeState(HsmState newState, bool external = false)
        {
            Sm_NewState(newState, external, doInitial: true);
            // A HISTORY_IN_USE history is forgotten after a plain change, so a later history
            // transition falls back to the initial path.
            if (_currentState.HistoryType == HistoryTypes.HISTORY_IN_USE)
            {
                _currentState.History = null;
            }
        }

        /// <summary>
        /// With deepHistory the loop keeps descending through recorded histories; without it only
        /// one level is restored.
        /// </summary>
        public void Sm_HistoryState(HsmState newState, bool external, bool deepHistory)
        {
            Sm_NewState(newState, external, doInitial: false);

            // just using specified historyState
            if (_currentState.History != null)
            {
                do
                {
                    if (_currentState.HistoryType == HistoryTypes.INITIAL_TO_HISTORY)
                    {
                        // jumping to the history, if they are going through initial, otherwise using history
                        Sm_NewState(_currentState.History, external: true, doInitial: true);
                        // A state of this type follows its own history or initial chain inside
                        // Sm_NewState, so looping further here is not needed.
                        break;
                    }
                    else
                    {
                        Sm_NewState(_currentState.History, external: true, doInitial: false);
                    }
                } while (deepHistory && _currentState.History != null);

                // reset history type, it's been used so it won't be used any more unless Sm_ChangeState is called
                if (_currentState.HistoryType == HistoryTypes.HISTORY_IN_USE)
                {
                    _currentState.History = null;
                    return;
                }
            }
            else
            {
                // Nothing recorded yet, so descend from the state just entered through the initial
                // pointers, without leaving and entering it again.
                Sm_NewState(newState, external: false, doInitial: true);
            }
        }

        // newState - the new state of the state machine.
        // external - if true, will send EntryEvent to the state.
        // doInitial - if true, will actually ENTER initial state (follow initial pointer) or history state.
        //           - initial state will always follow Sm_hsm_change_state (because w/o "doInitial = true" tricks we get stuck in state)
        //           - initial state will follow the initial pointer if Sm_hsm_new_state gets called from Sm_hsm_history_state
        //           - if history is set, this will enter history state
        private void Sm_NewState(HsmState newState, bool external, bool doInitial)
        {
            // Null target is silently ignored, as is any call before Start.
            if ((newState != null) && (_currentState != null))
            {
                var state = CallExitFunctions(newState, external);

                CallEntryFunctions(state, newState);

                // now go down into nested states until the end
                while (doInitial && ((newState.Initial != null) || (newState.HistoryType == HistoryTypes.INITIAL_TO_HISTORY)))
                {
                    // on "first step only": initial state for "current" to transition to, only if it has not history
                    //  - we can't go to "history" if we have never been into child state
                    // on "first step only": also switching to "deepHistory", otherwise replace with initial
                    if ((newState.HistoryType == HistoryTypes.INITIAL_TO_HISTORY) && (newState.History != null))
                    {
                        newState = newState.History;
                    }
                    else
                    {
                        newState = newState.Initial;
                    }

                    // Children entered by descent are recorded only for HISTORY_IN_USE parents;
                    // CallEntryFunctions records for any history type.
                    if (newState.Parent.HistoryType == HistoryTypes.HISTORY_IN_USE)
                    {
                        newState.Parent.History = newState;
                    }

                    // send ENTRY event to child states (such as initial and default states).
                    newState.SendEventEntry();
                }

                // and finalize
                _currentState = newState;
            }
        }

        // finds the state that the current state has in common with the new state.
        // starting in the new state, it is compared with the current state, and if it is not the same,
        // it will start calling the exit function and then switch to child of the parent state.
        // returns the child state of the common state from which the entry functions need to be called,
        // or null if no entry functions need to be called.
        private HsmState CallExitFunctions(HsmState newState, bool external)
        {
            // The result is the outermost state below the common ancestor, so entry runs outermost
            // first down to the target.
            HsmState state;

            // if the new state is nested inside the current state, nothing has to be exited
            for (state = newState; state.Parent != null; state = state.Parent)
            {
                if (state.Parent == _currentState)
                {
                    return state; // no exiting, but need to enter the rest to get initial to work
                }
            }

            // exiting
            while (_currentState != null)
            {
                // see if new state is a child of the current state
                for (state = newState; state != null; state = state.Parent)
                {
                    // from this point upward, state and new_state common until state == current
                    if (state == _currentState)
                    {
                        break; // break when we found out
                    }
                }

                if (state == _currentState)
                {
                    break;
                }

                _currentState.SendEventExit();
                _currentState = _currentState.Parent;
            }

            // refusing local transition.
            // this section was moved away, because we can now not only to Sm_hsm_change_state but
            // also to states like intial state, deep_history, etc which are not related to current state at all (we just need states to have the same parent)
            if (_currentState == newState)
            {
                if (external)
                {
                    _currentState.SendEventExit();
                    _currentState.SendEventEntry();
                }

                // loop exit
                return null;
            }

            // Stops at the child of the new current state on the target's path; if the common
            // ancestor is null this ends at the root.
            for (state = newState; ((state.Parent != null) && (state.Parent != _currentState)); state = state.Parent)
            {
            }

            return state;
        }

        // causes the functions in the state table to be called going from the start state to the end state.
        // this also sets the history flags.
        private void CallEntryFunctions(HsmState startState, HsmState endState)
        {
            // Collected target-first, then replayed in reverse so parents are entered before their
            // children.
            var steps = new List<HsmState>();

            if (startState != null)
            {
                // startState must be an ancestor of endState or equal, otherwise the walk reaches
                // a null parent and throws.
                while (endState != startState)
                {
                    if (endState.Parent.HistoryType != HistoryTypes.NO_HISTORY)
                    {
                        endState.Parent.History = endState;
                    }

                    // remember the step, this is used at the end of this function as the inverse path is checked.
                    steps.Add(endState);
                    endState = endState.Parent;
                }

                if ((startState.Parent != null) && (startState.Parent.HistoryType != HistoryTypes.NO_HISTORY))
                {
                    startState.Parent.History = startState;
                }

                steps.Add(startState);

                // inverse path, outermost first, the steps are the depth to send ENTRY event.
                for (int i = steps.Count() - 1; i >= 0; i--)
                {
                    steps.ElementAt(i).SendEventEntry();
                }
            }
        }

        private void Sm_DispatchQueuedMessages()
        {
            // Count is read every pass, so events queued by these handlers are dispatched in the
            // same drain before Clear.
            for (int i = 0; i < _eventQueue.Count; i++)
            {
                Sm_Dispatch(_currentState, _eventQueue.ElementAt(i));
            }

            _eventQueue.Clear();
        }

        private void Sm_Dispatch(HsmState state, EventArgs args)
        {
            while (state != null)
            {
                var ret = state.DispatchEvent(args);

                // Returning null means handled; any non-null value, usually the same args, bubbles
                // to the parent.
                if (ret == null)
                {
                    break; // if event was accepted.
                }

                state = state.Parent;
            }
        }
    }
}
