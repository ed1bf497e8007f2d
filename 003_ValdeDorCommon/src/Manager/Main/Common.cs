/*
 * Concrete Base with empty hooks, so only the inherited startup work runs.
 */
namespace ValdeDor.Common.Manager.Main
{
    public class Common : Base
    {
        protected override void OnStart()
        {
        }

        protected override void OnUpdate()
        {
        }
    }
}
