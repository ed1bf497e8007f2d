/*
 * Runs an Ember script bundled with the spark as this effect. The constructor finds the bundled
 * file ending in the effect's name plus ".ember". It reads that file's leading comment header for
 * a function name and typed parameters, and turns those parameters into effect inputs. Each call
 * appends a call of that function with the current input values to the script. It then publishes
 * the minified spark as the script global "this" and runs the script under this instance's GUID.
 * Each boolean result maps to output 0 for true or 1 for false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Ember;
using ValdeDor.Common.Utilities;
using UnityEngine;

// ReSharper disable once CheckNamespace
namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Effects {
    [Guid("6376fe5d-26b8-4e85-a9fb-ce5dd412a6b7")]
    public class EffectEmber : Effect {
        /// <summary>
        /// Matches header lines such as "// Name: Foo", capturing the word after the colon.
        /// </summary>
        private const string NameLineRegex = @"\/\/\s*Name:\s*(\w+)";
        /// <summary>
        /// Matches "// Parameter: string msg", capturing the type and the name as one two-word
        /// group.
        /// </summary>
        private const string ParameterLineRegex = @"\/\/\s*Parameter:\s*(\w+ \w+)";

        private Spark _spark;
        private string _functionName;
        private string _emberCode;
        private bool _isSubscribed;
        
        public EffectEmber(Spark spark, string name) : base(spark, name, 2) {
            _spark = spark;
            var matchingFiles = _spark.BundledScripts.Where(x => x.EndsWith(name + ".ember")).ToArray();
            var count = matchingFiles.Count();
            // No match logs an error and leaves the effect with no parameters or code. Several
            // matches log an error but still parse the first one.
            if (1 >= count) {
                switch (count) {
                    case 0:
                        Debug.LogError($"Failed to locate Ember script for Effect: {name}");
                        break;
                    case 1:
                        ParseEmber(matchingFiles.First());
                        break;
                }
            } else {
                Debug.LogError($"Located multiple Ember scripts for Effect: {name}");
                ParseEmber(matchingFiles.First());
            }
        }

        protected override void OnEffect(Param[] @params, ISpark invoker) {
            var executionToken = Architecture.Behaviors.BehaviorExecutionSession.CaptureToken();
            var executionContext = Architecture.Behaviors.BehaviorExecutionSession.CaptureContext();
            if (executionToken.IsCancellationRequested) {
                return;
            }
            var erroredOut = false;
            // Rebuilt on every call so the appended function call carries the current input
            // values.
            var emberCode = AddParametersToEmberCode();
            
            // ReSharper disable once StringLiteralTypo
            const string name = "this";
            var value = MiniScriptUtils.Minify(_spark);
            // Set before running, so the script can reach this spark through the global "this".
            EmberParser.Instance.SetGlobalSparkRef(name, value);
            
            // If this callback has already run by the time RunWithOwner returns, the flag is set
            // and no output subscription is made below.
            EmberParser.Instance.RunWithOwner(GuidInstance, emberCode, result => {
                erroredOut = true;
                InvokeOutput(invoker, executionToken, executionContext, result ? 0 : 1);
            }, null, executionToken);
            
            if (erroredOut) {
                return;
            }
            
            // Later results reported for this GUID also become outputs, routed with the token and
            // context captured above.
            EmberParser.Instance.SubscribeToOutput(GuidInstance, result => {
                InvokeOutput(invoker, executionToken, executionContext, result ? 0 : 1);
            });
            // Recorded so that Destroy unsubscribes only when a subscription exists.
            _isSubscribed = true;
        }

        public override void Destroy() {
            if (_isSubscribed) {
                EmberParser.Instance.UnsubscribeToOutput(GuidInstance);
                _isSubscribed = false;
            }
            base.Destroy();
        }

        /// <summary>
        /// Only the leading block of comment and blank lines is scanned, and the first other line
        /// ends it. A later Name line overrides an earlier one.
        /// </summary>
        private void ParseEmber(string file) {
            var lines = File.ReadAllLines(file);
            _functionName = string.Empty;
            var parameters = new List<(string, string)>();
            foreach (var line in lines) {
                if (!line.StartsWith("//") && !string.IsNullOrWhiteSpace(line)) {
                    break;
                }

                var match = Regex.Match(line, NameLineRegex);
                if (match.Success && match.Groups.Count > 1) {
                    _functionName = match.Groups[1].Value;
                }
                
                match = Regex.Match(line, ParameterLineRegex);
                if (!match.Success || match.Groups.Count <= 1) {
                    continue;
                }
                var entirety = match.Groups[1].Value;
                var split = entirety.Split(' ');
                if (split.Length != 2) {
                    LogUtility.LogEmber($"Error: Couldn't parse parameter definition {line} in script");
                    continue;
                }
                parameters.Add((split[0], split[1]));
            }
            // Without a function name the method returns before adding inputs or storing the code,
            // so _emberCode stays unset.
            if (string.IsNullOrEmpty(_functionName)) {
                LogUtility.LogEmber($"Error: No function name found in script {file}");
                return;
            }
            
            ConvertParamStringsToParams(parameters);
            // The whole file is kept, header included; the header lines are comments to the
            // script.
            _emberCode = string.Join('\n', lines);
        }

        private void ConvertParamStringsToParams(IReadOnlyList<(string, string)> parameters) {
            foreach ((string type, string name) in parameters) {
                // Types other than these four are skipped, so that parameter gets no input and is
                // left out of the built call.
                switch (type) {
                    case "string":
                        AddParam(new Param<string>(name));
                        break;
                    case "boolean":
                        AddParam(new Param<bool>(name));
                        break;
                    case "float":
                        AddParam(new Param<float>(name));
                        break;
                    case "int":
                        AddParam(new Param<int>(name));
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the call by appending the argument list to the script, for example
        /// Foo("hi",2,true).
        /// </summary>
        private string AddParametersToEmberCode() {
            var arguments = string.Empty;
            var parameters = GetParams();
            for (var i = 0; i < parameters.Length; i++) {
                var param = parameters[i];
                // Invariant culture keeps numbers readable by the script whatever the locale: a
                // float 1.5 becomes "1.5". A null value gives an empty argument.
                string value = Convert.ToString(param.ValueObject, CultureInfo.InvariantCulture) ?? string.Empty;
                if (param.WrappedType == typeof(string)) {
                    // String arguments are quoted the MiniScript way: a quote is doubled, and a
                    // line break, which a literal cannot hold, is joined in with char().
                    value = "\"" + value.Replace("\"", "\"\"").Replace("\r", "\" + char(13) + \"")
                        .Replace("\n", "\" + char(10) + \"") + "\"";
                } else if (param.WrappedType == typeof(bool)) {
                    // Convert.ToString gives "True" or "False"; lowering turns them into the
                    // literals true and false.
                    value = value.ToLowerInvariant();
                }
                arguments += value;
                if (i + 1 < parameters.Length) {
                    arguments += ",";
                }
            }
            string functionCall = _functionName + "(" + arguments + ")";
            return _emberCode + "\n" + functionCall;
        }
    }
}
