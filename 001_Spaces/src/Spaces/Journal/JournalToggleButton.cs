/*
 * Shows this button only for event users, re-checking on every app-user update, and a click
 * toggles the journal through the JournalController singleton.
 */
using Melritec.Spaces;
using UnityEngine;
using UnityEngine.UI;

namespace Spaces.Journal {
	public class JournalToggleButton : MonoBehaviour {
		[SerializeField] private Button _button;

		private void Awake() {
			// Subscribing here rather than in OnEnable keeps updates arriving while the object is
			// inactive, so it can be shown again later.
			LocalPlayer.OnAppUserUpated += OnAppUserUpdated;
			OnAppUserUpdated();
		}

		private void OnEnable() {
			_button.onClick.AddListener(OnClick);
		}

		private void OnDisable() {
			_button.onClick.RemoveListener(OnClick);
		}

		private void OnDestroy() {
			LocalPlayer.OnAppUserUpated -= OnAppUserUpdated;
		}

		private void OnAppUserUpdated() {
			gameObject.SetActive(LocalPlayer.IsEventUser);
		}

		private void OnClick() {
			if (!LocalPlayer.IsEventUser) return;
			JournalController.Instance.ToggleJournal();
		}
	}
}
