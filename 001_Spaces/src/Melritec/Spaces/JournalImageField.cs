using UnityEngine;
using UnityEngine.UI;

namespace Melritec.Spaces
{
    /// <summary>
    /// An image entry of the journal: the media ID that is saved, and the loaded texture shown in
    /// its image. The ID stays null until an image is picked or a screenshot is added.
    /// </summary>
    public class JournalImageField : JournalEntry
    {
        [SerializeField]
        private RawImage image;

        private string imageID;

        public string GetImageID()
        {
            return imageID;
        }

        public void SetImageID(string imageID)
        {
            this.imageID = imageID;
        }

        public void SetImage(Texture2D texture)
        {
            image.texture = texture;
        }
    }
}
