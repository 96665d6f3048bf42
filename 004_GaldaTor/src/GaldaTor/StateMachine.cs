/*
 * Wraps a Stateless state machine whose states each forward their entry action to a WespToWin
 * parent, so the parent's matching method runs whenever a trigger moves the machine into that
 * state. Callers must call Initialize, which creates the machine in Idle, and then StartMachine,
 * which sets up each state's entry action and its permitted and ignored triggers, before using
 * Fire or GetCurrentState. Fire logs the trigger and hands it to the library, which runs the
 * target state's entry handler before Fire returns. From Idle, the paths are the download chain
 * (ImlSend, KsuSendCommand, KsuReceiveData, TransferComplete), the client command chain
 * (WespClientReceived, WespCommandReceived, WespCommandProcess), the upload chain (KsuUpload
 * through KsuDecompress) and the terminal pair. Each of these chains ends with the Idle trigger
 * taking the machine back to Idle.
 */
using System;
using System.Collections.Concurrent;
using Stateless;
using TalbezoLogger;
using System.Windows;
using System.Windows.Threading;
using System.Threading;

namespace GaldaTor
{
    //WespToWin Wrapper that handles the States and Transitions
    public class StateMachine
    {
        /// <summary>
        /// Receives every entry callback; it is set once in the constructor and never replaced.
        /// </summary>
        private WespToWin _Parent;
        /// <summary>
        /// Stays null until Initialize runs, so Fire, GetCurrentState and StartMachine called
        /// before Initialize would dereference null.
        /// </summary>
        private StateMachine<State, Trigger> _StateMachine;             //TALBEZO State Machine
        public StateMachine(WespToWin Parent)
        {
            _Parent = Parent;
        }

        public void Initialize()
        {
            // The library only records Idle as the current state here and does not run Idle's
            // entry action; IdleProc runs only on a later transition into Idle.
            _StateMachine = new StateMachine<State, Trigger>(State.Idle);   //Initilize to Idle Mode (Although We always boot up the first time)
        }

