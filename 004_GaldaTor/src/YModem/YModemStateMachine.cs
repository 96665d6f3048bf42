/*
 * Drives a file transfer as a Stateless state machine whose OnEntry handlers call the parent
 * YModem method named after each state. The parent or its callers advance it by calling Fire with
 * the next trigger, so the parent does the work while this class only decides which step is
 * allowed next. Two paths leave Idle: a straight run from YmState_1 to YmState_5 and back, and an
 * outer exchange from YmOuterTx_1 to YmOuterTx_6 paced by Receive_C and Receive_ACK triggers.
 * Initialize must be called before Fire or GetCurrentState.
 */
using System;
using System.IO.Ports;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using System.IO;
using Stateless;
using TalbezoLogger;
namespace YModem
{
    public class YModemStateMachine
    {
        public enum State
        {
            Idle,
            YmState_1,
            YmState_2,
            YmState_3,
            YmState_4,
            YmState_5,
            YmOuterTx_1,
            YmOuterTx_2,
            YmOuterTx_2a,
            YmOuterTx_2b,
            YmOuterTx_5,
            YmOuterTx_6,
            YmInnerTx_1,
            YmInnerTx_2,
            YmInnerTx_3,
            YmInnerModTx_3,
            YmInnerModTx_4,
            /// <summary>
            /// Reached by Cancel from every configured state. It ignores further Cancel triggers
            /// and is left only by the Idle trigger.
            /// </summary>
            Cancel,
        }

        /// <summary>
        /// Trigger values share names with states but form a separate enum; a trigger is accepted
        /// only where StartMachine permits or ignores it.
        /// </summary>
        public enum Trigger
        {
            Idle,
            Cancel,
            YmState_1,  //Start sending a YModem File
            YmState_2,
            YmState_3,
            YmState_4,
            YmState_5,
            YmOuterTx_1,
            YmOuterTx_Receive_C,
            YmOuterTx_Receive_ACK,
            YmOuterTx_2b,
            YmOuterTx_3,
            YmOuterTx_4,
            YmOuterTx_5,
            YmOuterTx_6,
            YmOuterTx_Fire_Final_SOH,
            YmInnerTx_1,
            YmInnerTx_2,
            YmInnerTx_3,
        };

        private YModem _Parent;
        /// <summary>
        /// Created in Initialize and null until then.
        /// </summary>
        StateMachine<State, Trigger> _StateMachine;

        // App Constructor
        public YModemStateMachine(YModem Parent)
        {
            _Parent = Parent;
        }

        // Initialize the YModem State Machine
        public void Initialize()
        {
            // Configure State Machine
            _StateMachine = new StateMachine<State, Trigger>(State.Idle);

            StartMachine();
        }


        /// <summary>
        /// Logs, then fires synchronously, so the target state's OnEntry call into _Parent runs
        /// before this returns. A trigger that is neither permitted nor ignored in the current
        /// state makes Stateless throw InvalidOperationException, which reaches the caller.
        /// </summary>
        public void Fire(Trigger trigger)
        {

            LogClass.LogFile(LogClass.LogFilter.LEVEL_5, "[Firing:] ", trigger.ToString(), LogClass.LogType.CUSTOMER_SITE);
            System.Console.WriteLine("[Firing:] {0}", trigger);
            _StateMachine.Fire(trigger);

        }

        /// <summary>
        /// Works like Fire, but on a machine passed in and with console output only, with no
        /// LogClass entry.
        /// </summary>
        static private void Fire(StateMachine<State, Trigger> StateMachine, Trigger trigger)
        {
            System.Console.WriteLine("[Firing:] {0}", trigger);
            StateMachine.Fire(trigger);

        }

        private void DebugPrint()
        {
            System.Console.WriteLine("[Status:] {0}", _StateMachine);
        }

        // Return YModem State Machine Current State
        public State GetCurrentState()
        {
            return _StateMachine.State;
        }


