/*
 * Leaves edit mode, then opens the main menu, found even while inactive, on its media center page.
 */
using UnityEngine;

public class OpenLibraryButtonHandler : MonoBehaviour {
	public void OpenLibrary() {
		GamemodeManager.Instance.DisableEditMode();
		var mainMenu = FindObjectOfType<MainMenuUI>(true);
		mainMenu.OpenMenu();
		mainMenu.OnButtonMediaCenter();
	}
}
