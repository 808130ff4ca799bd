using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces
{
    /// <summary>
    /// The add/delete popup of one journal entry. Its button toggles the popup; only one popup is
    /// open at a time, and CloseAllMenus closes every open one (when a text field takes focus or an
    /// entry action runs).
    /// </summary>
    public class JournalMenuInteraction : MonoBehaviour
    {
        private static readonly List<JournalMenuInteraction> menus = new List<JournalMenuInteraction>();

        [SerializeField]
        private GameObject menu;

        private void OnEnable()
        {
            menus.Add(this);
        }

        private void OnDisable()
        {
            menus.Remove(this);
        }

        public void ToggleMenu()
        {
            bool open = !menu.activeSelf;
            CloseAllMenus();
            menu.SetActive(open);
        }

        public static void CloseAllMenus()
        {
            foreach (JournalMenuInteraction interaction in menus)
            {
                interaction.menu.SetActive(false);
            }
        }
    }
}
