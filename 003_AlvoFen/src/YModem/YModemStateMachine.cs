/*
 * Runs a Stateless state machine that puts the steps of a YModem exchange in order, and each
 * state's entry action calls the same-named method on the parent YModem object. Callers build it
 * with the parent, call Initialize once to create the machine in Idle and register its
 * transitions, then drive it through Fire with triggers. Two paths leave Idle: a fixed YmState_1
 * to YmState_5 chain, and the outer transmit path from YmOuterTx_1 to YmOuterTx_6. Both paths end
 * back in Idle. Every configured state accepts Cancel, and the Cancel state waits for Idle.
 */
using Stateless;
using System;
using System.Xml.Serialization;
using System.Xml.Schema;
using TalbezoLogger;

namespace YModem
{
    public class YModemStateMachine
    {
        public enum State { Idle,
                            YmState_1,  YmState_2,   YmState_3,    YmState_4,  YmState_5,
                            YmOuterTx_1, YmOuterTx_2, YmOuterTx_2a, YmOuterTx_2b,
                            YmOuterTx_5, YmOuterTx_6,
                            YmInnerTx_1, YmInnerTx_2, YmInnerTx_3,
                            YmInnerModTx_3, YmInnerModTx_4,
                            Cancel,
                          };
        /// <summary>
        /// Trigger names only partly match state names, so read the Permit calls for the mapping:
        /// for example, Trigger.YmOuterTx_Receive_C moves YmOuterTx_1 to YmOuterTx_2, and
        /// Trigger.YmOuterTx_Fire_Final_SOH moves YmOuterTx_2b to YmOuterTx_5.
        /// </summary>
        public enum Trigger { Idle,
                              Cancel,
                              YmState_1, YmState_2, YmState_3, YmState_4, YmState_5,
                              YmOuterTx_1, YmOuterTx_Receive_C, YmOuterTx_Receive_ACK, YmOuterTx_2b, YmOuterTx_3, YmOuterTx_4, YmOuterTx_5, YmOuterTx_6, YmOuterTx_Fire_Final_SOH,
                              YmInnerTx_1, YmInnerTx_2, YmInnerTx_3,};

        // Private data
        private YModem _Parent;
        /// <summary>
        /// Stays null until Initialize runs, so calling Fire or GetCurrentState before that throws
        /// a NullReferenceException.
        /// </summary>
        StateMachine<State, Trigger> _StateMachine;



        // Constructor
        public YModemStateMachine(YModem Parent)
        {
            // The parent is only called from entry actions, so it must supply one method for each
            // configured state, including Idle and Cancel.
            _Parent = Parent;
        }

        public void Initialize()
        {
            // Calling Initialize again replaces the machine and resets it to Idle. Stateless runs
            // OnEntry only on a transition into a state, so starting in Idle does not call the
            // parent's Idle method.
            _StateMachine = new StateMachine<State, Trigger>(State.Idle);
            // All transitions must be registered before the first Fire, because Stateless throws
            // when a trigger is not permitted or ignored in the current state.
            StartMachine();
        }

        // Rendering Firing
        public void Fire(Trigger trigger)
        {
            // Logging comes before firing, so a trigger that the machine rejects still shows up in
            // the log and on the console before the exception.
            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "[Firing:] ", trigger.ToString(), LogClass.LogType.CUSTOMER_SITE);
            Console.WriteLine("[Firing:] {0}", trigger);
            // Stateless runs the target state's OnEntry inside this call, so the parent's handler
            // for the new state runs before Fire returns.
            _StateMachine.Fire(trigger);
        }

        /// <summary>
        /// This static overload works on any machine passed in and writes only to the console, not
        /// to the log file.
        /// </summary>
        static void Fire(StateMachine<State, Trigger> StateMachine, Trigger trigger)
        {
            Console.WriteLine("[Firing:] {0}", trigger);
            StateMachine.Fire(trigger);
        }

        void DebugPrint()
        {
            // Print stuff
            Console.WriteLine("[Status:] {0}", _StateMachine);
        }

        public State GetCurrentState()
        {
            return (_StateMachine.State);
        }

