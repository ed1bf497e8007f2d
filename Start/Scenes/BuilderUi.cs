// Builds the further UI objects the Builder scene and the core prefabs hold, as the scene and prefab
// files would: rects placed by anchors, images, tooltips, blank art, and the Builder's input action
// asset with its maps and actions.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

namespace ValdeDor.Start.Scenes
{
    public static class BuilderUi
    {
        /// <summary>A rect object under the parent, spanning the anchors given (fills it by default).</summary>
        public static GameObject Rect(Transform parent, string name, float minX = 0, float minY = 0, float maxX = 1, float maxY = 1)
        {
            GameObject go = Ui.Panel(parent, name);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(minX, minY);
            rect.anchorMax = new Vector2(maxX, maxY);
            return go;
        }

        public static Image Image(Transform parent, string name, Color? color = null)
        {
            Image image = Ui.Panel(parent, name).AddComponent<Image>();
            if (color.HasValue)
                image.color = color.Value;
            return image;
        }

        /// <summary>A row holding its children side by side.</summary>
        public static GameObject Row(Transform parent, string name, float minX = 0, float minY = 0, float maxX = 1, float maxY = 1)
        {
            GameObject go = Rect(parent, name, minX, minY, maxX, maxY);
            go.AddComponent<HorizontalLayoutGroup>();
            return go;
        }

        /// <summary>A button with a tooltip, as the ribbon's buttons carry.</summary>
        public static Button Button(Transform parent, string name, string text, string tooltip = null)
        {
            Button button = Ui.Button(parent, name, text);
            button.gameObject.AddComponent<TooltipTrigger>().text = tooltip ?? text;
            return button;
        }

        /// <summary>An input action asset built from maps of (action, type, binding).</summary>
        public static InputActionAsset Actions(string name, params (string map, (string action, InputActionType type, string binding)[] actions)[] maps)
        {
            var asset = ScriptableObject.CreateInstance<InputActionAsset>();
            asset.name = name;
            foreach ((string map, (string action, InputActionType type, string binding)[] actions) in maps)
            {
                InputActionMap actionMap = asset.AddActionMap(map);
                foreach ((string action, InputActionType type, string binding) in actions)
                    actionMap.AddAction(action, type, binding);
            }

            return asset;
        }

        /// <summary>A reference to an action of the asset ("Map/Action"), as a serialized field holds it.</summary>
        public static InputActionReference Ref(InputActionAsset asset, string action) =>
            InputActionReference.Create(asset.FindAction(action, true));

        /// <summary>A blank texture, for art the code loads and the repository lacks.</summary>
        public static Texture2D Blank(string name, int size = 4)
        {
            var texture = new Texture2D(size, size) { name = name };
            var pixels = new Color[size * size];
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = Color.white;
            texture.SetPixels(pixels);
            texture.Apply();
            return texture;
        }

        public static Sprite BlankSprite(string name)
        {
            Texture2D texture = Blank(name);
            Sprite sprite = Sprite.Create(texture, new UnityEngine.Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            return sprite;
        }

        /// <summary>Sets several fields of a component, as the scene file would.</summary>
        public static T Wire<T>(T target, params (string field, object value)[] fields)
        {
            foreach ((string field, object value) in fields)
                Ui.Set(target, field, value);
            return target;
        }

        /// <summary>An object of a nested or plain serialized class with its fields set.</summary>
        public static object New(Type type, params (string field, object value)[] fields)
        {
            object value = Activator.CreateInstance(type, true);
            return Wire(value, fields);
        }
    }
}
