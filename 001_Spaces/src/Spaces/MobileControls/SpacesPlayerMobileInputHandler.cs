/*
 * Copies the on-screen thumbstick's value into the 2D player controller's move input every frame.
 */
using UnityEngine;

namespace Spaces.MobileControls
{
	public class SpacesPlayerMobileInputHandler : MonoBehaviour
	{
		[SerializeField]
		private Spaces2DPlayerController _playerController;
		[SerializeField]
		private VirtualThumbstick _moveStick;

		private void Update()
		{
			_playerController.moveInput = _moveStick.Value;
		}
	}
}
