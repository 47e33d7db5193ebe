// Stand-in for Resonite's UI components (FrooxEngine.UIX) and the UIBuilder that builds them.
using Elements.Core;

namespace FrooxEngine.UIX
{
    public sealed class UIBuilder
    {
        public UIBuilder(Slot root)
        {
            Root = root;
            root.GetComponentOrAttach<RectTransform>();
        }

        /// <summary>Where the next element is added.</summary>
        public Slot Root { get; private set; }

        public Slot Next(string name)
        {
            var slot = Root.AddSlot(name);
            slot.AttachComponent<RectTransform>();
            return slot;
        }

        public void NestInto(Slot slot) => Root = slot;

        public VerticalLayout VerticalLayout(float spacing)
        {
            var slot = Next("Vertical Layout");
            NestInto(slot);
            var layout = slot.AttachComponent<VerticalLayout>();
            layout.Spacing.Value = spacing;
            return layout;
        }

        public Text Text(string content)
        {
            var text = Next("Text").AttachComponent<Text>();
            text.Content.Value = content;
            return text;
        }

        public TextField TextField() => Next("Text Field").AttachComponent<TextField>();
    }

    public sealed class RectTransform : Component
    {
        public readonly Sync<float2> AnchorMin = new() { Value = new float2(0, 0) };
        public readonly Sync<float2> AnchorMax = new() { Value = new float2(1, 1) };
        public readonly Sync<float2> OffsetMin = new();
        public readonly Sync<float2> OffsetMax = new();
    }

    public sealed class Text : Component
    {
        public readonly Sync<string> Content = new() { Value = string.Empty };
    }

    public sealed class TextField : Component
    {
        /// <summary>The text being edited.</summary>
        public string TargetString { get; set; } = string.Empty;
    }

    public sealed class VerticalLayout : Component
    {
        public readonly Sync<float> Spacing = new();
    }

    /// <summary>
    /// This stub's Image holds no fields, whereas Resonite's UIX Image has fields such as Tint and
    /// Sprite.
    /// </summary>
    public sealed class Image : Component
    {
    }

    public sealed class Mask : Component
    {
    }
}
