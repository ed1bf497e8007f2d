/*
 * Mirrors a Chapter's place in the story graph. The Input connection collects the Output
 * connections of the chapters that lead into it, and the Output connection collects the Input
 * connections of the chapters it leads to. Two list pullers watch the chapter's Inputs and
 * Outputs, and on each Poll their Added and Removing events keep those links in step. Poll also
 * adds or removes the special start and end connectables according to the loaded book, so a book
 * must be loaded whenever a bound chapter is polled. Renames pass through the Name param, which
 * updates Label and raises LabelChanged.
 */
using System;
using ValdeDor.Builder.UI.NodeGraph;
using ValdeDor.Common.Assets.Types.Chapters;
using ValdeDor.Common.Manager.State;
using ValdeDor.Common.Utilities;
using ValdeDor.Common.Utilities.UI.Binding;

namespace ValdeDor.Builder.UI.BindableAssets
{
    public class BindableChapter : IBind<Chapter>, IBind, IConnectable, IAsset, IGuid, ILabel, IPoll, ILabelChangeNotifier
    {
        public Chapter Target { get; private set; }
        public Guid Guid { get; private set; }
        public string Label { get; private set; }

        /// <summary>
        /// Input and Output are created once and reused across every Bind, so other chapters can
        /// keep references to them.
        /// </summary>
        public Connection Input { get; }
        public Connection Output { get; }

        public IBindableListRO<IConnection> Connections { get; }

        private readonly ListPull<Chapter> inputsPuller;
        private readonly ListPull<Chapter> outputsPuller;

        public AssetType AssetType => AssetType.Chapter;
        private ParamSync<string> name;

        public IBindableParam<string> Name => name;
        public event EventHandler LabelChanged;

        public BindableChapter()
        {
            Input = new Connection(this, AssetType.Chapter, true);
            Output = new Connection(this, AssetType.Chapter, false);

            Connections = new BindableList<IConnection>
            {
                Input,
                Output
            };

            // The lambdas read Target at each poll, so the pullers follow rebinding and see null
            // while the chapter is unbound.
            inputsPuller = new ListPull<Chapter>(() => Target?.Inputs);
            outputsPuller = new ListPull<Chapter>(() => Target?.Outputs);

            // Reads as an empty string while unbound, and writes are ignored until a chapter is
            // bound.
            name = new ParamSync<string>(new PropertyWrapper<string>(() => Target == null ? "" : Target.Name, v =>
            {
                if(Target != null)
                    Target.Name = v;
            }));

            Name.Mutated += (_, _) =>
            {
                Label = Name.Value;
                LabelChanged?.Invoke(this, EventArgs.Empty);
            };
        }

        public void Bind(Chapter chapter)
        {
            Unbind();
            if (chapter == null)
                return;

            Target = chapter;
            Guid = Target.Guid;
            Label = Target.Name;
            // Polling before the handlers are attached lets the pullers take in the current lists
            // quietly, so the loops below are the only place existing edges are added.
            Poll();

            foreach (var c in chapter.Inputs)
            {
                // UILists must be able to supply a bindable for every linked chapter.
                Input.Add(UILists.GetBindableChapter(c).Output);
            }

            foreach (var c in chapter.Outputs)
            {
                Output.Add(UILists.GetBindableChapter(c).Input);
            }

            // Handlers are subscribed only after the initial sync, so later polls report only
            // changes.
            inputsPuller.Added += AddToInput;
            inputsPuller.Removing += RemoveFromInput;
            outputsPuller.Added += AddToOutput;
            outputsPuller.Removing += RemoveFromOutput;
        }

        public void Unbind()
        {
            if (Target == null)
                return;

            // Handlers are detached before the links are cleared, so no pull can re-add them
            // afterwards.
            outputsPuller.Removing -= RemoveFromOutput;
            outputsPuller.Added -= AddToOutput;
            inputsPuller.Removing -= RemoveFromInput;
            inputsPuller.Added -= AddToInput;

            Label = "";
            Guid = Guid.Empty;
            // Clearing also drops the start and end links, which the next Poll after a rebind
            // restores.
            Input.Clear();
            Output.Clear();
            Target = null;
        }

        public void Poll()
        {
            inputsPuller.Poll();
            outputsPuller.Poll();
            name.Poll();
            CheckForStartConnection();
            CheckForEndConnection();
        }

        /// <summary>
        /// An outgoing edge pairs this chapter's Output with the other chapter's Input.
        /// </summary>
        private void AddToOutput(object sender, BindableListEventArgs e)
        {
            var bindableChapter = UILists.GetBindableChapter(e.GetElement<Chapter>());
            Output.Add(bindableChapter.Input);
        }

        private void RemoveFromOutput(object sender, BindableListEventArgs e)
        {
            var bindableChapter = UILists.GetBindableChapter(e.GetElement<Chapter>());
            Output.Remove(bindableChapter.Input);
        }

        /// <summary>
        /// An incoming edge pairs this chapter's Input with the other chapter's Output.
        /// </summary>
        private void AddToInput(object sender, BindableListEventArgs e)
        {
            var bindableChapter = UILists.GetBindableChapter(e.GetElement<Chapter>());
            Input.Add(bindableChapter.Output);
        }

        private void RemoveFromInput(object sender, BindableListEventArgs e)
        {
            var bindableChapter = UILists.GetBindableChapter(e.GetElement<Chapter>());
            Input.Remove(bindableChapter.Output);
        }

        /// <summary>
        /// Keeps the start connectable in Input exactly when this chapter is the book's
        /// ChapterStart. It returns early when these already agree, so repeated polls add no
        /// duplicates. If the start moves from chapter A to chapter B, the next poll removes the
        /// link from A and adds it to B.
        /// </summary>
        private void CheckForStartConnection()
        {
            bool targetIsStart = StateManager.Instance.Assets.LoadedBook.ChapterStart == Target;
            bool inputContainsStartConnection = Input.Contains(UILists.ChapterStartConnectable.Output);

            if (targetIsStart == inputContainsStartConnection)
                return;

            if (targetIsStart)
            {
                Input.Add(UILists.ChapterStartConnectable.Output);
            }
            else
            {
                Input.Remove(UILists.ChapterStartConnectable.Output);
            }
        }

        /// <summary>
        /// Works the same way for the end connectable, except that the book can have several end
        /// chapters, so membership in ChaptersEnd decides.
        /// </summary>
        private void CheckForEndConnection()
        {
            bool targetIsEnd = StateManager.Instance.Assets.LoadedBook.ChaptersEnd.Contains(Target);
            bool outputContainsEndConnection = Output.Contains(UILists.ChapterEndConnectable.Input);

            if (targetIsEnd == outputContainsEndConnection)
                return;

            if (targetIsEnd)
            {
                Output.Add(UILists.ChapterEndConnectable.Input);
            }
            else
            {
                Output.Remove(UILists.ChapterEndConnectable.Input);
            }
        }
    }
}
