/*
 * Runs MiniScript code through one shared interpreter and advances it a short slice per frame from
 * a lifecycle update callback. Run and RunWithOwner clear the previous run's state, install output
 * handlers, reset and compile the interpreter, then register a "player" global. Update then steps
 * the script until it stops, and fires OnRunComplete once when it goes from running to stopped. A
 * cancellation token stored per run is checked on each update and each output notification; once
 * it is cancelled, the interpreter stops and the owner-keyed subscribers are dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Utilities;
using JetBrains.Annotations;
using Miniscript;
using UnityEngine;

namespace ValdeDor.Common.Ember
{
	[UsedImplicitly]
	public class EmberParser
	{
		public static Action<ModifierEmber> OnLoadFromNode;

		/// <summary>
		/// Created on first access; the constructor hooks Update into the lifecycle, so reading
		/// Instance is what starts the per-frame stepping.
		/// </summary>
		public static EmberParser Instance => _instance ?? (_instance = new EmberParser());
		private static EmberParser _instance;

		public Action OnRunComplete;

		private string _lastError = string.Empty;
		private readonly Interpreter _interpreter;
		private readonly Coroutine _updateRoutine;
		/// <summary>
		/// Names registered through SetGlobalSparkRef in the current run; Restart clears them so
		/// each run can register the same names again.
		/// </summary>
		private readonly List<string> _sparkVars = new List<string>();
		/// <summary>
		/// Defaults to a token that is never cancelled; it is replaced on each run and set back to
		/// None once a cancellation has been handled.
		/// </summary>
		private CancellationToken _executionToken;

		private Dictionary<Guid, Action<bool>> _onOutputInvokedSubscribers = new Dictionary<Guid, Action<bool>>();
		/// <summary>
		/// Lets OnRunComplete fire only on the first update after the script stops, not on every
		/// idle frame after it.
		/// </summary>
		private bool _wasRunning;

		public EmberParser()
		{
			_interpreter = new Interpreter();

			MiniScriptUtils.DefineIntrinsics();

			Lifecycle.OnUpdate(Update);
		}

		~EmberParser()
		{
			Restart();
			
			if (_updateRoutine != null)
			{
				Lifecycle.StopCoroutine(_updateRoutine);
			}
		}

		private void Update()
		{
			// Cancellation is checked before stepping so a cancelled script gets no further time
			// slice.
			if (StopCanceledExecution())
			{
				return;
			}

			if (_interpreter.Running())
			{
				try
				{
					_wasRunning = true;
					
					// Runs for about 0.01 seconds this frame, so a long script is spread across
					// frames instead of stalling one.
					_interpreter.RunUntilDone(0.01);
				}
				catch (MiniscriptException e)
				{
					_lastError = e.Description();
					LogUtility.LogEmber($"Update error:\n{_lastError}");
				}
			}
			else
			{
				if (_wasRunning)
				{
					OnRunComplete?.Invoke();
				}
				
				_wasRunning = false;
			}
		}


		public void RunWithOwner(Guid ownerGuid, string code, Action<bool> errorCallback = null,
			Action<string> errorMessageCallback = null)
		{
			RunWithOwner(ownerGuid, code, errorCallback, errorMessageCallback, CancellationToken.None);
		}
		
		public void Run(string code, Action<bool> errorCallback = null, Action<string> errorMessageCallback = null)
		{
			RunCore(code, errorCallback, errorMessageCallback, CancellationToken.None);
		}

		public void RunWithOwner(Guid ownerGuid, string code, Action<bool> errorCallback, Action<string> errorMessageCallback, CancellationToken executionToken)
		{
			// A token that is already cancelled means nothing is compiled or started and neither
			// callback is invoked.
			if (executionToken.IsCancellationRequested)
			{
				return;
			}

			// Prepends a line that sets the owner as a string global, e.g. owner g gives
			// `_modifierInstanceOwnerGUID = "g"`, with the caller's code starting on the next
			// line.
			code = $"_modifierInstanceOwnerGUID = \"{ownerGuid}\" \n " + code;
			RunCore(code, errorCallback, errorMessageCallback, executionToken);
		}

		private void RunCore(string code, Action<bool> errorCallback, Action<string> errorMessageCallback, CancellationToken executionToken)
		{
			Restart();

			_executionToken = executionToken;
			// Cleared so OnRunComplete reflects only this run; if this code never starts running,
			// no completion is reported.
			_wasRunning = false;
			
			// A compile error is reported to errorCallback (false) by the error handler, once.
			SetOutputHandlers(errorCallback, errorMessageCallback);

			_interpreter.Reset(code);
			_interpreter.Compile();
			
			// Comes after Compile so the global lands in the freshly compiled run; Restart emptied
			// the name list, so this registration is accepted.
			SetGlobalSparkRef("player", MinifyPlayer());
		}

		private static ValMap MinifyPlayer()
		{
			var map = new ValMap();

			return map;
		}

		private void SetOutputHandlers(Action<bool> errorCallback, Action<string> errorMessageCallback)
		{
			// Assignment replaces any earlier handlers, so a UI handler added through
			// SetOutputToUIHandler must be added again after each run starts.
			_interpreter.standardOutput = s => { LogUtility.LogEmber(s); };
			_interpreter.implicitOutput = null;
			_interpreter.errorOutput = s =>
			{
				LogUtility.LogEmber($"<color=red>{s}</color>");
				// Stopping on the first error lets Update see the script as finished and report
				// completion if it had been running.
				_interpreter.Stop();
				errorCallback?.Invoke(false);
				errorMessageCallback?.Invoke(s);
			};
		}

		public void Restart()
		{
			_sparkVars.Clear();
			_onOutputInvokedSubscribers.Clear();
			GC.Collect();
		}

		public bool SetGlobalSparkRef(string varName, ValMap map)
		{
			// A duplicate name is rejected and its existing value is left in place.
			if (_sparkVars.Contains(varName))
				return false;

			_sparkVars.Add(varName);
			_interpreter.SetGlobalValue(varName, map);

			return true;
		}
		
		public bool RemoveGlobalSparkRef(string varName)
		{
			if (!_sparkVars.Contains(varName))
				return false;

			_sparkVars.Remove(varName);
			_interpreter.SetGlobalValue(varName, null);

			return true;
		}

		public static void LoadFromNode(ModifierEmber node)
		{
			OnLoadFromNode?.Invoke(node);
		}

		public void SetOutputToUIHandler(Action<string> onInterpreterOutput)
		{
			// Adapts the Action to the interpreter's delegate type so it can be combined with the
			// handlers already set.
			TextOutputMethod outputHandler = onInterpreterOutput.Invoke;
			_interpreter.standardOutput += outputHandler;
			_interpreter.errorOutput += outputHandler;
		}

		public void SubscribeToOutput(Guid codeInstanceGuid, Action<bool> onCodeRunComplete)
		{
			// Indexer assignment replaces any earlier callback for the same guid.
			_onOutputInvokedSubscribers[codeInstanceGuid] = onCodeRunComplete;
		}

		public void UnsubscribeToOutput(Guid codeInstanceGuid)
		{
			_onOutputInvokedSubscribers.Remove(codeInstanceGuid);
		}

		public void OnOutputInvoked(Guid owner, bool success)
		{
			if (StopCanceledExecution())
			{
				return;
			}

			if (!_onOutputInvokedSubscribers.TryGetValue(owner, out var action))
			{
				return;
			}

			try
			{
				action.Invoke(success);
			}
			finally
			{
				// Checked again after the callback, and even if it throws, because the callback
				// itself may have cancelled the token.
				StopCanceledExecution();
			}
		}

		private bool StopCanceledExecution()
		{
			if (!_executionToken.IsCancellationRequested)
			{
				return false;
			}

			_interpreter.Stop();
			_wasRunning = false;
			_onOutputInvokedSubscribers.Clear();
			_executionToken = CancellationToken.None;
			return true;
		}

		public T GetGlobalVar<T>(string varName)
		{
			var val = _interpreter.GetGlobalValue(varName);
			// A missing global gives default(T), e.g. 0 for int or null for a class.
			if (val == null)
				return default;

			MiniScriptUtils.DeMinify(val, typeof(T), out var result);
			return (T) result;
		}

		public void SetGlobalVar<T>(string varName, T var)
		{
			MiniScriptUtils.Minify(var, out var result);
			_interpreter.SetGlobalValue(varName, result);
		}
		
		public void SetGlobalValue(string varName, Value val)
		{
			_interpreter.SetGlobalValue(varName, val);
		}
	}
}
