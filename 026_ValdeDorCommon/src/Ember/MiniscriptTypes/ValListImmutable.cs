using Miniscript;

namespace ValdeDor.Common.Ember.MiniscriptTypes
{
	/// <summary>
	/// A list handed to scripts that scripts should only read (e.g. a spark's trait names); the
	/// C# side fills it through <see cref="ValList.values"/>.
	/// </summary>
	public class ValListImmutable : ValList
	{
	}
}
