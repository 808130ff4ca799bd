using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The grid of the app's built-in avatars in the profile window, shown page by page. A click on
/// a tile hands that avatar's id (its thumbnail's name) to the window; the tile of the chosen
/// avatar carries the selection border.
/// </summary>
public class BuiltInAvatarSelection : MonoBehaviour
{
    [Tooltip("A tile: a Button with an AvatarThumbnailBehaviour.")]
    [SerializeField] AvatarThumbnailBehaviour thumbnailPrefab;
    [SerializeField] Transform thumbnailContainer;
    [SerializeField] int avatarsPerPage = 9;
    [SerializeField] Button previousPageButton;
    [SerializeField] Button nextPageButton;

    List<BuiltInAvatar> avatars;
    readonly List<AvatarThumbnailBehaviour> thumbnails = new List<AvatarThumbnailBehaviour>();
    Action<string> onSelected;
    int currentPage;

    int PageCount => Mathf.Max(1, (avatars.Count + avatarsPerPage - 1) / avatarsPerPage);

    /// <summary>
    /// Builds one tile per avatar and shows the first page; onSelected gets the id of a clicked
    /// avatar.
    /// </summary>
    public void SetupBuiltInAvatarPages(List<BuiltInAvatar> builtInAvatars, Action<string> onSelected)
    {
        avatars = builtInAvatars;
        this.onSelected = onSelected;

        foreach (BuiltInAvatar avatar in avatars)
        {
            string avatarID = avatar.thumbnail.name;
            AvatarThumbnailBehaviour tile = Instantiate(thumbnailPrefab, thumbnailContainer);
            tile.name = avatarID;
            tile.AssignThumbnail(avatar.thumbnail);
            tile.GetComponent<Button>().onClick.AddListener(() => OnThumbnailClicked(avatarID));
            thumbnails.Add(tile);
        }

        previousPageButton.onClick.AddListener(() => ShowPage(currentPage - 1));
        nextPageButton.onClick.AddListener(() => ShowPage(currentPage + 1));

        ShowPage(0);
    }

    /// <summary>
    /// Marks the avatar with this id and turns to its page; "" or an unknown id clears the mark.
    /// </summary>
    public void SelectBuiltInAvatar(string avatarID)
    {
        for (int i = 0; i < thumbnails.Count; i++)
        {
            bool selected = avatars[i].thumbnail.name == avatarID;
            thumbnails[i].Select(selected);
            if (selected)
            {
                ShowPage(i / avatarsPerPage);
            }
        }
    }

    void OnThumbnailClicked(string avatarID)
    {
        SelectBuiltInAvatar(avatarID);
        onSelected(avatarID);
    }

    void ShowPage(int page)
    {
        currentPage = Mathf.Clamp(page, 0, PageCount - 1);

        for (int i = 0; i < thumbnails.Count; i++)
        {
            thumbnails[i].gameObject.SetActive(i / avatarsPerPage == currentPage);
        }

        previousPageButton.interactable = currentPage > 0;
        nextPageButton.interactable = currentPage < PageCount - 1;
    }
}
