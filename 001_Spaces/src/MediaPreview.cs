/*
 * Shows a thumbnail for a media identifier by fetching its URL from the platform client and
 * loading the image with Davinci. URLs are kept in a static cache shared by all instances, so
 * later lookups of an identifier that already returned a URL skip the request. If the object is
 * inactive, loading is deferred until OnEnable. When no URL comes back, the object hides itself
 * and shows the default icon.
 */
using Melritec.Spaces.Platform;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
[RequireComponent(typeof(Image))]
public class MediaPreview : MonoBehaviour
{
    public Image image;

    static Dictionary<string, string> thumbnailURLCache = new Dictionary<string, string>();

    public Image defaultIcon;

    string identifierToLoadOnEnable;

    /// <summary>
    /// Coroutines cannot start on an inactive object, so the identifier is stored for OnEnable; a
    /// later call replaces an earlier pending one.
    /// </summary>
    public void SetIdentifier(string identifier)
    {
        if (isActiveAndEnabled)
        {
            StartCoroutine(SetImageRoutine(identifier));
        }
        else
        {
            identifierToLoadOnEnable = identifier;
        }
    }
    public void OnEnable()
    {
        if (identifierToLoadOnEnable != null)
        {
            StartCoroutine(SetImageRoutine(identifierToLoadOnEnable));
            identifierToLoadOnEnable = null;
        }
    }

    IEnumerator SetImageRoutine(string medium_identifier)
    {
        // Kept hidden until a URL is known, so the previous picture is not shown meanwhile.
        image.enabled = false;
        string thumbnailURL = null;
        if(thumbnailURLCache.TryGetValue(medium_identifier, out thumbnailURL))
        {
            ProcessThumbnail(thumbnailURL);
            yield break;
        }
        var req = SpacesPlatformClient.instance.GetMediaObjectThumbnailURL(delegate (SpacesPlatformClient.ApiMessage msg)
        {
            thumbnailURL = msg.thumbnail_url;
            if(thumbnailURL != null)
            {
                // Only non-null URLs are cached, so a failed lookup is requested again next time.
                thumbnailURLCache[medium_identifier] = thumbnailURL;
            }
        }, null, medium_identifier);
        yield return new WaitUntil(delegate ()
        {
            return req.isDone;
        });
        ProcessThumbnail(thumbnailURL);
    }

    void ProcessThumbnail(string thumbnailURL)
    {
        if(thumbnailURL == null)
        {
            // This deactivates the component's own object, so later SetIdentifier calls only queue
            // their identifier until something reactivates it.
            gameObject.SetActive(false);
            defaultIcon.gameObject.SetActive(true);
            return;
        }

        image.enabled = true;
        Davinci.get()
                    .load(thumbnailURL)
                    .setFadeTime(0f)
                    .into(image)
                    .start();
        defaultIcon.gameObject.SetActive(false);
    }
}