        /// <summary>
        /// Writes the trigger to the console and to the log file at LEVEL_1, then fires it. If the
        /// current state neither permits nor ignores the trigger, the library throws
        /// InvalidOperationException by default. For example, Trigger.Idle fired while in
        /// KsuReadyToReceive throws, because that state permits only KsuDecompress.
        /// </summary>
        public void Fire(Trigger trigger)
        {
            Console.WriteLine("[Firing:] {0}", trigger);
            LogClass.LogFile(LogClass.LogFilter.LEVEL_1, "EvntQueue::SerialRxFireStateMachine: ", trigger.ToString(), LogClass.LogType.CUSTOMER_SITE);
            // The new state's entry handler, and through it the matching _Parent method, runs
            // inside this call on the caller's thread.
            _StateMachine.Fire(trigger);
        }
        /// <summary>
        /// Works like the public Fire but on a machine passed in, and it writes only to the
        /// console, not to the log file.
        /// </summary>
        private static void Fire(StateMachine<State, Trigger> StateMachine, Trigger trigger)
        {
            Console.WriteLine("[Firing:] {0}", trigger);
            StateMachine.Fire(trigger);
        }
        private void DebugPrint()
        {
            Console.WriteLine("[Status:] {0}", _StateMachine);      //Print the Current State
        }
        /// <summary>
        /// Right after Initialize and before any Fire, this returns Idle.
        /// </summary>
        public State GetCurrentState()
        {
            return _StateMachine.State;
        }
        //Configure the State Machine.  We pass handlers to invoke when we enter the states.
        public void StartMachine()
        {
            //Startup State
            _StateMachine.Configure(State.Startup)
                .OnEntry(t => StartupProc())
                .Ignore(Trigger.TargetLoggedIn)                                       //Ignore this unless we've logged in
                .Permit(Trigger.BootupComplete, State.BootupComplete)                 //Permitted state after binary has been sent (by the IML flay type program)
                .Permit(Trigger.BootupBegin, State.BootupBegin)
                .Permit(Trigger.Idle, State.Idle)
                .Permit(Trigger.ImlSend, State.ImlSend)
                ;
            //Running State
            _StateMachine.Configure(State.BootupBegin)
                .OnEntry(t => BootupBeginProc())
                .Ignore(Trigger.TargetLoggedIn)
                .Ignore(Trigger.BootupBegin)
                .Permit(Trigger.BootupComplete, State.BootupComplete)
                ;
            //Running State
            _StateMachine.Configure(State.BootupComplete)
                .OnEntry(t => BootupCompleteProc())
                .Permit(Trigger.BootupBegin, State.BootupBegin)
                .Permit(Trigger.TargetLoggedIn, State.TargetLoggedIn)
                ;
            //Running State
            _StateMachine.Configure(State.TargetLoggedIn)
                .OnEntry(t => TargetLoggedIn())                                 //Configure the actions when we transition to the next state
                .Permit(Trigger.Idle, State.Idle)                               //Configure where this next state can transition to.
                ;
            //Running State
            _StateMachine.Configure(State.Idle)
                .OnEntry(t => Idle())
                .Permit(Trigger.BootupComplete, State.BootupComplete)
                .Ignore(Trigger.Idle)
                .Ignore(Trigger.KsuReceiveData)
                .Permit(Trigger.ImlSend, State.ImlSend)
                .Permit(Trigger.WespClientReceived, State.WespClientReceived)
                .Permit(Trigger.TargetLoggedIn, State.TargetLoggedIn)
                .Permit(Trigger.KsuSendCommand, State.KsuSendCommand)
                .Permit(Trigger.TerminalLaunch, State.TerminalLaunch)
                .Ignore(Trigger.TransferComplete)
                .Ignore(Trigger.KsuRemoteOp)
                ;
            //Running State
            _StateMachine.Configure(State.ImlSend)
                .OnEntry(t => ImlSend())
                .Ignore(Trigger.TargetLoggedIn)
                .Permit(Trigger.KsuSendCommand, State.KsuSendCommand)
                .Ignore(Trigger.KsuRemoteOp)
                .Ignore(Trigger.KsuProgReleaseNum)
                ;
            //Running State
            _StateMachine.Configure(State.KsuSendCommand)
                .OnEntry(t => KsuSendCommand())
                .Ignore(Trigger.TransferComplete)
                .Ignore(Trigger.TargetLoggedIn)
                .Permit(Trigger.KsuReceiveData, State.KsuReceiveData)                           //Transition to Receiving Mode
                .Ignore(Trigger.KsuRemoteOp)
                .Ignore(Trigger.KsuSendCommand)
            ;
            //Running State
            _StateMachine.Configure(State.KsuReceiveData)
                .OnEntry(t => KsuReceiveData())
                .Permit(Trigger.TransferComplete, State.TransferComplete)
                ;
            //Running State
            _StateMachine.Configure(State.TransferComplete)
                .OnEntry(t => KsuProcessProgramData())
                .Permit(Trigger.Idle, State.Idle)
                ;
            //Running State
            _StateMachine.Configure(State.WespCommandReceived)
                .OnEntry (t => WespCommandReceived ())
                .Permit(Trigger.WespCommandProcess, State.WespCommandProcess)
                ;
            //Running State
            _StateMachine.Configure(State.WespCommandProcess)
                .OnEntry(t => WespCommandProcess())
                .Permit(Trigger.Idle, State.Idle)
                .Permit(Trigger.ImlSend, State.ImlSend)
                .Permit(Trigger.KsuUpload, State.KsuUpload)
                .Permit(Trigger.TerminalLaunch, State.TerminalLaunch)
                ;
            //Running State
            _StateMachine.Configure(State.WespClientReceived)
                .OnEntry(t => WespClientReceived())
                .Permit(Trigger.Idle, State.Idle)
                .Permit(Trigger.WespCommandReceived, State.WespCommandReceived)
                ;
            //Running State
            _StateMachine.Configure(State.KsuUpload)
                .OnEntry(t => KsuUpload())
                .Ignore(Trigger.TargetLoggedIn)
                .Ignore(Trigger.KsuReceiveData)
                .Ignore(Trigger.WespClientReceived)
                .Permit(Trigger.Idle, State.Idle)
                .Permit(Trigger.KsuRemoteOp, State.KsuRemoteOp)
                ;
            //Running State
            _StateMachine.Configure(State.KsuRemoteOp)
                .OnEntry(t => KsuRemoteOp())
                .Ignore(Trigger.TargetLoggedIn)
                .Ignore(Trigger.KsuReceiveData)
                .Permit(Trigger.Idle, State.Idle)
                .Permit(Trigger.KsuRecvSoftPrompt, State.KsuRecvSoftPrompt)
                ;
            // Ignoring KsuRecvSoftPrompt means a repeated prompt leaves the machine where it is
            // without rerunning KsuRecvSoftPromptProc, and a stray KsuReceiveData is dropped too.
            // Only Idle or KsuProgReleaseNum move it on; the latter continues through KsuLoadSlot
            // and KsuReadyToReceive to KsuDecompress.
            _StateMachine.Configure(State.KsuRecvSoftPrompt)
                .OnEntry(t => KsuRecvSoftPrompt())
                .Ignore(Trigger.KsuReceiveData)
                .Permit(Trigger.Idle, State.Idle)
                .Permit(Trigger.KsuProgReleaseNum, State.KsuProgReleaseNum)
                .Ignore(Trigger.KsuRecvSoftPrompt)
                ;
            //Running State
            _StateMachine.Configure(State.KsuProgReleaseNum)
                .OnEntry(t => KsuProgReleaseNum())
                .Permit(Trigger.KsuLoadSlot, State.KsuLoadSlot)
                .Permit(Trigger.Idle, State.Idle)
                ;
            //Running State
            _StateMachine.Configure(State.KsuLoadSlot)
                .OnEntry(t => KsuLoadSlot())
                .Permit(Trigger.Idle, State.Idle)
                .Permit(Trigger.KsuReadyToReceive, State.KsuReadyToReceive)
                ;
            //Running State
            _StateMachine.Configure(State.KsuReadyToReceive)
                .OnEntry(t => KsuReadyToReceive())
                .Permit(Trigger.KsuDecompress, State.KsuDecompress)
                ;
            //Running State
            _StateMachine.Configure(State.KsuDecompress)
                .OnEntry(t => KsuDecompress())
                .Permit(Trigger.Idle, State.Idle)
                ;
            //Running State
            _StateMachine.Configure(State.TerminalLaunch)
                .OnEntry(t => TerminalLaunch())
                .Permit(Trigger.TerminalClose, State.TerminalClose)
                .Permit(Trigger.Idle, State.Idle)
                ;
            // TerminalClose is reached only from TerminalLaunch and leaves only through the Idle
            // trigger; any other trigger fired here throws.
            _StateMachine.Configure(State.TerminalClose)
                .OnEntry(t => TerminalClose())
                .Permit(Trigger.Idle, State.Idle)
                ;
        }