        // State Machine Temple
        public void StartMachine()
        {
            //
            // State:   Idle
            //
            _StateMachine.Configure(State.Idle)
                // OnEntry...
                .OnEntry(t => _Parent.Idle())
                // Turnstile State Transition Diagram
                .Permit(Trigger.YmState_1, State.YmState_1)

                // Initiate TX
                .Permit(Trigger.YmOuterTx_1, State.YmOuterTx_1)

                .Permit(Trigger.Cancel, State.Cancel)
                ;
            // YmState_1 to YmState_5 form a strict chain in which each state accepts only the next
            // trigger or Cancel. Going Idle, YmState_1, and so on to YmState_5, then back to Idle,
            // takes six fires. YmOuterTx_1 can also move into this chain through
            // Trigger.YmState_1.
            _StateMachine.Configure(State.YmState_1)
                // OnEntry...
                .OnEntry(t => _Parent.YmState_1())
                // Turnstile State Transition Diagram
                .Permit(Trigger.YmState_2, State.YmState_2)

                .Permit(Trigger.Cancel, State.Cancel)
                ;
            _StateMachine.Configure(State.YmState_2)
                // OnEntry...
                .OnEntry(t => _Parent.YmState_2())
                // Turnstile State Transition Diagram
                .Permit(Trigger.YmState_3, State.YmState_3)

                .Permit(Trigger.Cancel, State.Cancel)
                ;
            _StateMachine.Configure(State.YmState_3)
                // OnEntry...
                .OnEntry(t => _Parent.YmState_3())
                // Turnstile State Transition Diagram
                .Permit(Trigger.YmState_4, State.YmState_4)

                .Permit(Trigger.Cancel, State.Cancel)
                ;
            _StateMachine.Configure(State.YmState_4)
                // OnEntry...
                .OnEntry(t => _Parent.YmState_4())
                // Turnstile State Transition Diagram
                .Permit(Trigger.YmState_5, State.YmState_5)

                .Permit(Trigger.Cancel, State.Cancel)
                ;
            _StateMachine.Configure(State.YmState_5)
                // OnEntry...
                .OnEntry(t => _Parent.YmState_5())
                // Turnstile State Transition Diagram
                .Permit(Trigger.Idle, State.Idle)

                .Permit(Trigger.Cancel, State.Cancel)
                ;


            // Do Yode Tx
            _StateMachine.Configure(State.YmOuterTx_1)
                // OnEntry...
                .OnEntry(t => _Parent.YmOuterTx_1())
                // Turnstile State Transition Diagram
                .Permit(Trigger.YmOuterTx_Receive_C, State.YmOuterTx_2)

                .Permit(Trigger.YmState_1, State.YmState_1)
                .Permit(Trigger.Cancel, State.Cancel)
                ;
            // Extra Receive_C triggers are ignored here, so a repeated C neither throws nor runs
            // the entry action again. Only an ACK moves on to 2a. From 2a another C leads to 2b,
            // which ignores further C's and waits for Fire_Final_SOH. State 5 needs an ACK to
            // reach 6, and 6 ignores C and returns on Idle.
            _StateMachine.Configure(State.YmOuterTx_2)
                // OnEntry...
                .OnEntry(t => _Parent.YmOuterTx_2())
                // Turnstile State Transition Diagram
                .Ignore(Trigger.YmOuterTx_Receive_C)
                .Permit(Trigger.YmOuterTx_Receive_ACK, State.YmOuterTx_2a)

                .Permit(Trigger.Cancel, State.Cancel)
                ;
            // Bring the header back home
            _StateMachine.Configure(State.YmOuterTx_2a)
                // OnEntry...
                .OnEntry(t => _Parent.YmOuterTx_2a())
                // Turnstile State Transition Diagram
                .Permit(Trigger.YmOuterTx_Receive_C, State.YmOuterTx_2b)

                .Permit(Trigger.Cancel, State.Cancel)
                ;
            // Spit out the grapes.
            _StateMachine.Configure(State.YmOuterTx_2b)
                // OnEntry...
                .OnEntry(t => _Parent.YmOuterTx_2b())
                // Turnstile State Transition Diagram
                .Ignore(Trigger.YmOuterTx_Receive_C)
                .Permit(Trigger.YmOuterTx_Fire_Final_SOH, State.YmOuterTx_5)

                .Permit(Trigger.Cancel, State.Cancel)
                ;
            // This is going to be real: F/E transmitted.. Bump to next step.
            _StateMachine.Configure(State.YmOuterTx_5)
                // OnEntry...
                .OnEntry(t => _Parent.YmOuterTx_5())
                // Turnstile State Transition Diagram
                .Permit(Trigger.YmOuterTx_Receive_ACK, State.YmOuterTx_6)

                .Permit(Trigger.Cancel, State.Cancel)
                ;

            // Cleanup.
            _StateMachine.Configure(State.YmOuterTx_6)
                // OnEntry...
                .OnEntry(t => _Parent.YmOuterTx_6())
                // Turnstile State Transition Diagram
                .Permit(Trigger.Idle, State.Idle)
                .Ignore(Trigger.YmOuterTx_Receive_C)

                .Permit(Trigger.Cancel, State.Cancel)
                ;


            // A repeated Cancel is ignored, so the parent's Cancel method runs only once for each
            // entry. Only Idle leaves this state, and any other trigger throws.
            _StateMachine.Configure(State.Cancel)
                // OnEntry...
                .OnEntry(t => _Parent.Cancel())
                // Turnstile State Transition Diagram
                .Ignore(Trigger.Cancel)
                .Permit(Trigger.Idle, State.Idle)
                ;
        }
    }
}
