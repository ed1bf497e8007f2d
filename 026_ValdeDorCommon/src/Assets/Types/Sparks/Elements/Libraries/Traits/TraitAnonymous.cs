/*
 * Generic trait whose storage and side effects are supplied by the caller. Depending on the
 * constructor, the value is kept in the base field alone or a setter callback is wrapped, and a
 * getter callback and former names can also be given. Its Guid is derived by hashing the label,
 * and former names become backup Guids through the same hashing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Common;
using ValdeDor.Common.Utilities;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits {
    public class TraitAnonymous<T> : Trait<T>, IHaveBackupGuid, IHaveBackupGuids {
        public delegate T DelegateGet();

        public delegate void DelegateSet(T value);

        private readonly DelegateGet _delGet;
        private readonly DelegateSet _delSet;
        private readonly List<Guid> _backupGuids = new();

        private Guid _guid = Guid.Empty;
        
        public TraitAnonymous(string label, T initialValue = default(T)) : base(label, initialValue) {
            _delGet = () => { return _value; };
            _delSet = value => _value = value;
        }

        /// <summary>
        /// Every set stores into _value first and then calls the callback. OnGet therefore keeps
        /// returning the last set value, while the callback sees it too.
        /// </summary>
        public TraitAnonymous(string label, DelegateSet delSet, T initialValue = default(T)) : base(label,
            initialValue) {
            _delGet = () => { return _value; };
            _delSet = value => {
                _value = value;
                delSet(value);
            };
        }

        /// <summary>
        /// With a caller-supplied getter, OnGet reads from that getter, and _value only mirrors the
        /// last value passed to OnSet.
        /// </summary>
        public TraitAnonymous(string label, DelegateGet delGet, DelegateSet delSet, T initialValue = default(T)) :
            base(label, initialValue) {
            _delGet = delGet;
            _delSet = value => {
                _value = value;
                delSet(value);
            };
        }
        
        public TraitAnonymous(string label, DelegateGet delGet, DelegateSet delSet, string? formerName, T initialValue = default(T)) :
            base(label, initialValue) {
            _delGet = delGet;
            _delSet = value => {
                _value = value;
                delSet(value);
            };
            if (formerName != null) {
                AddBackupGuid(formerName);
            }
        }
        
        public TraitAnonymous(string label, DelegateGet delGet, DelegateSet delSet, IEnumerable<string>? formerNames, T initialValue = default(T)) :
            base(label, initialValue) {
            _delGet = delGet;
            _delSet = value => {
                _value = value;
                delSet(value);
            };
            
            if (formerNames == null) {
                return;
            }

            foreach (var formerName in formerNames) {
                AddBackupGuid(formerName);
            }
        }

        /// <summary>
        /// Computed lazily and then cached. The same label always yields the same Guid because it
        /// is a hash, but a later Label change does not alter a Guid already cached.
        /// </summary>
        public override Guid Guid => _guid == Guid.Empty
            // generate it from the Label on first use
            ? _guid = CreateNewGuidFromLabelName(Label)
            : _guid;
        
        /// <summary>
        /// MD5 gives exactly 16 bytes, which is the length the Guid constructor needs.
        /// </summary>
        private Guid CreateNewGuidFromLabelName(string label) {
            using var md5 = MD5.Create();
            return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(label)));
        }
        
        /// <summary>
        /// Null or empty names are ignored, and a name hashing to an existing backup Guid is not
        /// added twice.
        /// </summary>
        private void AddBackupGuid(string formerName) {
            if (string.IsNullOrEmpty(formerName))
                return;

            var newGuid = CreateNewGuidFromLabelName(formerName);
            if (!_backupGuids.Contains(newGuid)) {
                _backupGuids.Add(newGuid);
            }
        }
        
        /// <summary>
        /// The first former name added wins, and the result is null when none were given.
        /// </summary>
        public Guid? BackupGuid => _backupGuids.Count > 0 ? _backupGuids.First() : null;
        public IEnumerable<Guid> BackupGuids => _backupGuids;


        protected override T OnGet() => _delGet();

        protected override void OnSet(T value) => _delSet(value);
    }
}
