// Stand-in for MiniScript (namespace Miniscript): the interpreter, intrinsics and call contexts. No served
// package runs MiniScript, so the interpreter compiles and runs nothing; Compile says so through the
// error output. Intrinsics can be defined and globals set and read; nothing calls the intrinsics.
using System.Collections.Generic;

namespace Miniscript
{
    public delegate void TextOutputMethod(string output);

    public class Interpreter
    {
        public TextOutputMethod standardOutput;
        public TextOutputMethod implicitOutput;
        public TextOutputMethod errorOutput;

        private string _source;
        private bool _reported;
        private ValMap _globals = new ValMap();

        public Interpreter(string source = null)
        {
            Reset(source);
        }

        /// <summary>Takes new source and discards the previous globals.</summary>
        public void Reset(string source = "")
        {
            _source = source ?? string.Empty;
            _reported = false;
            _globals = new ValMap();
        }

        /// <summary>Compiles nothing: reports through <see cref="errorOutput"/> that no MiniScript interpreter is available.</summary>
        public void Compile()
        {
            if (_reported || string.IsNullOrEmpty(_source)) return;
            _reported = true;
            errorOutput?.Invoke("Error: MiniScript is not available here; the script was not compiled and will not run.");
        }

        /// <summary>Never true: no script runs.</summary>
        public bool Running() => false;

        public void RunUntilDone(double timeLimit = 60)
        {
            Compile();
        }

        public void Stop()
        {
        }

        public void SetGlobalValue(string varName, Value value)
        {
            _globals[varName] = value;
        }

        public Value GetGlobalValue(string varName) =>
            _globals.TryGetValue(varName, out Value value) ? value : null;
    }

    public class Intrinsic
    {
        public delegate Result IntrinsicCode(TAC.Context context, Result partialResult);

        public class Result
        {
            public static readonly Result True = new Result(ValNumber.one);
            public static readonly Result False = new Result(ValNumber.zero);

            public Value result;
            public bool done;

            public Result(Value result, bool done = true)
            {
                this.result = result;
                this.done = done;
            }

            public Result(double result) : this(new ValNumber(result)) { }

            public Result(string result) : this(new ValString(result)) { }
        }

        public sealed class Param
        {
            public string name;
            public Value defaultValue;
        }

        public string name;
        public IntrinsicCode code;
        public readonly List<Param> parameters = new List<Param>();

        private Intrinsic() { }

        /// <summary>Makes a new intrinsic with the given name (an empty name makes a nameless one).</summary>
        public static Intrinsic Create(string name) => new Intrinsic { name = name };

        public void AddParam(string name, Value defaultValue = null) =>
            parameters.Add(new Param { name = name, defaultValue = defaultValue });

        public void AddParam(string name, double defaultValue) => AddParam(name, new ValNumber(defaultValue));
    }

    public static class TAC
    {
        /// <summary>The variables of one call; <see cref="root"/> is the global context.</summary>
        public class Context
        {
            public ValMap variables = new ValMap();
            public Context root;

            public Value GetVar(string identifier) =>
                variables.TryGetValue(identifier, out Value value) ? value : root?.GetVar(identifier);

            public void SetVar(string identifier, Value value) => variables[identifier] = value;
        }
    }
}
