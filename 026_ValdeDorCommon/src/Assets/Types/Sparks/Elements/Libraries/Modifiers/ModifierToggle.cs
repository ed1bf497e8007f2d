/*
 * Alternates between output 0 and output 1 on successive triggers, starting with 0.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [Guid("f2ee8393-0f3f-41e4-a232-dd265485cdeb")]
    public class ModifierToggle : Common.Modifier
    {
        /// <summary>
        /// Kept per instance and never reset here, so the pattern continues across runs of the same
        /// element.
        /// </summary>
        private bool _isFirst = true;

        public ModifierToggle(Spark spark) : base(spark, 2)
        {
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            InvokeOutput(invoker, _isFirst ? 0 : 1);
            _isFirst = !_isFirst;
        }
    }
}
