using System.Collections.Generic;
using System.Threading.Tasks;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Loaders.Common
{
    /// <summary>
    /// Base of the loaders that build a model (book, chapter, map, spark) from its JSON form, one
    /// shared instance each.
    /// </summary>
    public abstract class JsonLoader<TSelf, T, TJson> : Singleton<TSelf> where TSelf : class
    {
        public abstract Task<T> Load(TJson json);

        public abstract Task<IEnumerable<T>> Load(IEnumerable<TJson> jsons);
    }
}
