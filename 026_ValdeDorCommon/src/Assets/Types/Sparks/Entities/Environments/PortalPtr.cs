/*
 * PortalPtr is a Guid reference to a Portal. It converts implicitly to and from both SparkPtr and
 * Portal, and resolving it to a Portal goes through SparkPtr and then Spark.
 */
namespace ValdeDor.Common.Assets.Types.Sparks.Entities.Environments
{
    using ValdeDor.Common.Utilities;
    using System;

    public struct PortalPtr : IGuid
    {
        public Guid Guid { get; set; }

        public static implicit operator Portal(PortalPtr ptr) => (Spark)(SparkPtr)ptr as Portal;
        public static implicit operator PortalPtr(Portal portal) => (SparkPtr)(Spark)portal;
        public static implicit operator PortalPtr(SparkPtr ptr) => new PortalPtr { Guid = ptr.Guid };
        public static implicit operator SparkPtr(PortalPtr ptr) => new SparkPtr { Guid = ptr.Guid };
    }
}
