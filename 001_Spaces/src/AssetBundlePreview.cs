/*
 * Shows an asset bundle's thumbnail on the attached Image by requesting a 300x200 thumbnail URL
 * for the identifier, waiting for the request, then loading that URL into the Image with no fade.
 * Unity cannot start coroutines on an inactive object, so an identifier given while disabled is
 * held until OnEnable.
 */
using UnityEngine;
using UnityEngine.UI;

using Melritec.Spaces.Platform;

[RequireComponent(typeof(Image))]
public class AssetBundlePreview : MonoBehaviour
{
    private string identifierToLoadOnEnable = null;

    public void SetIdentifier(string identifier)
    {
        if (this.isActiveAndEnabled) {
            StartCoroutine(SetImageRoutine(identifier));
        } else {
            // Only the latest identifier set while disabled is kept, because each call overwrites
            // the previous one.
            identifierToLoadOnEnable = identifier;
        }
    }

    public void OnEnable()
    {
        if (identifierToLoadOnEnable != null) {
            StartCoroutine(SetImageRoutine(identifierToLoadOnEnable));
            identifierToLoadOnEnable = null;
        }
    }

    System.Collections.IEnumerator SetImageRoutine(string asset_bundle_identifier)
    {
        string thumbnailURL = null;
        var req = SpacesPlatformClient.instance.GetAssetBundleThumbnailURL((msg) => { thumbnailURL = msg.thumbnail_url; }, asset_bundle_identifier: asset_bundle_identifier, width: 300, height: 200);

        yield return new WaitUntil(() => req.isDone);
        // If the callback never ran or gave no URL, the Image keeps whatever it showed before.
        if (thumbnailURL == null)
        {
            yield break;
        }

        Davinci.get().load(thumbnailURL).setFadeTime(0).into(this.GetComponent<Image>()).start();
    }
}
