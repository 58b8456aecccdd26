using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LorraRo;

// Card icons: icons/<module id>.png beside the plugin's DLL, loaded once.
internal static class YuIcons
{
    /// <summary>
    /// A missing or unreadable file is cached as null too, so the disk is read once per id.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Cache = new Dictionary<string, Sprite>();

    internal static Sprite Get(string id)
    {
        if (Cache.TryGetValue(id, out Sprite sprite)) return sprite;
        try
        {
            string file = Path.Combine(Path.GetDirectoryName(typeof(YuIcons).Assembly.Location) ?? "", "icons", id + ".png");
            if (File.Exists(file))
            {
                var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                if (tex.LoadImage(File.ReadAllBytes(file)))
                {
                    sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    sprite.hideFlags = HideFlags.HideAndDontSave;
                }
            }
        }
        catch (System.Exception e) { Plugin.Log.LogWarning("LorraRo icon " + id + ": " + e.Message); }
        Cache[id] = sprite;
        return sprite;
    }
}
