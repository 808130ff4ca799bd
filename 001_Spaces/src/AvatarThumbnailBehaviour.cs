/*
 * Drives one avatar thumbnail tile through loading, preview and selected looks. Assigning a sprite
 * or changing selection sets the state, and UpdateThumbnailDisplay then toggles the loading object
 * and selection border to match.
 */
using UnityEngine;
using UnityEngine.UI;

public class AvatarThumbnailBehaviour : MonoBehaviour
{
    public enum ThumbnailState
    {
        LOADING,
        PREVIEW,
        SELECTED
    }

    [SerializeField]
    Image thumbnail;
    [SerializeField]
    GameObject loadingGO;
    [SerializeField]
    GameObject selectionBorder;


    private ThumbnailState state;

    private void Start() { }

    public void AssignThumbnail(Sprite thumbnail)
    {
        this.thumbnail.sprite = thumbnail;
        state = ThumbnailState.PREVIEW;
        UpdateThumbnailDisplay();
    }

    public void Select(bool showSelectionBorder)
    {
        // Deselecting falls back to PREVIEW if a sprite is already assigned, otherwise to LOADING,
        // which also clears the sprite.
        state = showSelectionBorder ? ThumbnailState.SELECTED : this.thumbnail.sprite != null ? ThumbnailState.PREVIEW : ThumbnailState.LOADING;
        UpdateThumbnailDisplay();
    }

    private void UpdateThumbnailDisplay()
    {
        switch (state)
        {
            case ThumbnailState.LOADING:
                thumbnail.sprite = null;
                loadingGO.SetActive(true);
                selectionBorder.SetActive(false);
                return;
            case ThumbnailState.PREVIEW:
                loadingGO.SetActive(false);
                selectionBorder.SetActive(false);
                return;
            case ThumbnailState.SELECTED:
                loadingGO.SetActive(false);
                selectionBorder.SetActive(true);
                return;
            // Any other state value hides both the loading object and the border and leaves the
            // sprite as it is.
            default:
                loadingGO.SetActive(false);
                selectionBorder.SetActive(false);
                return;
        }
    }
}
