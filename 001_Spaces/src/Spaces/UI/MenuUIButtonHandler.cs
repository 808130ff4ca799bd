/*
 * Handles the menu button, choosing which menu to open or close based on whether the player is in
 * the start room. Menu references are found lazily, and this includes inactive objects, so menus
 * that start hidden are still found.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Spaces.UI
{
    public class MenuUIButtonHandler : MonoBehaviour
    {
        [SerializeField] private Button _mainMenuButton;
        private MainMenuUI _mainMenu;
        private MainMenuUI MainMenu
        {
            get
            {
                if (_mainMenu == null)
                {
                    _mainMenu = FindObjectOfType<MainMenuUI>(true);
                }

                return _mainMenu;
            }
        }
        private FirstTimeUserHelpUI _helpUI;
        private FirstTimeUserHelpUI HelpUI
        {
            get
            {
                if (_helpUI == null)
                {
                    _helpUI = FindObjectOfType<FirstTimeUserHelpUI>(true);
                }

                return _helpUI;
            }
        }
        
        private PlayerMenu _playerMenu;
         private PlayerMenu PlayerMenu
        {
            get
            {
                if (_playerMenu == null)
                {
                    _playerMenu = FindObjectOfType<PlayerMenu>(true);
                }

                return _playerMenu;
            }
        }

        private void OnEnable()
        {
            // The listener is added on enable and removed on disable, so enabling the object again
            // does not register the click handler twice.
            _mainMenuButton.onClick.AddListener(OnMenuClicked);
        }

        private void OnDisable()
        {
            _mainMenuButton.onClick.RemoveListener(OnMenuClicked);
        }

        private void OnMenuClicked()
        {
            ToggleMenu();
        }
        
       private void ToggleMenu()
        {
            // Outside the start room, a click first closes the help UI and leaves edit mode if its
            // canvas is showing. It then closes the main menu if it is open, or otherwise toggles
            // the player menu when one exists. Inside the start room, the click only toggles the
            // main menu.
            if (!RoomController.InStartroom)
            {
                HelpUI.Close();
                
                if (EditModeController.Instance.canvas.activeInHierarchy)
                {
                    GamemodeManager.Instance.ToggleEditMode();
                }

                if (MainMenu.gameObject.activeInHierarchy)  //If MainMenuUI is already open and menu button is clicked again it will close MainMenuUI
                    MainMenu.CloseMenu(); 
                else if (PlayerMenu != null && !MainMenu.gameObject.activeInHierarchy)
                    PlayerMenu.ToggleMenu();
            }
            else
            {
                if (MainMenu.gameObject.activeInHierarchy)
                    MainMenu.CloseMenu();
                else
                    MainMenu.OpenMenu();
            }
        }
    }
}
