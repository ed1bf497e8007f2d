/*
 * Holds free text in its one string param and, when triggered, logs it to the Unity console
 * prefixed with the invoker's instance name; it fires no output.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [Guid("2e0d5c11-83d0-4ff0-9696-1e0b477060f8")]
    public class ModifierComment : Common.Modifier
    {
        /// <summary>
        /// Reads and writes param 0 directly, so the property and the param always agree.
        /// </summary>
        public string Comment
        {
            get => GetParams()[0].GetValue<string>();
            set => GetParams()[0].SetValue<string>(value);
        }

        public ModifierComment(Spark spark) : base(spark, 0, new Param<string>("Comment"))
        {
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            // The cast requires the invoker to be a Spark; any other ISpark throws
            // InvalidCastException.
            var name = ((Spark)invoker).NameInstance;
            var message = @params[0].GetValue<string>();

            Debug.Log($"{name}: {message}");
        }
    }
}
