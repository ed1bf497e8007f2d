namespace ValdeDor.Common.Architecture.Entities
{
    /// <summary>
    /// Tells apart the name of one placed instance from the name of the file it came from.
    /// </summary>
    public interface INameInstance
    {
        string NameInstance { get; set; }
        string NameFile { get; }
    }
}
