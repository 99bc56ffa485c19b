#if NETFRAMEWORK
using System.Runtime.CompilerServices;

namespace BucketWatch.UI;

/// <summary>What Mono's Windows Forms lacks of the newer APIs the dialog calls.</summary>
internal static class NetFrameworkCompat
{
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();
    private static readonly ToolTip Tips = new();

    extension(TextBox box)
    {
        /// <summary>Kept per box and shown as the box's tooltip: Mono's boxes draw no cue text.</summary>
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                Placeholders.Remove(box);
                Placeholders.Add(box, value ?? "");
                Tips.SetToolTip(box, value);
            }
        }
    }
}
#endif
