namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// Marks a spark that stands in the world as a positioned entity.
    /// </summary>
    public interface IEntity
    {
    }
}
