/*
 * Turns a spark effect into a player action: the single parameter selects an action type, and the
 * matching call is made on the loaded player's actions through the asset cache singleton. Only
 * attack and crouch on/off are dispatched, and every other type logs a warning.
 */
using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Utilities;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers
{
    [Guid("4e55ee56-7122-4267-8f2b-4ff33c73ec28")]
    public class ModifierAction : Modifier
    {
        private enum ActionType
        {
            Attack,
            Crouch_On,
            Crouch_Off,
            Grab_On,
            Grab_Off,
            Interact,
            Jump,
            Laser_On,
            Laser_Off
        }

        public ModifierAction(Spark spark) :
            base(spark, 1, new Param[] { new Param<ActionType>("Type") })
        {
        }

        protected override void OnEffect(Param[] @params, ISpark invoker)
        {
            var action = @params[0].GetValue<ActionType>();

            switch (action)
            {
                case ActionType.Attack:
                    Singleton<AssetCache>.Instance.LoadedPlayer.Actions.DoAttack();
                    break;
                case ActionType.Crouch_On:
                    Singleton<AssetCache>.Instance.LoadedPlayer.Actions.DoCrouch(true);
                    break;
                case ActionType.Crouch_Off:
                    Singleton<AssetCache>.Instance.LoadedPlayer.Actions.DoCrouch(false);
                    break;
                // Grab, interact, jump and laser values end up here and do nothing beyond the
                // warning.
                default:
                    Debug.LogWarning($"Action type is not yet supported: {action}");
                    break;
            }

            // This runs after every branch, including the warning one, so downstream elements
            // still fire when no action was taken.
            InvokeOutput(invoker, 0);
        }
    }
}
