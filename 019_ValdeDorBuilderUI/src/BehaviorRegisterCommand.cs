using ValdeDor.Common.Architecture.Entities;
using ValdeDor.Common.Manager.Utilities;

namespace ValdeDor.Builder.UI
{
	/// <summary>
	/// Command that registers an effect to a cause.
	/// </summary>
	public class BehaviorRegisterCommand : ICommand
	{
		/// The effect to register.
		private readonly IEffect effectToRegister;

		/// The cause to register to.
		private readonly ICause behaviorRegisteredTo;

		/// The output the effect is registered to.
		private readonly int outputId;

		/// <summary>
		/// Constructor that initializes the fields.
		/// </summary>
		/// <param name="effectToRegister">The effect to register.</param>
		/// <param name="behaviorRegisteredTo">The cause to register to.</param>
		/// <param name="outputId">The output the effect is registered to.</param>
		public BehaviorRegisterCommand(IEffect effectToRegister, ICause behaviorRegisteredTo, int outputId)
		{
			// outputId is saved here so that Undo removes the link from the same output that Do
			// used.
			this.effectToRegister = effectToRegister;
			this.behaviorRegisteredTo = behaviorRegisteredTo;
			this.outputId = outputId;
		}

		/// <summary>
		/// Registers the effect.
		/// </summary>
		public virtual void Do()
		{
			behaviorRegisteredTo.Register(effectToRegister, outputId);
		}

		/// <summary>
		/// Unregisters the effect.
		/// </summary>
		public virtual void Undo()
		{
			behaviorRegisteredTo.Unregister(effectToRegister, outputId);
		}
	}

	/// <summary>
	/// Command that unregisters an effect from a cause.
	/// </summary>
	public class BehaviorUnregisterCommand : BehaviorRegisterCommand
	{
		/// <summary>
		/// Constructor that calls the base.
		/// </summary>
		/// <param name="effectToRegister">The effect to register.</param>
		/// <param name="behaviorRegisteredTo">The cause to register to.</param>
		/// <param name="outputId">The output the effect is registered to.</param>
		public BehaviorUnregisterCommand(IEffect effectToRegister, ICause behaviorRegisteredTo, int outputId) : base(effectToRegister, behaviorRegisteredTo, outputId) { }

		/// <summary>
		/// Unregisters the effect.
		/// </summary>
		public override void Do()
		{
			// The inverse of the register command: Do and Undo swap, so undoing an unregister puts
			// the effect back on the same output.
			base.Undo();
		}

		/// <summary>
		/// Registers the effect.
		/// </summary>
		public override void Undo()
		{
			base.Do();
		}
	}
}
