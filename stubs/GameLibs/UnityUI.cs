// Stand-in for Unity's UI (UnityEngine.UI), TextMesh Pro (TMPro) and UnityWebRequest texture loading
// (UnityEngine.Networking): the components and members that the plugin and the game stand-in use.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
    }

    public class Image : Graphic { }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class Text : Graphic
    {
        public string text = "";
        /// <summary>Nothing is rendered: a character is taken as 8 units wide.</summary>
        public float preferredWidth => (text?.Length ?? 0) * 8f;
    }

    public class Selectable : Behaviour
    {
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new();
    }

    public class InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        string value = "";
        public OnChangeEvent onValueChanged = new();
        public SubmitEvent onEndEdit = new();
        public int caretPosition;

        public string text
        {
            get => value;
            set
            {
                value ??= "";
                if (this.value == value) return;
                this.value = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetTextWithoutNotify(string input) => value = input ?? "";
    }

    public class Dropdown : Selectable
    {
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public string text;
        }

        public class DropdownEvent : UnityEvent<int> { }
        int selected;
        public List<OptionData> options = new();
        public DropdownEvent onValueChanged = new();

        public int value { get => selected; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        void Set(int input, bool notify)
        {
            input = Math.Max(0, Math.Min(input, options.Count - 1));
            if (selected == input) { RefreshShownValue(); return; }
            selected = input;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(selected);
        }

        public void AddOptions(List<string> newOptions) => AddOptions(newOptions.Select(x => new OptionData(x)).ToList());
        public void AddOptions(List<OptionData> newOptions)
        {
            options.AddRange(newOptions);
            RefreshShownValue();
        }

        public void ClearOptions()
        {
            options.Clear();
            selected = 0;
            RefreshShownValue();
        }

        /// <summary>The first child Text shows the selected option.</summary>
        public void RefreshShownValue()
        {
            Text caption = transform.Children.Select(c => c.GetComponent<Text>()).FirstOrDefault(t => t != null);
            if (caption != null) caption.text = selected < options.Count ? options[selected].text : "";
        }
    }

    public class ScrollRect : Behaviour
    {
        public RectTransform content;
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode;
        public float matchWidthOrHeight;
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }

    public class VerticalLayoutGroup : Behaviour
    {
        public bool childControlHeight = true;
        public float spacing;
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.UI.Graphic
    {
        public string text = "";
    }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text = "";
    }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        public byte[] data { get; internal set; }
    }

    public class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>
        /// The bytes are kept undecoded as Data on a 0×0 texture, whereas Unity decodes the image
        /// into the texture's size and pixels.
        /// </summary>
        public static Texture2D GetContent(UnityWebRequest www) =>
            www.result == UnityWebRequest.Result.Success ? new Texture2D(0, 0) { Data = www.downloadHandler.data } : null;
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task Work;
        public override bool isDone { get => Work.IsCompleted; internal set { } }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        /// <summary>
        /// Every request has a fixed 30-second timeout, unlike Unity, where UnityWebRequest.timeout
        /// defaults to 0, meaning none.
        /// </summary>
        static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
        public string url;
        public DownloadHandler downloadHandler;
        public Result result { get; private set; } = Result.InProgress;

        /// <summary>Reads a file:// URL from disk and anything else over HTTP; an unreachable source is a ConnectionError.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest() => new() { Work = Task.Run(async () =>
        {
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    downloadHandler.data = File.ReadAllBytes(uri.LocalPath);
                    result = Result.Success;
                    return;
                }
                using var response = await Client.GetAsync(uri);
                downloadHandler.data = await response.Content.ReadAsByteArrayAsync();
                result = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
            }
            catch (Exception) { result = Result.ConnectionError; }
        }) };

        /// <summary>
        /// Abort does nothing here, so a running request still completes and sets result; Unity's
        /// Abort stops the request.
        /// </summary>
        public void Abort() { }
        public void Dispose() { }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new() { url = uri, downloadHandler = new DownloadHandlerTexture() };
    }
}
