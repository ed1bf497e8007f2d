namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// Marks an entity that joins other sparks (pivot, slide). Files that also import UnityEngine
    /// name it through an alias, since UnityEngine has a Joint component of the same name.
    /// </summary>
    public interface Joint
    {
    }
}
