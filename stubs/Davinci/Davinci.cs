// Stand-in for Davinci (global), the image loader: the builder chain load/setFadeTime/into/start.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Loads an image from a URL (http or https through HttpClient, file:// or a local path from disk)
/// into a UI Image. The engine stand-in decodes no pictures, so a loaded image becomes a blank
/// sprite named after the URL; a failed download logs an error and leaves the image as it was.
/// </summary>
public class Davinci
{
    static readonly HttpClient http = new HttpClient();

    string url;
    float fadeTime = 0.3f;
    Image target;

    public static Davinci get()
    {
        return new Davinci();
    }

    public Davinci load(string url)
    {
        this.url = url;
        return this;
    }

    public Davinci setFadeTime(float fadeTime)
    {
        this.fadeTime = fadeTime;
        return this;
    }

    public Davinci into(Image image)
    {
        target = image;
        return this;
    }

    /// <summary>Starts the download; the image changes when it arrives (on the main thread, in a later frame).</summary>
    public void start()
    {
        if (string.IsNullOrEmpty(url))
        {
            Debug.LogError("[Davinci] Url has not been set. Use 'load' function to set image url.");
            return;
        }
        if (target == null)
        {
            Debug.LogError("[Davinci] Target has not been set. Use 'into' function to set target component.");
            return;
        }
        _ = Run(url, target);
    }

    static async Task Run(string url, Image image)
    {
        byte[] data;
        try
        {
            data = await Download(url);
        }
        catch (Exception e)
        {
            Debug.LogError("[Davinci] Error while downloading the image from " + url + ": " + e.Message);
            return;
        }
        if (image == null) return;
        image.sprite = new Sprite { name = url };
    }

    static async Task<byte[]> Download(string url)
    {
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return await http.GetByteArrayAsync(url);
        }
        string path = url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ? new Uri(url).LocalPath : url;
        return await File.ReadAllBytesAsync(path);
    }
}
