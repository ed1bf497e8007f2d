/*
 * Keeps the registered IBookDataModule instances and the handlers for miscellaneous book keys, and
 * exposes them to the rest of the assembly through internal members. RegisterModule returns a
 * handle whose Dispose takes the module out again.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using ValdeDor.Common.Assets.Packages;
using ValdeDor.Common.Assets.Types.Books;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Loaders.Gameplay
{
    public class BookReader : Singleton<BookReader>
    {
        public delegate void ReadMiscDel(string key, string val);
        
        private readonly List<IBookDataModule> _modules = new();
        private readonly List<ReadMiscDel> _onReadMisc = new();
        /// <summary>
        /// ToArray returns a snapshot, so callers may iterate while modules are added or removed.
        /// OnReadMisc, by contrast, is a live read-only view over its list.
        /// </summary>
        internal IReadOnlyList<IBookDataModule> Modules => _modules.ToArray();
        private sealed class ModuleRegistration : System.IDisposable
        {
            private readonly List<IBookDataModule> _modules;
            private readonly IBookDataModule _module;
            internal ModuleRegistration(List<IBookDataModule> modules, IBookDataModule module) { _modules = modules; _module = module; }
            /// <summary>
            /// List.Remove drops only the first matching entry, so a module registered twice needs
            /// both handles disposed.
            /// </summary>
            public void Dispose() => _modules.Remove(_module);
        }

        public System.IDisposable RegisterModule(IBookDataModule module)
        {
            if (module == null) throw new System.ArgumentNullException(nameof(module));
            _modules.Add(module);
            return new ModuleRegistration(_modules, module);
        }

        public void RegisterReadMisc(ReadMiscDel del)
            => _onReadMisc.Add(del);

        /// <summary>Raised when a miscellaneous key is read for a <see cref="Book"/>.</summary>
        public event System.Action<Book, string, string> MiscellaneousRead;

        internal ReadOnlyCollection<ReadMiscDel> OnReadMisc => _onReadMisc.AsReadOnly();
        internal bool HasMiscellaneousReaders => _onReadMisc.Count > 0 || MiscellaneousRead != null;

        internal void NotifyMiscellaneousRead(Book book, string key, string value)
        {
            // Raises only the event. The ReadMiscDel handlers in OnReadMisc are not called here.
            MiscellaneousRead?.Invoke(book, key, value);
        }
    }
}
