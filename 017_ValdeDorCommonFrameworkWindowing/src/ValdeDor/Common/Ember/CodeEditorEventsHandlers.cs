/*
 * Connects a CodeEditor to the script interpreter, to script files on disk and to an optional
 * attached ModifierEmber node whose EmberCode it edits. Only one instance is kept: a later
 * duplicate flags itself in Awake and destroys itself in Start, unless the first instance has gone
 * by then. LoadFromNode, which is also subscribed to EmberParser.OnLoadFromNode, attaches a node,
 * and SaveToEmberNode writes the editor text back to it. OnCodeUpdated enables the save-to-node
 * button only while the editor text differs from the node's stored code. File load and save run as
 * tasks awaited inside coroutines, and a change of the selected chapter detaches the node.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Modifiers;
using ValdeDor.Common.Assets.Types.Utilities;
using ValdeDor.Common.Framework.Windowing.Generic;
using ValdeDor.Common.Utilities;
using static ValdeDor.Common.Utilities.Constants;
using ValdeDor.Common.Utilities.Files;
using ValdeDor.Common.Utilities.UI;
using ValdeDor.Common.Utilities.UI.ModalDialogs;
using Miniscript;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValdeDor.Common.Ember
{
    [RequireComponent(typeof(CodeEditor))]
    [DisallowMultipleComponent]
    public class CodeEditorEventsHandlers : MonoBehaviour
    {
        public static CodeEditorEventsHandlers Instance
        {
            get;
            private set;
        }
        public TMP_Text CurrentScriptIDLabel;
        
        [SerializeField]
        private Button saveToNodeButton;
        
        [Space]
        public UnityEvent<string> OnInterpreterOutput;
        public UnityEvent<bool> OnNodeAttachedChanged;
        
        private CodeEditor _codeEditor;
        private ModifierEmber _emberNode;
        private PanelMetadata _metadata;
        private bool _shouldDestroy;

        private void Awake()
        {
            // A second instance only marks itself here, and Start decides its fate, so the check
            // is repeated after every Awake has run.
            if(Instance != null)
            {
                _shouldDestroy = true;
                return;
            }
            
            Instance = this;
            EmberParser.OnLoadFromNode += LoadFromNode;
            CurrentScriptIDLabel.SetText(string.Empty);
            _codeEditor = GetComponent<CodeEditor>();
            // Every edited line re-evaluates the save-to-node button.
            _codeEditor.OnLineUpdated += (_, _) => OnCodeUpdated();
            _metadata = GetComponentInParent<PanelMetadata>();
            AssetCache.Instance.OnSelectedChapterChangeStart += OnSelectedChapterChangeStart;
        }

        private void Start()
        {
            if(!_shouldDestroy)
                return;

            // If the original instance was destroyed in the meantime, this one runs the skipped
            // Awake setup and becomes Instance instead of being removed.
            if(Instance == null)
            {
                _shouldDestroy = false;
                Awake();
                return;
            }
            
            Destroy(gameObject);
        }

        public void OnDestroy()
        {
            // Only the registered instance unsubscribes and clears Instance; a duplicate never
            // subscribed, so it must leave both alone.
            if(Instance != this)
                return;

            Instance = null;
            EmberParser.OnLoadFromNode -= LoadFromNode;
            AssetCache.Instance.OnSelectedChapterChangeStart -= OnSelectedChapterChangeStart;
        }

        private void OnSelectedChapterChangeStart(object sender, Assets.Types.Chapters.Chapter chapter) => DetachFromNode();

        public void Run()
        {
            // The output handler is set again on every Run so interpreter output reaches this
            // instance's OnInterpreterOutput, and run errors come back tinted red through
            // OnRunErrorMessage.
            EmberParser.Instance.SetOutputToUIHandler(output => OnInterpreterOutput?.Invoke(output));
            EmberParser.Instance.Run(_codeEditor.source, errorMessageCallback: OnRunErrorMessage);
        }

        private void OnRunErrorMessage(string message)
        {
            OnInterpreterOutput?.Invoke($"<color=red>{message}</color>");
        }

        public void LoadFromFile()
        {
            if(!Directory.Exists(FileLocations.MiniScripts))
                _ = Directory.CreateDirectory(FileLocations.MiniScripts);

            string[] filePaths = FileBrowser.OpenFiles(FileLocations.MiniScripts, "Load Ember File", false, "ember");
            // Only the first selected path is used, and a cancelled dialog that gives null, no
            // paths or an empty path returns without changes.
            if(filePaths == null || filePaths.Length == 0 || string.IsNullOrEmpty(filePaths[0]))
                return;
            
            StartCoroutine(DoLoad());
            
            IEnumerator DoLoad()
            {
                // The read runs as a Task while the coroutine polls IsCompleted once per frame, so
                // the main thread is not blocked and the editor is only updated from the
                // coroutine.
                Task<string> task = File.ReadAllTextAsync(filePaths[0]);
                yield return new WaitUntil(() => task.IsCompleted);
                
                if(task.IsFaulted)
                {
                    if(task.Exception != null)
                        Debug.LogException(task.Exception);
                    OnRunErrorMessage($"Unable to load file. {task.Exception}");
                    yield break;
                }
                
                _codeEditor.source = task.Result;
                string scriptID = Path.GetFileNameWithoutExtension(filePaths[0]);
                // With a node attached, loading a file also sets the node's script ID to the file
                // name without its extension and saves the text into the node; for example,
                // loading door.ember sets the ID to door.
                if(_emberNode != null)
                {
                    _emberNode.ScriptInstanceIDParam.SetValue(scriptID);
                    SaveToEmberNode();
                }
            }
        }
        
        public void SaveToFile()
        {
            if(!Directory.Exists(FileLocations.MiniScripts))
                _ = Directory.CreateDirectory(FileLocations.MiniScripts);
            
            // The save dialog suggests the attached node's script ID as the file name, or
            // EmberScript when no node is attached.
            string filePath = FileBrowser.SaveFile(FileLocations.MiniScripts, "Save Ember File", _emberNode?.ScriptInstanceIDParam.Value ?? "EmberScript", "ember");
            if(string.IsNullOrEmpty(filePath))
                return;
            
            StartCoroutine(DoSave());
            
            IEnumerator DoSave()
            {
                // This writes the editor text as it stands when the write starts, and a failure is
                // reported in the output the same way as a run error.
                Task task = File.WriteAllTextAsync(filePath, _codeEditor.source);
                yield return new WaitUntil(() => task.IsCompleted);

                if(task.IsFaulted)
                {
                    if(task.Exception != null)
                        Debug.LogException(task.Exception);
                    OnRunErrorMessage($"Unable to save. {task.Exception}");
                }
            }
        }
        
        public void SaveToEmberNode()
        {
            if(_emberNode == null)
                return;
            
            // Copying into EmberCode makes the node match the editor, so OnCodeUpdated then
            // disables the button, except when the text is empty, which counts as no stored code
            // and keeps it enabled.
            _emberNode.EmberCode = _codeEditor.source;
            OnCodeUpdated();
        }

        public void Restart()
        {
            // Clears the editor and resets the interpreter; the attached node stays attached.
            _codeEditor.source = string.Empty;
            EmberParser.Instance.Restart();
        }

        public void DetachFromNode()
        {
            if(_emberNode == null)
                return;

            _emberNode.ScriptInstanceIDParam.OnValueChanged -= OnAttachedNodeChanged;
            _emberNode = null;
            // Passing an empty ID shows Standalone and raises OnNodeAttachedChanged(false).
            OnAttachedNodeChanged((string.Empty, string.Empty));
        }

        public void LoadFromNode(ModifierEmber node)
        {
            // Switching from a different node while the button is enabled asks first. Yes clears
            // _emberNode, so the repeated call skips this check and attaches the new node without
            // saving; No only closes the dialog.
            if(saveToNodeButton.interactable && _emberNode != null && _emberNode != node)
            {
                _ = ModalDialogManager.Instance.ShowDialog("Unsaved Changes", "You have changes that have not been saved to the node.\nAre you sure you want to switch nodes?", new List<ModalDialogButton>
                {
                    new()
                    {
                        Text = "Yes",
                        OnButtonPressed = () =>
                        {
                            _emberNode = null;
                            LoadFromNode(node);
                        }
                    },
                    new()
                    {
                        Text = "No",
                        CloseDialogOnPress = true
                    }
                });
                return;
            }
            
            _emberNode = node;
            // Removing and then adding keeps exactly one subscription when the same node is loaded
            // twice.
            node.ScriptInstanceIDParam.OnValueChanged -= OnAttachedNodeChanged;
            node.ScriptInstanceIDParam.OnValueChanged += OnAttachedNodeChanged;
            
            // Restart runs before the node's code is loaded, so both the editor and the
            // interpreter start clean.
            Restart();
            OnAttachedNodeChanged((node.ScriptInstanceIDParam.Value, string.Empty));
            string code = node.EmberCode;
            // A null or empty EmberCode loads as an empty editor.
            _codeEditor.source = string.IsNullOrEmpty(code) ? string.Empty : code;
            OnCodeUpdated();
            
            if(_metadata != null)
                _metadata.InstanceData.ShowTab();
        }
        
        private void OnAttachedNodeChanged((string, string) args)
        {
            // The first tuple item is the script ID, and the second is ignored; for example, ("",
            // "") shows Standalone and sends false.
            CurrentScriptIDLabel.text = string.IsNullOrEmpty(args.Item1) ? "Standalone" : args.Item1;
            OnNodeAttachedChanged?.Invoke(!string.IsNullOrEmpty(args.Item1));
        }

        private void OnCodeUpdated()
        {
            if(_emberNode == null)
            {
                saveToNodeButton.interactable = false;
                return;
            }

            // A node with no stored code keeps saving enabled, even when the editor is empty too.
            if(string.IsNullOrEmpty(_emberNode.EmberCode))
            {
                saveToNodeButton.interactable = true;
                return;
            }
            
            // Trailing whitespace is ignored, so "a = 1\n" against a stored "a = 1" counts as
            // saved and disables the button.
            saveToNodeButton.interactable = _codeEditor.source.TrimEnd() != _emberNode.EmberCode.TrimEnd();
        }
    }
}
