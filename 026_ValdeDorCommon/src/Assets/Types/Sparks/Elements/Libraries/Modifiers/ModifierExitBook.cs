/*
 * Asks the shared ChangeRequests instance to leave the current book when triggered. It takes no
 * params and fires no output afterwards.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [Guid("01ca3c3e-91fa-4607-8fe2-ddbc1d79e4be")]
    public class ModifierExitBook : Common.Modifier
    {
        public ModifierExitBook(Spark spark) : base(spark, 0)
        {
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            ChangeRequests.Instance.SetExitBook();
        }
    }
}
