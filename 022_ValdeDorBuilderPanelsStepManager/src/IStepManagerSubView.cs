/*
 * Contract for step-manager panels that get wired to a StepManager through Init.
 */
namespace ValdeDor.Builder.Panels.StepManager
{
    internal interface IStepManagerSubView
    {
        void Init(StepManager stepManager);
    }
}
