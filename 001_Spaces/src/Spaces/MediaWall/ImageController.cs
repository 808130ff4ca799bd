/*
 * Downloads an image from a URL and shows it as a sprite in the assigned Image, with a loading
 * indicator while it waits and an error sprite on failure. OnEnable starts the download; SetURL
 * only stores the URL, which is read at the next enable.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Spaces.MediaWall
{
    public class ImageController : MonoBehaviour
    {
        [SerializeField] private Image ownImage;
        [SerializeField] private GameObject loadingCircle;
        [SerializeField] private Sprite errorSprite;

        [SerializeField] private string url = "";

        private void OnEnable()
        {
            // An existing sprite, from an earlier download or from the inspector, means
            // re-enabling does not download again.
            if (ownImage.sprite == null && !string.IsNullOrEmpty(url))
            {
                StartCoroutine(DownloadImageRoutine());
            }
            else
            {
                this.loadingCircle.SetActive(false);
            }
        }

        public void SetURL(string url)
        {
            this.url = url;
        }

        IEnumerator DownloadImageRoutine()
        {
            Debug.Log("Loading image file: " + url);

            UnityWebRequest uwr = UnityWebRequestTexture.GetTexture(url);
            uwr.SendWebRequest();
            // Polling every 0.1 s logs progress along the way; the loop ends once the request
            // finishes, whatever its result.
            while (!uwr.isDone)
            {
                Debug.Log("Downloading image..." + (uwr.downloadProgress * 100).ToString("F0"));
                yield return new WaitForSeconds(.1f);
            }
            if (uwr.result == UnityWebRequest.Result.ConnectionError || uwr.result == UnityWebRequest.Result.DataProcessingError || uwr.result == UnityWebRequest.Result.ProtocolError)
            {
                Debug.LogError("Error downloading imave: " + uwr.error + "\nURL: " + url);
                // On failure the loading circle becomes the error display: it gets the error
                // sprite, its rotation is reset and its TurnImage is disabled, so the icon stays
                // upright and still.
                this.loadingCircle.GetComponent<Image>().sprite = errorSprite;
                this.loadingCircle.transform.localRotation = Quaternion.identity;
                this.loadingCircle.GetComponent<TurnImage>().enabled = false;
                this.loadingCircle.SetActive(true);

                ownImage.enabled = false;
                uwr.Dispose();

                yield break;
            }
            else if (uwr.result == UnityWebRequest.Result.Success)
            {
                // Get downloaded texture
                var texture = DownloadHandlerTexture.GetContent(uwr);
                // The rect covers the whole texture, so 512x256 gives Rect(0,0,512,256), and the
                // pivot (0.5, 0.5) centers the sprite.
                var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                ownImage.sprite = sprite;
                ownImage.enabled = true;
            }

            // Reached on success and on any other result that is not an error, and hides the
            // indicator.
            this.loadingCircle.SetActive(false);
            uwr.Dispose();
        }
    }
}
