/*
 * Runs a bundled Ember script as a trait's setter. Each new value becomes a literal and is
 * appended as a call to a function named after the label. The script's output global then becomes
 * the stored value. TraitEmber<T> owns one parser and the script text given through SetCode. The
 * static Construct finds the script among the spark's bundled scripts, loads it to learn the trait
 * name and data type, and builds a typed trait for bool, int, float or string.
 */
using System;
using System.Globalization;
using System.Linq;
using ValdeDor.Common.Ember;
using ValdeDor.Common.Utilities;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitEmber<T> : Common.Trait<T>, Common.IHaveBackupGuid
    {
        /// <summary>
        /// Owned by this trait; its OnRunComplete event is hooked in the constructor, so every
        /// finished run copies output back into _value.
        /// </summary>
        private readonly EmberParser _emberParser;
        private readonly Spark _spark;
        private string _emberCode;

        public TraitEmber(Spark spark, string name) : base(name)
        {
            _spark = spark;
            _emberParser = new EmberParser();
            _emberParser.OnRunComplete += OnRunComplete;
        }

        /// <summary>
        /// Derived from the label, so two ember traits on one spark keep apart; saves from when
        /// every ember trait shared one GUID still match through the backup GUID.
        /// </summary>
        public override Guid Guid => _guid == Guid.Empty ? _guid = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Label))) : _guid;
        private Guid _guid;
        public Guid? BackupGuid => new Guid("262dbeec-1a99-4947-a7a5-73fde51619a8");

        protected override T OnGet()
        {
            return _value;
        }

        protected override void OnSet(T value)
        {
            // An equal value skips the script run entirely.
            if (Equals(_value, value))
            {
                return;
            }

            _value = value;
            RunEmberCode();
        }

        private void RunEmberCode()
        {
            var emberCodeWithFunctionCall = BuildEmberCodeWithFunctionCall();
            
            // Exposes the owning spark to the script as the global 'this' before each run.
            _emberParser.SetGlobalSparkRef("this", _spark.Minify());
            
            _emberParser.RunWithOwner(
                _spark.GuidInstance,
                emberCodeWithFunctionCall,
                (result) =>
                {
                    LogUtility.LogError(
                        _spark.NameInstance + "'s " + Label +
                        " trait failed while updating the value.");
                });
        }

        private string BuildEmberCodeWithFunctionCall()
        {
            // For label Speed and float 1.5 this appends 'output = null' and 'output =
            // Speed(1.5)'. Clearing output first keeps an earlier run's result from being read
            // back if the call does not assign it.
            var functionCallString = $"output = null\noutput = {Label}({ToEmberLiteral(_value)})";
            return _emberCode + "\n" + functionCallString;
        }

        private static string ToEmberLiteral(T value)
        {
            object boxed = value;
            switch (boxed)
            {
                case null:
                    return "null";
                case string s:
                    // MiniScript has no backslash escapes: a quote is doubled, and a line break,
                    // which a literal cannot hold, is joined in with char().
                    return "\"" + s.Replace("\"", "\"\"").Replace("\r", "\" + char(13) + \"")
                        .Replace("\n", "\" + char(10) + \"") + "\"";
                case bool b:
                    return b ? "true" : "false";
                // Round-trip format in invariant culture, so the script always sees a period as
                // the decimal separator and no digits are lost.
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                default:
                    // Ints and any other type go through Convert in invariant culture.
                    return Convert.ToString(boxed, CultureInfo.InvariantCulture);
            }
        }

        private void OnRunComplete()
        {
            // Replaces the value just set with whatever the script left in output, so the script's
            // result is what the trait holds.
            _value = _emberParser.GetGlobalVar<T>("output");
        }

        public void SetCode(string codeRead)
        {
            _emberCode = codeRead;
        }
    }
    
    public static class TraitEmber
    {
        public static Common.Trait Construct(Spark spark, string traitName)
        {
            // Matching is by suffix, so a script named FastSpeed.ember also matches trait Speed
            // and can raise the count above one.
            var path = spark.BundledScripts.Where(x => x.EndsWith(traitName + ".ember")).ToArray();
            Type traitDataType = null;
            var str = string.Empty;

            switch (path.Count())
            {
                case 0:
                    Debug.LogError("Failed to locate Ember script for Trait: " + traitName);
                    break;
                case 1:
                    // LoadEmberFile replaces traitName and supplies the data type from the file,
                    // so the trait is named by the script and not by the argument.
                    str = EmberElementParser.LoadEmberFile(path.First(), out traitName, out traitDataType);
                    break;
                default:
                    Debug.LogError("Located multiple Ember scripts for Trait: " + traitName);
                    // With several matches the first is used after the error is logged.
                    str = EmberElementParser.LoadEmberFile(path.First(), out traitName, out traitDataType);
                    break;
            }

            // No match, or an empty script, gives no trait.
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            if (traitDataType == typeof(bool))
            {
                var trait = new TraitEmber<bool>(spark, traitName);
                trait.SetCode(str);
                return trait;
            }

            if (traitDataType == typeof(int))
            {
                var trait = new TraitEmber<int>(spark, traitName);
                trait.SetCode(str);
                return trait;
            }

            if (traitDataType == typeof(float))
            {
                var trait = new TraitEmber<float>(spark, traitName);
                trait.SetCode(str);
                return trait;
            }

            if (traitDataType == typeof(string))
            {
                var trait = new TraitEmber<string>(spark, traitName);
                trait.SetCode(str);
                return trait;
            }

            // Any other data type, including none, gives null.
            return null;
        }
    }
}