        /// <summary>
        /// Outer path: Receive_C moves YmOuterTx_1 to 2, ACK moves 2 to 2a, Receive_C moves 2a to
        /// 2b, Fire_Final_SOH moves 2b to 5, ACK moves 5 to 6, and Idle ends the run. YmOuterTx_1
        /// can also switch to YmState_1. States 2, 2b and 6 ignore extra Receive_C, which neither
        /// throws nor reruns OnEntry; in 2a and 5 only the expected trigger or Cancel is accepted.
        /// </summary>
        public void StartMachine()
        {
            //
            // Idle
            //
            _StateMachine.Configure(State.Idle)
                .OnEntry(t => _Parent.Idle())
                .Permit(Trigger.YmState_1, State.YmState_1)
                .Permit(Trigger.YmOuterTx_1, State.YmOuterTx_1)
                .Permit(Trigger.Cancel, State.Cancel)
                ;

            //
            // YmState_1
            //
            _StateMachine.Configure(State.YmState_1)
                .OnEntry(t => _Parent.YmState_1())
                .Permit(Trigger.YmState_2, State.YmState_2)
                .Permit(Trigger.Cancel, State.Cancel)
                ;

            //
            // YmState_2
            //
            _StateMachine.Configure(State.YmState_2)
                .OnEntry(t => _Parent.YmState_2())
                .Permit(Trigger.YmState_3, State.YmState_3)
                .Permit(Trigger.Cancel, State.Cancel)
                ;

            //
            // YmState_3
            //
            _StateMachine.Configure(State.YmState_3)
                .OnEntry(t => _Parent.YmState_3())
                .Permit(Trigger.YmState_4, State.YmState_4)
                .Permit(Trigger.Cancel, State.Cancel)
                ;

            //
            // YmState_4
            //
            _StateMachine.Configure(State.YmState_4)
                .OnEntry(t => _Parent.YmState_4())
                .Permit(Trigger.YmState_5, State.YmState_5)
                .Permit(Trigger.Cancel, State.Cancel)
                ;

            //
            // YmState_5
            //
            _StateMachine.Configure(State.YmState_5)
                .OnEntry(t => _Parent.YmState_5())
                .Permit(Trigger.Idle, State.Idle)
                .Permit(Trigger.Cancel, State.Cancel)
                ;

            //
            // YmOuterTx_1
            //
            _StateMachine.Configure(State.YmOuterTx_1)
                .OnEntry(t => _Parent.YmOuterTx_1())
                .Permit(Trigger.YmOuterTx_Receive_C, State.YmOuterTx_2)
                .Permit(Trigger.YmState_1, State.YmState_1)
                .Permit(Trigger.Cancel, State.Cancel)     
                ;

            //
            // YmOuterTx_2
            //
            _StateMachine.Configure(State.YmOuterTx_2)
                .OnEntry(t => _Parent.YmOuterTx_2())
                .Ignore(Trigger.YmOuterTx_Receive_C)
                .Permit(Trigger.YmOuterTx_Receive_ACK, State.YmOuterTx_2a)
                .Permit(Trigger.Cancel, State.Cancel)
                ;

            //
            // YmOuterTx_2a
            //
            _StateMachine.Configure(State.YmOuterTx_2a)
                .OnEntry(t => _Parent.YmOuterTx_2a())
                .Permit(Trigger.YmOuterTx_Receive_C, State.YmOuterTx_2b)
                .Permit(Trigger.Cancel, State.Cancel)
                ;

            //
            // YmOuterTx_2b
            //
            _StateMachine.Configure(State.YmOuterTx_2b)
                .OnEntry(t => _Parent.YmOuterTx_2b())
                .Ignore(Trigger.YmOuterTx_Receive_C)
                .Permit(Trigger.YmOuterTx_Fire_Final_SOH, State.YmOuterTx_5)
                .Permit(Trigger.Cancel, State.Cancel)
                ;

            //
            // YmOuterTx_5
            //
            _StateMachine.Configure(State.YmOuterTx_5)
                .OnEntry(t => _Parent.YmOuterTx_5())
                .Permit(Trigger.YmOuterTx_Receive_ACK, State.YmOuterTx_6)
                .Permit(Trigger.Cancel, State.Cancel)
                ;

            //
            // YmOuterTx_6
            //
            _StateMachine.Configure(State.YmOuterTx_6)
                .OnEntry(t => _Parent.YmOuterTx_6())
                .Permit(Trigger.Idle, State.Idle)
                .Ignore(Trigger.YmOuterTx_Receive_C)
                .Permit(Trigger.Cancel, State.Cancel)
                ;

            //
            // Cancel
            //
            _StateMachine.Configure(State.Cancel)
                .OnEntry(t => _Parent.Cancel())
                .Ignore(Trigger.Cancel)
                .Permit(Trigger.Idle, State.Idle)
                ;

        }
    }
}