        /// <summary>
        /// Entry action for Startup. The timestamp is written only after the parent's StartupProc
        /// has returned.
        /// </summary>
        private void StartupProc()
        {
            _Parent.StartupProc();
            System.Console.WriteLine("[Timer:] Call started at {0}", System.DateTime.Now);
        }
        /// <summary>
        /// This and the private methods below are OnEntry targets, each of which only forwards to
        /// one _Parent method. They run synchronously inside Fire, so a slow parent method delays
        /// Fire's return.
        /// </summary>
        private void BootupBeginProc()
        {
            _Parent.BootupBeginProc();
        }
        private void BootupCompleteProc()
        {
            _Parent.BootupCompleteProc();
        }
        private void TargetLoggedIn()
        {
            _Parent.TargetLoggedInProc();
        }
        private void ImlSend()
        {
            _Parent.ImlSendProc();
        }
        private void KsuSendCommand()
        { 
            _Parent.KsuSendCommandProc();
        }
        private void KsuReceiveData()
        { 
            _Parent.KsuReceiveDataProc();
        }
        /// <summary>
        /// Entry action for the TransferComplete state, which is reached from KsuReceiveData and is
        /// left only by the Idle trigger.
        /// </summary>
        private void KsuProcessProgramData()
        {
            _Parent.KsuProcessProgramDataProc();
        }
        /// <summary>
        /// Runs on every transition into Idle. It does not run when Idle is fired while the machine
        /// is already Idle, because that state ignores the trigger.
        /// </summary>
        private void Idle()
        {
            _Parent.IdleProc();
        }
        private void WespCommandReceived()
        {
            _Parent.WespCommandReceivedProc();
        }
        private void WespCommandProcess()
        { 
            _Parent.WespCommandProcessProc();
        }
        private void WespClientReceived()
        { 
            _Parent.WespClientReceivedProc();
        }
        private void ProcD()
        { 
        }       
        private void KsuUpload()
        { 
            _Parent.KsuUploadProc();
        }
        private void KsuRemoteOp()
        {
            _Parent.KsuRemoteOpProc();
        }
        private void KsuRecvSoftPrompt()
        {
            _Parent.KsuRecvSoftPromptProc();
        }
        private void KsuProgReleaseNum()
        {
            _Parent.KsuProgReleaseNumProc();
        }
        private void KsuLoadSlot()
        {
            _Parent.KsuLoadSlotProc();
        }
        private void KsuReadyToReceive()
        {
            _Parent.KsuReadyToReceiveProc();
        }
        private void KsuDecompress()
        {
            _Parent.KsuDecompressProc();
        }
        private void TerminalLaunch()
        { 
            _Parent.TerminalLaunch();
        }
        private void TerminalClose()
        {
            _Parent.TerminalClose();
        }
        /// <summary>
        /// Every member except Startup is reachable from Idle through the transitions set up in
        /// StartMachine; the machine itself starts in Idle.
        /// </summary>
        public enum State
        {
            Startup,
            BootupBegin,
            BootupComplete,
            TargetLoggedIn,
            ImlSend,
            KsuSendCommand,
            KsuReceiveData,
            TransferComplete,
            Idle,
            WespCommandReceived,
            WespCommandProcess,
            WespClientReceived,
            KsuUpload,
            KsuRemoteOp,
            KsuRecvSoftPrompt,
            KsuProgReleaseNum,
            KsuLoadSlot,
            KsuReadyToReceive,
            KsuDecompress,
            TerminalLaunch,
            TerminalClose
        }
        /// <summary>
        /// Most triggers share a name with the state their Permit leads to. No state in
        /// StartMachine permits or ignores Startup or NotSRAM, so firing either of them throws by
        /// default.
        /// </summary>
        public enum Trigger
        {
            Startup,
            BootupBegin,
            BootupComplete,
            NotSRAM,
            TargetLoggedIn,
            ImlSend,
            KsuSendCommand,
            KsuReceiveData,
            TransferComplete,
            Idle,
            WespCommandReceived,
            WespCommandProcess,
            WespClientReceived,
            KsuUpload,
            KsuRemoteOp,
            KsuRecvSoftPrompt,
            KsuProgReleaseNum,
            KsuLoadSlot,
            KsuReadyToReceive,
            KsuDecompress,
            TerminalLaunch,
            TerminalClose
        }
    }
}
