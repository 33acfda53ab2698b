/*
 * Turns PNG images embedded in this assembly into sprites, looked up by manifest resource name,
 * with or without a ".png" ending. The handbook asks for its QR images this way, and FlagSprites
 * reuses the same loader. A missing resource or an image that fails to decode gives null, which
 * the callers show as a missing-image hint or no image at all. Every result, null included, is
 * cached per name, so the assembly is searched once per name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PeakCSR
{
    /// <summary>内嵌二维码图（按资源名取 Sprite）；资源不存在时返回 null。</summary>
    public static class QrSprites
    {
        private static readonly Dictionary<string, Sprite> _cache =
            new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>按内嵌资源名取二维码图，例如 "PeakCSR.qr.qq-group"；缺失时为 null。</summary>
        public static Sprite Get(string resName)
        {
            return LoadEmbeddedPng(resName);
        }

        /// <summary>读内嵌 PNG 并生成 Sprite（带缓存）；FlagSprites 也走这里。</summary>
        internal static Sprite LoadEmbeddedPng(string resName)
        {
            if (string.IsNullOrEmpty(resName)) return null;
            Sprite cached;
            // A cached real null means "no such resource"; a cached sprite that Unity has
            // destroyed compares equal to null without being a real null, and is loaded again.
            if (_cache.TryGetValue(resName, out cached) && ((object)cached == null || cached != null))
                return cached;

            Sprite sprite = null;
            try
            {
                byte[] bytes = ReadResource(resName) ?? ReadResource(resName + ".png");
                if (bytes != null)
                {
                    var tex = new Texture2D(2, 2);
                    if (ImageConversion.LoadImage(tex, bytes))
                    {
                        tex.name = resName;
                        sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                        sprite.name = resName;
                    }
                    else
                    {
                        PcsrLog.LogWarning("[PeakCSR] 内嵌图片解码失败: " + resName);
                    }
                }
            }
            catch (Exception ex)
            {
                PcsrLog.LogWarning("[PeakCSR] 读取内嵌图片失败 (" + resName + "): " + ex.Message);
                sprite = null;
            }
            _cache[resName] = sprite;
            return sprite;
        }

        private static byte[] ReadResource(string name)
        {
            using (Stream s = typeof(QrSprites).Assembly.GetManifestResourceStream(name))
            {
                // A missing resource gives a null stream.
                if (s == null) return null;
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
