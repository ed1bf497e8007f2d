namespace ValdeDor.Common.Ember.MiniscriptTypes
{
	/// <summary>
	/// Value kinds that MiniScriptUtils passes to scripts in a form of their own.
	/// </summary>
	public enum ValTypes
	{
		Vector4
	}
}
