/*
 * Runs the terminal protocol on its own worker thread as a step machine. The caller's thread hands
 * commands to Exec, and MainLoop keeps calling whichever method is stored in Processor; each
 * method does one short step and then stores the next step. Commands cross threads through NewCmd
 * and two events: WaitNewCmd is set while a new command may be accepted, and NewCmdExist is set
 * while one is waiting. Results come back in CmdResult or through onExecEnd. An operation sends
 * its control symbol, reads an init packet carrying a session number, waits for Continue, sends
 * the request, collects result packets until EOT, then sends EOT. While a cancellable operation
 * runs, its session number sits in a file, and a non-empty file forces a cancel before the link
 * becomes Ready again.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using System.Text;


namespace SelneTec
{
	
	public class Ecr : IDisposable
	{
		////////////////////////////////////////

		private const string KkmVer = "2.0.1";
		private const string KkmInfo = "IIW 2016";

		////////////////////////////////////////

		private const int Timeout_IdleWaitCmd = 200;
		private const int Timeout_ActiveWaitCmd = 10;

		////////////////////////////////////////
		// Values pools name

		////////////////////////////////////////
		// Log

		private const string PoolName_Log = "log";

		////////////////////////////////////////
		// Communication

		private const string PoolName_Comm = "comm";

		////////////////////////////////////////
		// Request packet

		private const string PoolName_Req = "req";

		////////////////////////////////////////
		// Response packet

		private const string PoolName_Rsp = "rsp";

		////////////////////////////////////////
		// External variables

		private const string VarName_SessionDataPath = "session_data_path";
		/// <summary>
		/// Plain variable names, used without a pool prefix, that SetValue and GetValue accept.
		/// </summary>
		private const string VarName_Version = "version";
		private const string VarName_Name = "name";
		/// <summary>
		/// The five timeout names below map straight onto the RxTimeout_* and Timeout_WaitContinue
		/// fields; they are not stored in VarPool.
		/// </summary>
		private const string VarName_InitTimeout = "t_init";
		private const string VarName_InitTimeout_Crb = "t_init_crb";
		private const string VarName_WaitContinue = "t_continue";
		private const string VarName_MakeTimeout = "t_make";
		private const string VarName_WaitAck = "t_ack";
		private const string VarName_Operation = "operation";

		////////////////////////////////////////

		private class OperData
		{
			[Flags]
			public enum EFlags
			{
				None = 0,
				NeedForcedCancel = 1 << 0,
				NoSecondRsp = 1 << 1,
				OnlyCtrl = 1 << 2
			}

			public readonly ECtrlSymbols CtrlSym;
			public readonly string Tag03;
			public readonly EFlags Flags;


			public OperData(ECtrlSymbols sym, string tag03, EFlags flags)
			{
				CtrlSym = sym;
				Tag03 = tag03;
				Flags = flags;
			}


			/// <summary>
			/// True only when every bit in flags is set, so passing None always returns true.
			/// </summary>
			public bool CheckFlags(EFlags flags)
			{
				return ((Flags & flags) == flags);
			}
		}

		/// <summary>
		/// Set only by SetValue("operation"). It stays null after an unknown name, and a later
		/// Start then fails with InvalidOpType.
		/// </summary>
		private OperData CurrentOperation = null;
		/// <summary>
		/// Maps each name accepted by "operation" to three things: the control symbol sent first,
		/// the tag 03 value written into the request and expected back in every result packet, and
		/// the flags. An empty Tag03 skips the tag 03 check on results. DC2 entries wait for the
		/// init reply with RxTimeout_InitOperation_DC2, DC4 entries with
		/// RxTimeout_InitOperation_DC4.
		/// </summary>
		private Dictionary<string, OperData> ValidOperations = new Dictionary<string, OperData>()
		{
			// via DC2

			{ "cash_crb", new OperData(ECtrlSymbols.DC2, "H", OperData.EFlags.NeedForcedCancel) },
			{ "deposit_crb", new OperData(ECtrlSymbols.DC2, "D", OperData.EFlags.NeedForcedCancel) },
			{ "sale_crb", new OperData(ECtrlSymbols.DC2, "S", OperData.EFlags.NeedForcedCancel) },
			{ "refund_crb", new OperData(ECtrlSymbols.DC2, "R", OperData.EFlags.NeedForcedCancel) },
			{ "preauth_crb", new OperData(ECtrlSymbols.DC2, "P", OperData.EFlags.NeedForcedCancel) },
			{ "cancel_acd_crb", new OperData(ECtrlSymbols.DC2, "c", OperData.EFlags.NeedForcedCancel) },
			{ "completion_crb", new OperData(ECtrlSymbols.DC2, "F", OperData.EFlags.NeedForcedCancel) },
			{ "completion_acd_crb", new OperData(ECtrlSymbols.DC2, "f", OperData.EFlags.NeedForcedCancel) },
			{ "balance_crb", new OperData(ECtrlSymbols.DC2, "B", OperData.EFlags.None) },
			{ "verify_crb", new OperData(ECtrlSymbols.DC2, "V", OperData.EFlags.None) },
			{ "pin_change_crb", new OperData(ECtrlSymbols.DC2, "p", OperData.EFlags.None) },
			{ "set_pin_crb", new OperData(ECtrlSymbols.DC2, "s", OperData.EFlags.None) },

			// via DC4

			{ "cash", new OperData(ECtrlSymbols.DC4, "H", OperData.EFlags.NeedForcedCancel) },
			{ "deposit", new OperData(ECtrlSymbols.DC4, "D", OperData.EFlags.NeedForcedCancel) },
			{ "sale", new OperData(ECtrlSymbols.DC4, "S", OperData.EFlags.NeedForcedCancel) },
			{ "refund", new OperData(ECtrlSymbols.DC4, "R", OperData.EFlags.NeedForcedCancel) },
			{ "preauth", new OperData(ECtrlSymbols.DC4, "P", OperData.EFlags.NeedForcedCancel) },
			{ "cancel", new OperData(ECtrlSymbols.DC4, "C", OperData.EFlags.NeedForcedCancel) },
			{ "cancel_acd", new OperData(ECtrlSymbols.DC4, "c", OperData.EFlags.NeedForcedCancel) },
			{ "completion", new OperData(ECtrlSymbols.DC4, "F", OperData.EFlags.NeedForcedCancel) },
			{ "completion_acd", new OperData(ECtrlSymbols.DC4, "f", OperData.EFlags.NeedForcedCancel) },
			{ "adjust", new OperData(ECtrlSymbols.DC4, "A", OperData.EFlags.NeedForcedCancel) },
			{ "balance", new OperData(ECtrlSymbols.DC4, "B", OperData.EFlags.None) },
			{ "verify", new OperData(ECtrlSymbols.DC4, "V", OperData.EFlags.None) },
			{ "pin_change", new OperData(ECtrlSymbols.DC4, "p", OperData.EFlags.None) },
			{ "set_pin", new OperData(ECtrlSymbols.DC4, "s", OperData.EFlags.None) },
			{ "client_identify", new OperData(ECtrlSymbols.DC4, "i", OperData.EFlags.None) },
			{ "service", new OperData(ECtrlSymbols.DC4, "E", OperData.EFlags.None) },
			{ "close_day", new OperData(ECtrlSymbols.DC4, "L", OperData.EFlags.None) },
			{ "receipt_copy", new OperData(ECtrlSymbols.DC4, "Q", OperData.EFlags.None) },
			{ "report_copy", new OperData(ECtrlSymbols.DC4, "q", OperData.EFlags.None) },
			{ "connection_check", new OperData(ECtrlSymbols.DC4, "v", OperData.EFlags.None) },
			{ "key_dl", new OperData(ECtrlSymbols.DC4, "K", OperData.EFlags.None) },
			{ "sw_dl", new OperData(ECtrlSymbols.DC4, "N", OperData.EFlags.None) },
			{ "short_report", new OperData(ECtrlSymbols.DC4, "X", OperData.EFlags.None) },
			{ "get_term_ids", new OperData(ECtrlSymbols.DC4, "T", OperData.EFlags.None) },
			{ "reversal", new OperData(ECtrlSymbols.DC4, "r", OperData.EFlags.None) },

			// other

			{ "run_app", new OperData(ECtrlSymbols.SYN, string.Empty, OperData.EFlags.NoSecondRsp) },
			{ "return_to_amm", new OperData(ECtrlSymbols.CAN, string.Empty, OperData.EFlags.OnlyCtrl) },
			{ "terminal_block", new OperData(ECtrlSymbols.DC4, "O", OperData.EFlags.NoSecondRsp) },
			{ "read_uaid", new OperData(ECtrlSymbols.DC4, "U", OperData.EFlags.None) },
		};

		////////////////////////////////////////

		private int RxTimeout_WaitAck = 10000;
		/// <summary>
		/// Defaults only; SetValue can overwrite each of these timeouts. This one is the wait for
		/// the init reply after DC4.
		/// </summary>
		private int RxTimeout_InitOperation_DC4 = 10000;
		/// <summary>
		/// The wait for the init reply after DC2, used by the _crb operations.
		/// </summary>
		private int RxTimeout_InitOperation_DC2 = 60000;
		/// <summary>
		/// How long WaitContinue waits for the Continue command before it reports
		/// WaitContinueTimeout and sends EOT.
		/// </summary>
		private int Timeout_WaitContinue = 15000;
		/// <summary>
		/// The wait for each result packet, and also the wait used during the forced cancel.
		/// </summary>
		private int RxTimeout_MakeOperation = 120000;

		////////////////////////////////////////

		private enum Err : uint
		{
			/// <summary>
			/// Each code is the member's position passed to Ret.MakeErr, so reordering or inserting
			/// members changes the codes callers see.
			/// </summary>
			UnknownVar = 0,
			UnknownPool,
			UnknownCmd,
			UnexpectedCmd,
			Busy,
			InternalException,
			InternalError,
			InvalidValue,
			InvalidOpType,
			EotReceived,
			UnexpectedRsp,
			WaitContinueTimeout,
			InvalidRsp
		}

		private int MakeErr(Err err)
		{
			return Ret.MakeErr(PObj.Main, (uint)err);
		}

		////////////////////////////////////////////
		// Log

		private LogWrap Log = new LogWrap();

		////////////////////////////////////////////

		private int ResultPktCnt;
		/// <summary>
		/// Collects the BinDATA field of every result packet in arrival order. For example, packets
		/// with "AB" then "CD" give "ABCD", which is written into RspPkt when EOT arrives.
		/// ResultPktCnt counts the accepted result packets.
		/// </summary>
		private string BinDataStr;

		/////////////////////////////////////////

		public event Action<int, int, object> onExecEnd;

		/// <summary>
		/// Raised on the worker thread with the EPublicState value as an int.
		/// </summary>
		public event Action<int> onStateChanged;

		/// <summary>
		/// Raised on the worker thread with the PosState and PosStateMsg tags of each PosState
		/// packet that arrives during a wait.
		/// </summary>
		public event Action<string, string> onPosStateChanged;

		/////////////////////////////////////////
		// Main thread control

		public enum ECmd
		{
			/// <summary>
			/// Callers pass these as ints to Exec. Cancel is never queued; it only sets CancelReq.
			/// </summary>
			Open,
			Start,
			Continue,
			Cancel,
			Close
		}

		/// <summary>
		/// Exec decides which commands it accepts from this state, and the value is passed as an
		/// int to onStateChanged and onExecEnd.
		/// </summary>
		private enum EPublicState
		{
			Idle,
			Opening,
			Ready,
			WaitContinue,
			OperationInit,
			OperationStart,
			ForcedCancel,
			SendEot,
			Closing
		}

		private Thread MainTh = null;
		private Comm Io;
		private StrValuePool VarPool;
		private Loger L;
		private Packet ReqPkt, RspPkt, FcReqPkt, FcRspPkt;
		/// <summary>
		/// Manual-reset events. Exec(Cancel) and Dispose set CancelReq; MainLoop samples it before
		/// every step, and it is reset on Open and Start. TerminateReq is set only by Dispose and
		/// is checked in Idle and Ready.
		/// </summary>
		private EventWaitHandle CancelReq = new ManualResetEvent(false);
		private EventWaitHandle TerminateReq = new ManualResetEvent(false);
		/// <summary>
		/// Set while the worker can take a command. Exec resets it when it queues one, and
		/// ExecuteEnd sets it again. SetValue and GetValue return Busy while it is clear.
		/// </summary>
		private EventWaitHandle WaitNewCmd = new ManualResetEvent(false);
		/// <summary>
		/// Auto-reset, so each signal is consumed by exactly one GetCmd call.
		/// </summary>
		private EventWaitHandle NewCmdExist = new AutoResetEvent(false);
		/// <summary>
		/// When true, Proc_Close reopens the link instead of going Idle. Proc_Ready_Init sets it;
		/// the Close command, termination and Proc_Open_Init clear it.
		/// </summary>
		private bool AutoReconnect;
		private volatile ECmd NewCmd;
		/// <summary>
		/// Lets the closing steps report a result only when the close came from a Close command,
		/// not from a dropped link.
		/// </summary>
		private volatile ECmd LastCmd;
		private volatile int CmdResult;
		private object CmdUserArg;
		private object PublicStateLock = new object();
		/// <summary>
		/// Makes Exec's check of WaitNewCmd and its reset one step for concurrent callers.
		/// </summary>
		private object ExecLock = new object();
		private EPublicState PublicState;
		private ExpTimer Tmr;
		/// <summary>
		/// The step MainLoop runs next. Setting it to null ends the loop.
		/// </summary>
		private Action<bool> Processor;

		//////////////////////////////////////////////
		// Working variables

		private string CurrentSessionNumber;

		//////////////////////////////////////////

		public Ecr()
		{
			// L must exist before LogWrap.Init and before any pool or packet that logs through it.
			L = new Loger();

			Log = new LogWrap();
			Log.Init(L, "main");

			VarPool = new StrValuePool();
			VarPool.Add(VarName_Version, Assembly.GetExecutingAssembly().GetName().Version.ToString());
			VarPool.Add(VarName_Name, string.Empty);
			VarPool.Add(VarName_Operation, string.Empty);
			VarPool.Add(VarName_SessionDataPath, string.Empty);

			Tmr = new ExpTimer();

			///////////////////////////////////////

			MainTh = new Thread(MainLoop);
			MainTh.Start();

			// Waits up to 1000 for MainLoop to call EnableNewCmd; the constructor returns either
			// way.
			WaitNewCmd.WaitOne(1000);
		}

		public int SetValue(string name, string value)
		{
			int r;
			string pool_name, val_name;

			// A one-tick check of WaitNewCmd refuses changes while a command is pending, so
			// settings never change under a running step.
			if (WaitNewCmd.WaitOne(1) == false)
				return MakeErr(Err.Busy);

			pool_name = SVPFuncs.GetPoolName(name, out val_name);
			// A null pool means the name had no pool part, and val_name is then matched against
			// the plain variables.
			if (pool_name == null)
			{
				switch (val_name)
				{
					case VarName_SessionDataPath:
					case VarName_Name:
						return SVPFuncs.SetValue(VarPool, name, value);
					// A valid name stores both the OperData and the name. An unknown name clears
					// both and returns InvalidOpType, so a later Start cannot run the previously
					// chosen operation.
					case VarName_Operation:
						if (ValidOperations.ContainsKey(value))
						{
							CurrentOperation = ValidOperations[value];
							return SVPFuncs.SetValue(VarPool, name, value);
						}
						CurrentOperation = null;
						SVPFuncs.SetValue(VarPool, name, string.Empty);
						return MakeErr(Err.InvalidOpType);
					// int.TryParse writes straight into the field, so input that fails to parse
					// also leaves the timeout at 0 as well as returning InvalidValue.
					case VarName_InitTimeout:
						if (int.TryParse(value, out RxTimeout_InitOperation_DC4) == false)
							return MakeErr(Err.InvalidValue);
						return Ret.Ok;
					case VarName_InitTimeout_Crb:
						if (int.TryParse(value, out RxTimeout_InitOperation_DC2) == false)
							return MakeErr(Err.InvalidValue);
						return Ret.Ok;
					case VarName_WaitContinue:
						if (int.TryParse(value, out Timeout_WaitContinue) == false)
							return MakeErr(Err.InvalidValue);
						return Ret.Ok;
					case VarName_MakeTimeout:
						if (int.TryParse(value, out RxTimeout_MakeOperation) == false)
							return MakeErr(Err.InvalidValue);
						return Ret.Ok;
					case VarName_WaitAck:
						if (int.TryParse(value, out RxTimeout_WaitAck) == false)
							return MakeErr(Err.InvalidValue);
						return Ret.Ok;
					// Setting the bare name "req" clears the whole request packet, whatever the
					// value.
					case PoolName_Req:
						ReqPkt.Clear(true, true);
						return Ret.Ok;
				}
				return MakeErr(Err.UnknownVar);
			}

			switch (pool_name)
			{
				case PoolName_Log:
					r = L.SetValue(val_name, value);
					break;
				case PoolName_Comm:
					r = Io.SetValue(val_name, value);
					break;
				case PoolName_Req:
					r = ReqPkt.SetByName(val_name, value);
					break;
				default:
					r = MakeErr(Err.UnknownPool);
					break;
			}

			return r;
		}

		public int GetValue(string name, out string value)
		{
			int r;
			string pool_name, val_name;

			// value stays empty on every busy or error path.
			value = string.Empty;

			if (WaitNewCmd.WaitOne(1) == false)
				return MakeErr(Err.Busy);

			pool_name = SVPFuncs.GetPoolName(name, out val_name);
			if (pool_name == null)
			{
				// Timeouts come back as decimal text, and the result is the text length: 10000
				// gives "10000" and returns 5.
				switch (val_name)
				{
					case VarName_InitTimeout:
						value = RxTimeout_InitOperation_DC4.ToString();
						return value.Length;
					case VarName_InitTimeout_Crb:
						value = RxTimeout_InitOperation_DC2.ToString();
						return value.Length;
					case VarName_WaitContinue:
						value = Timeout_WaitContinue.ToString();
						return value.Length;
					case VarName_MakeTimeout:
						value = RxTimeout_MakeOperation.ToString();
						return value.Length;
					case VarName_WaitAck:
						value = RxTimeout_WaitAck.ToString();
						return value.Length;
				}
				// The other plain names, such as version, name, operation and session_data_path,
				// are read from VarPool.
				return SVPFuncs.GetValue(VarPool, name, out value);
			}

			switch (pool_name)
			{
				case PoolName_Log:
					r = L.GetValue(val_name, out value);
					break;
				case PoolName_Comm:
					r = Io.GetValue(val_name, out value);
					break;
				case PoolName_Req:
					r = ReqPkt.GetByName(val_name, out value);
					break;
				// The response packet is readable here, but SetValue has no rsp case and returns
				// UnknownPool for it.
				case PoolName_Rsp:
					r = RspPkt.GetByName(val_name, out value);
					break;
				default:
					r = MakeErr(Err.UnknownPool);
					break;
			}

			return r;
		}

		private EPublicState GetPublicState()
		{
			EPublicState r;
			lock (PublicStateLock)
				r = PublicState;
			return r;
		}

		private void SetPublicState(EPublicState state)
		{
			lock (PublicStateLock)
				PublicState = state;
			// The event handler runs on the worker thread before the next step, so a slow handler
			// stalls the state machine.
			Log.Debug("new state: " + state.ToString());
			if (onStateChanged != null)
				onStateChanged((int)GetPublicState());
		}

		private void SetPosPublicState(string state, string state_msg)
		{
			Log.Debug("new pos state:'" + state + "', msg:'" + state_msg + "'");
			if (onPosStateChanged != null)
				onPosStateChanged(state, state_msg);
		}

		public int Exec(int cmd, object user_arg)
		{
			int r;

			try
			{
				// Rejects ints that are not ECmd members, for example 7, before any cast value is
				// used.
				if (Array.IndexOf(Enum.GetValues(typeof(ECmd)), (ECmd)cmd) < 0)
					return MakeErr(Err.UnknownCmd);

				// Cancel skips both the state table and the queue. The running step sees it at its
				// next loop pass, and the call returns None.
				if ((ECmd)cmd == ECmd.Cancel)
				{
					CancelReq.Set();
					return Ret.None;
				}

				// The state table. In Idle, Close is a no-op that returns Ok. In Opening, a
				// repeated Open returns None. WaitContinue accepts Continue and Close, which sends
				// EOT before closing. OperationInit and OperationStart accept nothing but Cancel.
				// ForcedCancel accepts only Close. SendEot and Closing reach the default branch.
				switch (GetPublicState())
				{
					case EPublicState.Idle:
						if ((ECmd)cmd != ECmd.Open)
						{
							if ((ECmd)cmd == ECmd.Close)
								return Ret.Ok;
							return MakeErr(Err.UnexpectedCmd);
						}
						break;
					case EPublicState.Opening:
						switch ((ECmd)cmd)
						{
							case ECmd.Open:
								return Ret.None;
							case ECmd.Close:
								break;
							default:
								return MakeErr(Err.UnexpectedCmd);
						}
						break;
					case EPublicState.Ready:
						switch ((ECmd)cmd)
						{
							case ECmd.Start:
							case ECmd.Close:
								break;
							default:
								return MakeErr(Err.UnexpectedCmd);
						}
						break;
					case EPublicState.WaitContinue:
						if ((ECmd)cmd != ECmd.Continue && (ECmd)cmd != ECmd.Close)
							return MakeErr(Err.UnexpectedCmd);
						break;
					case EPublicState.OperationInit:
					case EPublicState.OperationStart:
						return MakeErr(Err.UnexpectedCmd);
					case EPublicState.ForcedCancel:
						if ((ECmd)cmd != ECmd.Close)
							return MakeErr(Err.Busy);
						break;
					default:
						return MakeErr(Err.InternalError);
				}

				lock (ExecLock)
				{
					// A second check, because the state can allow a command while the worker is
					// still finishing the previous one.
					if (WaitNewCmd.WaitOne(1) == false)
						return MakeErr(Err.Busy);

					// WaitNewCmd is reset under ExecLock, before NewCmd is written and signalled, so
					// a concurrent Exec or SetValue sees Busy rather than overwriting the command.
					WaitNewCmd.Reset();
					CmdUserArg = user_arg;
					NewCmd = (ECmd)cmd;
					NewCmdExist.Set();
				}

				r = Ret.None;
				// With no onExecEnd handler, Exec blocks until ExecuteEnd sets WaitNewCmd and then
				// returns CmdResult. With a handler it returns None at once, and the result comes
				// through the event.
				if (onExecEnd == null)
				{
					while (WaitNewCmd.WaitOne() == false) { }
					r = CmdResult;
				}
			}
			catch (Exception ex)
			{
				Log.Error("internal exception: " + ex.ToString());
				r = MakeErr(Err.InternalException);
			}

			return r;
		}

		public void Dispose()
		{
			// Cancel is set first so that in-flight I/O steps that honour it stop. Terminate is
			// seen in Idle and Ready: Ready closes the link and goes Idle, and Idle ends the loop.
			CancelReq.Set();
			TerminateReq.Set();
			// Join waits for MainLoop to dispose Io and the packets, which still use the logger
			// and timer disposed below.
			MainTh.Join();
			Tmr.Dispose();
			Log.Dispose();
			L.Dispose();
		}

		private void ExecuteEnd(int result)
		{
			Log.Debug("ExecEnd r: " + Ret.ToString(result));
			// CmdResult is written before WaitNewCmd is set, so a blocked Exec reads this result
			// and not the previous one.
			CmdResult = result;
			var user_arg = CmdUserArg;
			CmdUserArg = null;

			// enable new cmd before callback
			EnableNewCmd();

			if (onExecEnd != null)
				onExecEnd(result, (int)PublicState, user_arg);
		}

		private bool GetCmd(int timeout, out ECmd cmd)
		{
			cmd = ECmd.Cancel;
			// Returns false when no command arrives within timeout. LastCmd records every command
			// taken, for the closing steps.
			if (NewCmdExist.WaitOne(timeout) == false)
				return false;
			LastCmd = NewCmd;
			cmd = NewCmd;
			return true;
		}

		private void EnableNewCmd()
		{
			WaitNewCmd.Set();
		}

		protected string GetSessionDataPath()
		{
			string r = string.Empty;
			string sname = string.Empty;

			// When the name lookup gives no positive result, "ecr" is used. For example, name
			// "pos1" gives "pos1_s_data.dat" next to the assembly.
			if (SVPFuncs.GetValue(VarPool, VarName_Name, out sname) <= 0)
				sname = "ecr";

			if (SVPFuncs.GetValue(VarPool, VarName_SessionDataPath, out r) <= 0)
				r = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\" + sname + "_s_data.dat";
			return r;
		}

		protected string ReadSessionNumber()
		{
			var r = string.Empty;
			try
			{
				// Only the first line is read, as ASCII. A missing file, an empty file (ReadLine
				// returns null) or any I/O error yields the empty string, which means there is no
				// interrupted session.
				if (File.Exists(GetSessionDataPath()) == true)
				{
					using (var fs = new FileStream(GetSessionDataPath(), FileMode.Open))
					{
						using (var sr = new StreamReader(fs, Encoding.ASCII))
							r = sr.ReadLine();
					}
				}
				else
				{
					Log.Warning("no 'session id' file");
				}
			}
			catch (Exception ex)
			{
				Log.Error("read 'session id' exception");
				Log.Error(ex.ToString());
			}
			if (r == null)
				r = string.Empty;
			return r;
		}

		protected void WriteSessionNumber(string session_number)
		{
			try
			{
				// FileMode.Create truncates, so writing an empty string leaves an empty file, and
				// ReadSessionNumber then reports no interrupted session. Errors are only logged.
				using (var fs = new FileStream(GetSessionDataPath(), FileMode.Create))
				{
					using (var sw = new StreamWriter(fs, Encoding.ASCII))
					{
						sw.Write(session_number);
						sw.Flush();
					}
				}
			}
			catch (Exception ex)
			{
				Log.Error("write 'session id' exception");
				Log.Error(ex.ToString());
			}
		}

		private void MainLoop()
		{
			// Io and the four packets are created and disposed on the worker thread, which owns
			// them for the life of the loop.
			Io = new Comm(L);
			ReqPkt = new Packet(L);
			RspPkt = new Packet(L);
			FcReqPkt = new Packet(L);
			FcRspPkt = new Packet(L);

			try
			{
				// Lets the constructor's wait end and makes the first Exec possible.
				EnableNewCmd();

				Processor = Proc_Idle_Init;
				while (Processor != null)
				{
					// The cancel flag is sampled without blocking, once per step, and passed in.
					// The forced-cancel and EOT steps ignore it.
					Processor(CancelReq.WaitOne(0));
				}
			}
			catch (ThreadInterruptedException)
			{
				Log.Error("interrupt exception");
			}
			catch (Exception ex)
			{
				Log.Error("main loop exception: " + ex.ToString());
			}
			finally
			{
				// Runs even when a step throws, so the port is released on any loop exit.
				Io.Dispose();
				ReqPkt.Dispose();
				RspPkt.Dispose();
				FcReqPkt.Dispose();
				FcRspPkt.Dispose();
			}

			Log.Info("main loop ended");
		}

		private void PosStatePktProcessor(Packet pkt)
		{
			string state, state_msg;
			pkt.GetByTag("PosState", out state);
			pkt.GetByTag("PosStateMsg", out state_msg);
			SetPosPublicState(state, state_msg);
			// Clears the informational packet and restarts reception into the same stream, so the
			// caller stays on its current step and keeps waiting for the real reply.
			pkt.Clear(true, true);
			Io.Receive_Restart();
		}

		//////////////////////////////////////////////
		// Processor for Idle
		//////////////////////////////////////////////

		private void Proc_Idle_Init(bool unused)
		{
			SetPublicState(EPublicState.Idle);
			Processor = Proc_Idle;
		}

		private void Proc_Idle(bool unused)
		{
			// check temination request

			if (TerminateReq.WaitOne(0) == true)
			{
				// The only place the loop ends; it is reached after Dispose, once the machine is
				// back in Idle.
				Processor = null;
				return;
			}

			// process command

			ECmd cmd;
			if (GetCmd(Timeout_IdleWaitCmd, out cmd) == false)
				return;

			if (cmd == ECmd.Open)
			{
				Processor = Proc_Open_Init;
				return;
			}

			// Exec already filters by state, so this only answers a command that raced past that
			// check.
			ExecuteEnd(MakeErr(Err.UnexpectedCmd));
		}

		//////////////////////////////////////////////
		// Processors for Initialization
		//////////////////////////////////////////////

		private void Proc_Open_Init(bool unused)
		{
			// Cleared so that a failed open returns to Idle instead of retrying. CancelReq is
			// reset so that an earlier Cancel does not abort this open.
			AutoReconnect = false;
			SetPublicState(EPublicState.Opening);
			CancelReq.Reset();
			var r = Io.Open_Init();
			if (r < 0)
			{
				Log.Debug("Io.Open_Init r: " + Ret.ToString(r));
				ExecuteEnd(r);
				Processor = Proc_Idle_Init;
			}
			else
			{
				Processor = Proc_Open;
			}
		}

		private void Proc_Open(bool cancel)
		{
			// Io.Processor returns Ret.None while the open is in progress. A failure goes through
			// Close, which ends in Idle because AutoReconnect is false.
			var r = Io.Processor(cancel);
			if (r != Ret.None)
			{
				Log.Debug("Io.Open r: " + Ret.ToString(r));
				ExecuteEnd(r);
				if (r < 0)
					Processor = Proc_Close_Init;
				else
					Processor = Proc_Ready_Init;
			}
		}

		private void Proc_Ready_Init(bool cancel)
		{
			// Every finished operation, EOT and reconnect passes through here, and from now on a
			// dropped link triggers a reopen.
			AutoReconnect = true;

			// termination request

			if (TerminateReq.WaitOne(0) == true)
			{
				AutoReconnect = false;
				Processor = Proc_Close_Init;
				return;
			}

			// check io state

			if (Io.GetState() != ECommState.Opened)
			{
				Log.Debug("link down, closing...");
				Processor = Proc_Close_Init;
				return;
			}

			// request for session number

			var session_number = ReadSessionNumber();
			// A saved session number means an earlier cancellable operation never finished, so the
			// state goes to ForcedCancel instead of Ready.
			if (session_number == string.Empty)
			{
				SetPublicState(EPublicState.Ready);
				Processor = Proc_Ready;
			}
			else
			{
				// we have a session number = interrupted session, forced cancell needed

				Processor = Proc_ForcedCancel_Init;
			}
		}

		private void Proc_Ready(bool cancel)
		{
			// termination request

			if (TerminateReq.WaitOne(0) == true)
			{
				AutoReconnect = false;
				Processor = Proc_Close_Init;
				return;
			}

			// check io state

			if (Io.GetState() != ECommState.Opened)
			{
				Log.Debug("link down, closing...");
				Processor = Proc_Close_Init;
				return;
			}

			// process command

			ECmd cmd;
			if (GetCmd(Timeout_IdleWaitCmd, out cmd) == false)
				return;

			if (cmd == ECmd.Close)
			{
				Log.Debug("close cmd received");
				AutoReconnect = false;
				Processor = Proc_Close_Init;
				return;
			}

			if (cmd == ECmd.Start)
			{
				Log.Debug("start cmd received");
				// Reset so that a Cancel sent before Start does not abort the new operation.
				CancelReq.Reset();
				Processor = Proc_InitOperation_TxInitReq_Init;
				return;
			}

			ExecuteEnd(MakeErr(Err.UnexpectedCmd));
		}

		private void Proc_InitOperation_TxInitReq_Init(bool cancel)
		{
			SetPublicState(EPublicState.OperationInit);

			int r;
			if (CurrentOperation == null)
			{
				Log.Debug("TxInitReq, invalid operation type");
				r = MakeErr(Err.InvalidOpType);
			}
			else
			{
				Log.Debug("TxInitReq, ctrl char:'{0}', Tag03:'{1}'", CurrentOperation.CtrlSym.ToString(), CurrentOperation.Tag03);
				// Tag 03 goes into the request now, although the request itself is sent only after
				// Continue.
				ReqPkt.SetByTag("03", CurrentOperation.Tag03);

				Io.ReadDrop();
				// The reply stream is RspPkt's. OnlyCtrl operations pass 0 as the ack wait.
				r = Io.TransmitSimple_Init(CurrentOperation.CtrlSym, RspPkt.GetStream(),
					CurrentOperation.CheckFlags(OperData.EFlags.OnlyCtrl) ? 0 : RxTimeout_WaitAck);
				Log.Debug("TxInitReq, Io.TransmitSimple_Init r: " + Ret.ToString(r));
			}
			if (r < 0)
			{
				ExecuteEnd(r);
				// Nothing was sent yet, so it returns to Ready without an EOT.
				Processor = Proc_Ready_Init;
			}
			else
			{
				Processor = Proc_InitOperation_TxInitReq;
			}
		}

		private void Proc_InitOperation_TxInitReq(bool cancel)
		{
			var r = Io.Processor(cancel);
			if (r == Ret.None)
				return;

			Log.Debug("TxInitReq, Io.Processor r: " + Ret.ToString(r));
			if (r > 0)
			{
				// OnlyCtrl operations, such as return_to_amm, end here with Ok and never read an
				// init packet.
				if (CurrentOperation.CheckFlags(OperData.EFlags.OnlyCtrl) == true)
				{
					ExecuteEnd(Ret.Ok);
					Processor = Proc_Ready_Init;
					return;
				}

				// DC2 operations get the longer init timeout. For example, sale_crb waits
				// RxTimeout_InitOperation_DC2 (60000 by default), while sale waits
				// RxTimeout_InitOperation_DC4.
				r = Io.Receive_Init(RspPkt.GetStream(), (CurrentOperation.CtrlSym == ECtrlSymbols.DC2) ?
					RxTimeout_InitOperation_DC2 : RxTimeout_InitOperation_DC4);
				Log.Debug("WaitInitRsp, Io.Receive_Init r: " + Ret.ToString(r));
			}
			if (r < 0)
			{
				ExecuteEnd(r);
				Processor = Proc_SendEot_Init;
			}
			else
			{
				Processor = Proc_InitOperation_WaitInitRsp;
			}
		}

		private void Proc_InitOperation_WaitInitRsp(bool cancel)
		{
			var r = Io.Processor(cancel);
			if (r == Ret.None)
				return;

			Log.Debug("Io.Processor r: " + Ret.ToString(r));
			if (r >= 0)
			{
				// Parse returns the packet type as a non-negative value or an error code.
				r = RspPkt.Parse(true);
				Log.Debug("RspPkt.Parse r: " + Ret.ToString(r));
				if (r >= 0)
				{
					var pkt_type = (EPacketType)r;
					switch (pkt_type)
					{
						case EPacketType.PosState:
							PosStatePktProcessor(RspPkt);
							r = Ret.None;
							break;

						case EPacketType.Simple: // anyway all other branches require simple packet
						case EPacketType.Multi:
							{
								if (pkt_type != EPacketType.Simple)
								{
									r = MakeErr(Err.InvalidRsp);
									break;
								}
								// The session number from tag 00 must be non-empty, because every
								// later packet is matched against it.
								RspPkt.GetByTag("00", out CurrentSessionNumber);
								if (CurrentSessionNumber == string.Empty)
								{
									Log.Debug("invalid rsp tag 00:''");
									r = MakeErr(Err.InvalidRsp);
									break;
								}

								string tmp;
								RspPkt.GetByTag("03", out tmp);
								// The init reply must carry "?" in tag 03. Any other value saves
								// the session number, so that the next Ready_Init starts a forced
								// cancel.
								if (tmp != "?")
								{
									Log.Debug("invalid rsp tag 03:'{0}'", tmp);
									WriteSessionNumber(CurrentSessionNumber);
									r = MakeErr(Err.InvalidRsp);
									break;
								}

								// On success the step is switched here and r stays non-negative,
								// so ExecuteEnd is left to WaitContinue_Init.
								Processor = Proc_WaitContinue_Init;
								r = Ret.Ok;
								break;
							}

						default:
							r = MakeErr(Err.InvalidRsp);
							break;
					}
				}
			}
			if (r < 0)
			{
				ExecuteEnd(r);
				Processor = Proc_SendEot_Init;
			}
		}

		//////////////////////////////////////////////
		// Processors for Operation
		//////////////////////////////////////////////

		private void Proc_WaitContinue_Init(bool cancel)
		{
			SetPublicState(EPublicState.WaitContinue);
			// Reports Ok for Start at this point. The caller may now read rsp fields and must send
			// Continue within Timeout_WaitContinue.
			ExecuteEnd(Ret.Ok);
			Tmr.Restart(Timeout_WaitContinue);
			Processor = Proc_WaitContinue;
		}

		private void Proc_WaitContinue(bool cancel)
		{
			if (Tmr.IsExpired() == true)
			{
				ExecuteEnd(MakeErr(Err.WaitContinueTimeout));
				Log.Debug("WaitContinue timeout");
				Processor = Proc_SendEot_Init;
				return;
			}

			ECmd cmd;
			if (GetCmd(Timeout_IdleWaitCmd, out cmd) == false)
				return;

			// Close here sends EOT before closing. Its result is reported by the closing steps,
			// because LastCmd is Close.
			if (cmd == ECmd.Close)
			{
				Log.Debug("close cmd received");
				AutoReconnect = false;
				Processor = Proc_SendEotAndClose_Init;
				return;
			}

			if (cmd == ECmd.Continue)
			{
				Log.Debug("continue cmd received");
				Processor = Proc_OperationStart_Init;
				return;
			}

			ExecuteEnd(MakeErr(Err.UnexpectedCmd));
		}

		private void Proc_OperationStart_Init(bool cancel)
		{
			SetPublicState(EPublicState.OperationStart);
			Processor = Proc_OperationStart;
		}

		private void Proc_OperationStart(bool cancel)
		{
			// Tags 00, 62 and 63 are added on top of whatever fields the caller set through req.*,
			// and Make(true) builds the stream sent below.
			ReqPkt.SetByTag("00", CurrentSessionNumber);
			ReqPkt.SetByTag("62", KkmVer);
			ReqPkt.SetByTag("63", KkmInfo);
			ReqPkt.Make(true);
			var r = Io.Transmit_Init(ReqPkt.GetStream(), RxTimeout_WaitAck);
			Log.Debug("init tx 'StartOperPkt' r: " + Ret.ToString(r));
			if (r < 0)
			{
				ExecuteEnd(r);
				Processor = Proc_SendEot_Init;
				return;
			}

			Processor = Proc_Tx_StartOperPkt;
		}

		private void Proc_Tx_StartOperPkt(bool cancel)
		{
			var r = Io.Processor(cancel);
			if (r == Ret.None)
				return;

			Log.Debug("tx 'StartOperPkt' r: " + Ret.ToString(r));
			if (r < 0)
			{
				ExecuteEnd(r);
				Processor = Proc_SendEot_Init;
				return;
			}

			// operations without second response

			if (CurrentOperation.CheckFlags(OperData.EFlags.NoSecondRsp) == true)
			{
				ExecuteEnd(Ret.Ok);
				Processor = Proc_Ready_Init;
				return;
			}

			// Saving before the result wait means a lost link, a failed result or a restart leaves
			// the number on disk, and the next Ready_Init cancels the operation.
			if (CurrentOperation.CheckFlags(OperData.EFlags.NeedForcedCancel) == true)
			{
				// save session data

				WriteSessionNumber(CurrentSessionNumber);
			}

			r = Io.Receive_Init(RspPkt.GetStream(), RxTimeout_MakeOperation);
			Log.Debug("init rx 'ResultOperPkt' r: " + Ret.ToString(r));
			if (r < 0)
			{
				ExecuteEnd(r);
				Processor = Proc_SendEot_Init;
				return;
			}

			Processor = Proc_Rx_ResultOperPkt;
			// The counters are reset only once reception of the first result packet has started.
			ResultPktCnt = 0;
			BinDataStr = string.Empty;
		}

		private void Proc_Rx_ResultOperPkt(bool cancel)
		{
			var r = Io.Processor(cancel);
			if (r == Ret.None)
				return;

			Log.Debug("rx 'ResultOperPkt' r: " + Ret.ToString(r));
			// special case = EOT
			if (r == Io.MakeErr(Comm.Err.RxEot))
			{
				Log.Debug("EOT received");
				WriteSessionNumber(string.Empty);
				if (ResultPktCnt > 0)
				{
					if (BinDataStr != string.Empty)
						RspPkt.SetByName("BinDATA", BinDataStr);
					r = Ret.Ok;
				}
				else
				{
					r = MakeErr(Err.EotReceived);
				}
			}
			else if (r >= 0)
			{
				r = RspPkt.Parse(true);
				Log.Debug("RspPkt.Parse r: " + Ret.ToString(r));
				if (r >= 0)
				{
					var pkt_type = (EPacketType)r;
					switch (pkt_type)
					{
						case EPacketType.PosState:
							PosStatePktProcessor(RspPkt);
							r = Ret.None;
							break;

						case EPacketType.Simple:
							{
								// check rx packet 00 tag

								string tmp;
								RspPkt.GetByTag("00", out tmp);
								// Every result packet must repeat the session number from the init
								// reply.
								if (tmp != CurrentSessionNumber)
								{
									Log.Debug("invalid rsp tag 00:'{0}'", tmp);
									r = MakeErr(Err.InvalidRsp);
									break;
								}

								// check rx packet 03 tag if needed

								if (CurrentOperation.Tag03 != string.Empty)
								{
									RspPkt.GetByTag("03", out tmp);
									if (tmp != CurrentOperation.Tag03)
									{
										Log.Debug("invalid rsp tag 03:'{0}'", tmp);
										// A tag 03 mismatch saves the session number again, so the
										// operation is force-cancelled on the next Ready.
										WriteSessionNumber(CurrentSessionNumber);
										r = MakeErr(Err.InvalidRsp);
										break;
									}
								}

								// add 'BinDATA' tag to rsp packet

								if (RspPkt.GetByName("BinDATA", out tmp) > 0)
									BinDataStr += tmp;
								r = Ret.None;

								// request next response

								ResultPktCnt++;
								// After each accepted packet the next one is requested with the
								// same timeout. The returned value then decides the step: negative
								// fails, Ret.None keeps waiting, positive finishes.
								r = Io.Receive_Init(RspPkt.GetStream(), RxTimeout_MakeOperation);
								Log.Debug("init next rx 'ResultOperPkt' r: " + Ret.ToString(r));
							}
							break;

						default:
							r = MakeErr(Err.InvalidRsp);
							break;
					}
				}
			}
			if (r < 0)
			{
				// On failure the session file is not cleared here, so a NeedForcedCancel operation
				// leaves its number and is cancelled on the next Ready_Init.
				ExecuteEnd(r);
				Processor = Proc_SendEot_Init;
				return;
			}
			if (r > 0)
			{
				// The operation finished: report Ok, clear the session file, then send EOT.
				ExecuteEnd(Ret.Ok);
				WriteSessionNumber(string.Empty);
				Processor = Proc_SendEot_Init;
			}
		}

		//////////////////////////////////////////////
		// Processors for Forced Cancel
		//////////////////////////////////////////////

		private void Proc_ForcedCancel_Init(bool cancel)
		{
			SetPublicState(EPublicState.ForcedCancel);

			// wait application reaction

			ECmd cmd;
			// Gives the caller one short wait to send Close. Any other command gets UnexpectedCmd,
			// and the cancel goes ahead anyway.
			if (GetCmd(Timeout_IdleWaitCmd, out cmd) == true)
			{
				if (cmd == ECmd.Close)
				{
					Log.Debug("close cmd received");
					AutoReconnect = false;
					Processor = Proc_Close_Init;
					return;
				}
				ExecuteEnd(MakeErr(Err.UnexpectedCmd));
			}

			// session_data present = interrupted operation = need to send DC4 = forced cancel

			var r = Io.TransmitSimple_Init(ECtrlSymbols.DC4, RspPkt.GetStream(), RxTimeout_WaitAck);
			Log.Debug("fc, init tx 'DC4' r: " + Ret.ToString(r));
			if (r < 0)
			{
				Processor = Proc_ForcedCancel_End;
				return;
			}

			Processor = Proc_ForcedCancel_Tx_DC4;
		}

		private void Proc_ForcedCancel_Tx_DC4(bool cancel)
		{
			// The cancel flag is not honoured here, so a forced cancel cannot be aborted with
			// Cancel; Exec answers Busy for everything but Close.
			var r = Io.Processor(false);
			if (r == Ret.None)
				return;
			Log.Debug("fc, tx 'DC4' r: " + Ret.ToString(r));
			if (r >= 0)
			{
				r = Io.Receive_Init(FcRspPkt.GetStream(), RxTimeout_InitOperation_DC4);
				Log.Debug("fc, init rx 'InitPkt' r: " + Ret.ToString(r));
			}
			if (r < 0)
			{
				Processor = Proc_ForcedCancel_End;
				return;
			}

			Processor = Proc_ForcedCancel_Rx_InitPkt;
		}

		private void Proc_ForcedCancel_Rx_InitPkt(bool cancel)
		{
			var r = Io.Processor(false);
			if (r == Ret.None)
				return;

			Log.Debug("fc, rx 'InitPkt' r: " + Ret.ToString(r));
			if (r >= 0)
			{
				r = FcRspPkt.Parse(true);
				Log.Debug("fc, FcRspPkt.Parse r: " + Ret.ToString(r));
				if (r >= 0)
				{
					var pkt_type = (EPacketType)r;
					switch (pkt_type)
					{
						case EPacketType.PosState:
							PosStatePktProcessor(FcRspPkt);
							r = Ret.None;
							break;

						case EPacketType.Simple: // anyway all other branches require simple packet
						case EPacketType.Multi:
							{
								if (pkt_type != EPacketType.Simple)
								{
									r = MakeErr(Err.InvalidRsp);
									break;
								}

								FcReqPkt.Clear(true, true);
								// The cancel request uses the new session number from this init
								// reply in tag 00. Tag 18 carries the number saved for the
								// interrupted operation, and tag 03 is "r", the same value as the
								// reversal entry.
								FcRspPkt.GetByTag("00", out CurrentSessionNumber);
								FcReqPkt.SetByTag("00", CurrentSessionNumber);

								string tmp;
								FcRspPkt.GetByTag("03", out tmp);
								if (tmp != "?")
								{
									Log.Debug("fc, invalid tag '03': '{0}'", tmp);
									r = MakeErr(Err.InvalidRsp);
									break;
								}

								FcReqPkt.SetByTag("03", "r");
								FcReqPkt.SetByTag("18", ReadSessionNumber());
								FcReqPkt.Make(true);
								r = Io.Transmit_Init(FcReqPkt.GetStream(), RxTimeout_WaitAck);
								Log.Debug("fc, init tx 'StartOperPkt' r: " + Ret.ToString(r));
								if (r >= 0)
								{
									Processor = Proc_ForcedCancel_Tx_StartOperPkt;
								}

								break;
							}

						default:
							r = MakeErr(Err.InvalidRsp);
							break;
					}
				}
			}
			if (r < 0)
			{
				Processor = Proc_ForcedCancel_End;
				return;
			}
		}

		private void Proc_ForcedCancel_Tx_StartOperPkt(bool cancel)
		{
			var r = Io.Processor(false);
			if (r == Ret.None)
				return;

			Log.Debug("fc, tx 'StartOperPkt' r: " + Ret.ToString(r));
			if (r >= 0)
			{
				r = Io.Receive_Init(FcRspPkt.GetStream(), RxTimeout_MakeOperation);
				Log.Debug("fc, init rx 'ResultOperPkt' r: " + Ret.ToString(r));
				if (r >= 0)
				{
					Processor = Proc_ForcedCancel_Rx_ResultOperPkt;
				}
			}
			if (r < 0)
			{
				Processor = Proc_ForcedCancel_End;
				return;
			}
		}

		private void Proc_ForcedCancel_Rx_ResultOperPkt(bool cancel)
		{
			var r = Io.Processor(false);
			if (r == Ret.None)
				return;

			Log.Debug("fc, rx 'ResultOperPkt' r: " + Ret.ToString(r));
			if (r >= 0)
			{
				r = FcRspPkt.Parse(true);
				Log.Debug("fc, FcRspPkt.Parse r: " + Ret.ToString(r));
				if (r >= 0)
				{
					var pkt_type = (EPacketType)r;
					switch (pkt_type)
					{
						case EPacketType.PosState:
							PosStatePktProcessor(FcRspPkt);
							r = Ret.None;
							break;

						case EPacketType.Simple:
							{
								// check session no

								string tmp;
								FcRspPkt.GetByTag("00", out tmp);
								// Success needs a matching tag 00 and "OK" in tag 06. Otherwise
								// the file is kept, so the next Ready_Init retries the cancel.
								if (tmp != CurrentSessionNumber)
								{
									Log.Debug("fc, invalid SesNo, curr:'" + CurrentSessionNumber + "', rx:'" + tmp + "'");
									break;
								}

								// check result

								FcRspPkt.GetByTag("06", out tmp);
								if (tmp != "OK")
								{
									Log.Debug("fc, invalid RCODE:'" + tmp + "'");
									break;
								}

								// The cancel result is copied into RspPkt so that the caller can
								// read it through rsp.* names.
								FcRspPkt.CopyTo(RspPkt);
								WriteSessionNumber(string.Empty);

								Log.Debug("fc, done");
								// Raised directly, not through ExecuteEnd, so CmdResult and
								// WaitNewCmd are left as they were, and the user argument is null.
								if (onExecEnd != null)
									onExecEnd(Ret.Ok, (int)PublicState, null);

								break;
							}
					}
				}
			}

			// Every outcome, including an unchecked packet type, ends with EOT and then
			// Ready_Init.
			Processor = Proc_ForcedCancel_End;
		}

		private void Proc_ForcedCancel_End(bool cancel)
		{
			Processor = Proc_SendEot_Init;
		}

		//////////////////////////////////////////////
		// Processors for End Of Transmission
		//////////////////////////////////////////////

		private void Proc_SendEot_Init(bool cancel)
		{
			SetPublicState(EPublicState.SendEot);
			// EOT is sent with no reply stream and no ack wait. Whether or not it is sent, the
			// machine returns to Ready_Init, which re-checks the link and the session file.
			var r = Io.TransmitSimple_Init(ECtrlSymbols.EOT, null, 0);
			Log.Debug("init tx 'EOT' r: " + Ret.ToString(r));
			if (r < 0)
			{
				Processor = Proc_Ready_Init;
				return;
			}

			Processor = Proc_SendEot;
		}

		private void Proc_SendEot(bool cancel)
		{
			var r = Io.Processor(false);
			if (r == Ret.None)
				return;

			Log.Debug("tx 'EOT' r: " + Ret.ToString(r));
			Processor = Proc_Ready_Init;
		}

		private void Proc_SendEotAndClose_Init(bool cancel)
		{
			SetPublicState(EPublicState.Closing);
			// Proc_WaitContinue cleared AutoReconnect, so once the link closes, Proc_Close goes
			// Idle.
			var r = Io.TransmitSimple_Init(ECtrlSymbols.EOT, null, 0);
			Log.Debug("init send EOT r: " + Ret.ToString(r));
			if (r < 0)
			{
				Processor = Proc_Close_Init;
				return;
			}

			Processor = Proc_SendEotAndClose;
		}

		private void Proc_SendEotAndClose(bool cancel)
		{
			var r = Io.Processor(false);
			if (r == Ret.None)
				return;

			Processor = Proc_Close_Init;
		}

		//////////////////////////////////////////////
		// Processors for Closing
		//////////////////////////////////////////////

		private void Proc_Close_Init(bool unused)
		{
			SetPublicState(EPublicState.Closing);
			var r = Io.Close_Init();
			if (r < 0)
			{
				Log.Debug("Io.Close_Init r: " + Ret.ToString(r));
				// The link-drop and termination paths also arrive here, so a result is reported
				// only when the last command taken was Close.
				if (LastCmd == ECmd.Close)
					ExecuteEnd(r);
				Processor = Proc_Idle_Init;
			}
			else
			{
				Processor = Proc_Close;
			}
		}

		private void Proc_Close(bool unused)
		{
			var r = Io.Processor(false);
			if (r != Ret.None)
			{
				Log.Debug("Io.Close r: " + Ret.ToString(r));
				if (LastCmd == ECmd.Close)
					ExecuteEnd(r);
				// A drop while Ready reopens the link automatically; a Close command or
				// termination ends in Idle.
				if (AutoReconnect == true)
					Processor = Proc_Open_Init;
				else
					Processor = Proc_Idle_Init;
			}
		}
	}

} // namespace
