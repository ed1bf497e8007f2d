namespace ValdeDor.Common.Utilities
{
    /// <summary>
    /// A two-dimensional value whose components can be kept in proportion while one is edited.
    /// </summary>
    public interface IHaveFixedRatio
    {
        bool ShouldMaintainFixedRatio { get; set; }
    }
}
